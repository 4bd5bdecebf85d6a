/*
 * Collects a network path, username and password and asks for that share to be mounted. The path
 * and username are kept in PlayerPrefs and refilled in Awake, while the password is only passed on
 * and never stored. A mount click saves the fields, sends the request, then destroys the window.
 */
using UnityEngine;
using UnityEngine.UI;

class MountNetworkWindow : MonoBehaviour
{
    [SerializeField]
    private InputField txtNetworkPath;
    [SerializeField]
    private InputField txtUsername;
    [SerializeField]
    private InputField txtPassword;
    [SerializeField]
    private Button btnMount;

    const string PathPref = "MountPath";
    const string UsernamePref = "MountUsername";

    public void Awake()
    {
        txtNetworkPath.text = PlayerPrefs.GetString(PathPref);
        txtUsername.text = PlayerPrefs.GetString(UsernamePref);
    }

    [SerializeField]
    void OnMountButtonClick()
    {
        PlayerPrefs.SetString(PathPref, txtNetworkPath.text);
        PlayerPrefs.SetString(UsernamePref, txtUsername.text);

        FileRequest.FileMountNetwork(txtNetworkPath.text, txtUsername.text, txtPassword.text);

        Close();
    }

    [SerializeField]
    void Close()
    {
        Destroy(gameObject);
    }
}

using UnityEngine;
using UnityEngine.UI;

public class SettingsTab : MonoBehaviour {

	public ColorBlock unselected;
	public ColorBlock selected;

	private Toggle toggle;
	// Use this for initialization
	void Start () {
		toggle = GetComponent<Toggle>();
		toggle.onValueChanged.AddListener(onValueChange);
	}
	
	// Update is called once per frame
	void Update () {
	
	}

	public void onValueChange(bool value) {
		if (value) {
			toggle.colors = selected;
		} else {
			toggle.colors = unselected;
		}
	}
}

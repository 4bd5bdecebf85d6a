using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[System.Serializable]
public class FileListItemEvent : UnityEvent<FileListItem> { }

// A file or folder item of the files window (it carries the item's Toggle)
public class FileListItem : MonoBehaviour, IPointerClickHandler
{
    // Two clicks within this many seconds make a double click
    private const float DoubleClickTime = 0.5f;

    public FileRequest.Folder currentFolder;
    public FileRequest.Filename currentFile;
    public int index;
    public FileListItemEvent onDoubleClick = new FileListItemEvent();
    public bool isBeingCopied;
    public bool isBeingCut;

    private float lastClickTime = -1f;

    public bool isDirectory { get { return currentFolder != null; } }

    public string Name { get { return isDirectory ? currentFolder.name : currentFile.name; } }

    void Awake()
    {
        // The files window's buttons follow the selection
        GetComponent<Toggle>().onValueChanged.AddListener(isOn => FilesWindow.instance.RefreshButtons());
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (lastClickTime >= 0f && Time.time - lastClickTime <= DoubleClickTime)
        {
            lastClickTime = -1f;
            onDoubleClick.Invoke(this);
        }
        else
            lastClickTime = Time.time;
    }
}

/*
 * A file browser window that lists one folder of a server-side file tree and offers navigation,
 * open, copy, cut, paste, delete, new folder, save and unmount actions on it. Initialize sets the
 * root path and separator, starts the first listing, and wires the global buttons and the network
 * events. Listings are requested through FileRequest and arrive later, so navigation never redraws
 * directly: the static Refresh flag is consumed in Update, which rebuilds the rows from
 * CurrentFolder and then re-evaluates every button. Selection lives only in the rows' Toggle
 * components, and Clipboard keeps row objects between a copy or cut and the following paste.
 */
using System.Collections.Generic;
using System.IO;
using SWG_Wave;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class FilesWindow : MonoBehaviour
{
    [SerializeField]
    private Text lblCurrentDirectory;
    [SerializeField]
    private Button btnGoBack;
    [SerializeField]
    private Button btnOpen;
    [SerializeField]
    private Button btnDelete;
    [SerializeField]
    private Button btnNewFolder;
    [SerializeField]
    private Button btnDeselectAll;
    [SerializeField]
    private Button btnCopy;
    [SerializeField]
    private Button btnCut;
    [SerializeField]
    private Button btnPaste;
    [SerializeField]
    private Button btnUnmount;
    [SerializeField]
    private Button btnMountNetwork;
    [SerializeField]
    private Button btnSaveAs;
    [SerializeField]
    private Button btnNewFile;
    [SerializeField]
    private GameObject FileList;
    [SerializeField]
    private GameObject FolderItemPrefab;
    [SerializeField]
    private GameObject FileItemPrefab;
    [SerializeField]
    private GameObject MountNetworkWindowPrefab;
    /// <summary>
    /// Every server path in this class is joined with this character, not with the local Path
    /// separator.
    /// </summary>
    public char ServerDirectorySeparator;
    /// <summary>
    /// Equals RootPath joined with "USB Storage"; it is shown in place of "/storage/usb3host" in
    /// the label, and double-clicking it is mapped back to that mount point.
    /// </summary>
    private string PortableStorageLinkPath;
    /// <summary>
    /// Prefilled as the default name in the Save As prompt.
    /// </summary>
    public static string LoadedFileName;
    /// <summary>
    /// Holds row components rather than paths, so paste reads each row's path and its copy or cut
    /// flag.
    /// </summary>
    private List<FileListItem> Clipboard = new List<FileListItem>();
    private FileRequest.Folder CurrentFolder;
    /// <summary>
    /// Static so Refresh can be called without an instance; it is consumed by the next Update, so
    /// several calls in one frame give one rebuild.
    /// </summary>
    private static bool RepopulateFileList = false;
    /// <summary>
    /// While true, double-clicking a .swg or .csv file passes its path to ChooseFile instead of
    /// opening it; Close clears it.
    /// </summary>
    private bool FileChooser;
    private UnityAction<string> ChooseFile;
    public NetworkPacketEvent FileListEvent;
    public UnityEvent FileUnmountEvent;

    /// <summary>
    /// Returns the toggles that are on, in hierarchy order, or an empty list; it finds toggles on
    /// active objects only.
    /// </summary>
    public static List<Toggle> GetSelectedItems(GameObject FileList)
    {
        Toggle[] items = FileList.GetComponentsInChildren<Toggle>();
        List<Toggle> selectedItems = new List<Toggle>();
        foreach (Toggle toggle in items)
        {
            if (toggle.isOn)
                selectedItems.Add(toggle);
        }
        return selectedItems;
    }

    /// <summary>
    /// Plain concatenation with no normalising: "/r" and "a" with '/' give "/r/a", and a trailing
    /// separator on path1 would be doubled.
    /// </summary>
    private string ServerPathCombine(string path1, string path2)
    {
        return path1 + ServerDirectorySeparator + path2;
    }

    public string RootPath { get; private set; }

    public static void Refresh()
    {
        RepopulateFileList = true;
    }

    void Awake()
    {
        instance = this;
    }

    void Update()
    {
        // The flag stays set until a folder exists, so the first rebuild waits for CurrentFolder
        // to be assigned.
        if(RepopulateFileList && CurrentFolder != null)
        {
            // ChDir sets the flag again, so the flag has to be cleared after this call, or the
            // list would be rebuilt every frame.
            if(Environment.RunningOn3110)
                ChDir(CurrentFolder.path);

            RefreshFileList();
            RepopulateFileList = false;

            if (CurrentFolder == null)
                return;

            // Example: with RootPath "/r", the path "/storage/usb3host/x" becomes "/r/USB
            // Storage/x" and then "/USB Storage/x".
            lblCurrentDirectory.text = "Current Directory: " + CurrentFolder.path.Replace("/storage/usb3host", PortableStorageLinkPath).Replace(RootPath, string.Empty);
            
        }
    }

    /// <summary>
    /// Must run before the window is used, since RootPath and the separator feed every path built
    /// here. The host lists its own disk, while a client asks the server.
    /// </summary>
    public void Initialize(char serverDirectorySeparator, string rootPath)
    {
        ServerDirectorySeparator = serverDirectorySeparator;
        RootPath = rootPath;
        PortableStorageLinkPath = ServerPathCombine(RootPath, "USB Storage");

        StartCoroutine(StreamingAssets.Initialize(ServerPathCombine(RootPath, "Standards Library")));

        if(NetworkInterface.isHost)
        {
            //Create the directory where test reports will reside
            if (!Environment.RunningOnWindows)
                Directory.CreateDirectory(Environment.TestReportsPath);

            //Create a link in the Standards Waveform Generator to the Portable Storage directory
            if(Environment.RunningOn3110)
                Directory.CreateDirectory(PortableStorageLinkPath);

            //Go to the root directory to start
            ChDir(RootPath);
        }
        else
        {
            // The listing arrives later through FileListEvent; until then CurrentFolder is null
            // and Update does nothing.
            FileRequest.FileGetList(RootPath);
        }

        btnUnmount.gameObject.SetActive(Environment.ConnectedTo3110);
        btnMountNetwork.gameObject.SetActive(Environment.ConnectedTo3110);

        GlobalYAMLReferences.instance.btnNewFile.GetComponent<Button>().onClick.AddListener(
            () =>
            {
                OnNewFileClick();
            }
        );

        GlobalYAMLReferences.instance.btnFiles.GetComponent<Button>().onClick.AddListener(
            () =>
            {
                Refresh();
                GetComponent<Window>().Show();
            }
        );

        FileListEvent.AddListener(OnFileList);
        FileUnmountEvent.AddListener(OnFileUnmount);
    }

    /// <summary>
    /// Sets the folder directly from a local path without a server request; the redraw happens on
    /// the next Update.
    /// </summary>
    private void ChDir(string path)
    {
        CurrentFolder = new FileRequest.Folder(path);
        Refresh();
    }

    /// <summary>
    /// Chooser mode persists across navigation until Close runs.
    /// </summary>
    public void ShowFileChooser(UnityAction<string> chooseFile)
    {
        FileChooser = true;
        Refresh();
        ChooseFile = chooseFile;
        GetComponent<Window>().Show();
    }

    /// <summary>
    /// Disables the buttons, removes the old rows, adds folders and then files with every other row
    /// shaded, scrolls to the top, and then re-enables the buttons that apply.
    /// </summary>
    private void RefreshFileList()
    {
        DisableAllButtons();

        //Remove all old file and folder prefabs from the scrollbox first
        foreach (Transform child in FileList.transform)
        {
            child.gameObject.SetActive(false); //Destroyed at the frame's end: out of the selection now
            Destroy(child.gameObject);
        }

        // On an exception the rows built so far stay, and the buttons are still refreshed below.
        try
        {
            // Shared by both loops, so indexes and shading continue from folders into files: with
            // three folders, the first file gets index 3 and is shaded.
            int count = 0;
            //Populate the directory list first
            foreach (string directory in CurrentFolder.folders)
            {
                GameObject item = Instantiate(FolderItemPrefab);
                FileListItem fileListItem = item.GetComponent<FileListItem>();
                // Each row stores its full server path, built from the current folder and the
                // entry name.
                fileListItem.currentFolder = new FileRequest.Folder(ServerPathCombine(CurrentFolder.path, directory));
                fileListItem.index = count;
                fileListItem.onDoubleClick.AddListener(ItemDoubleClick);
                item.transform.SetParent(FileList.transform);
                item.GetComponentInChildren<Text>().text = fileListItem.currentFolder.name;
                if (count % 2 != 0)
                    item.GetComponentInChildren<Image>().color = new Color(0.9f, 0.9f, 0.9f, 1f);
                count++;
            }

            //Then populate the file list
            foreach (string file in CurrentFolder.files)
            {
                GameObject item = Instantiate(FileItemPrefab);
                FileListItem fileListItem = item.GetComponent<FileListItem>();
                fileListItem.currentFile = new FileRequest.Filename(ServerPathCombine(CurrentFolder.path, file));
                fileListItem.index = count;
                fileListItem.onDoubleClick.AddListener(ItemDoubleClick);
                item.transform.SetParent(FileList.transform);
                item.GetComponentInChildren<Text>().text = fileListItem.currentFile.name;
                if (count % 2 != 0)
                    item.GetComponentInChildren<Image>().color = new Color(0.9f, 0.9f, 0.9f, 1f);
                count++;
            }
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
        }

        //Reset the file list to the top
        FileList.transform.localPosition = new Vector3(FileList.transform.localPosition.x, 0);//Top
        // Needs CurrentFolder to be non-null, as RefreshButtons reads its path.
        RefreshButtons();
    }

    /// <summary>
    /// Recomputes from scratch: everything is disabled first, then each button is enabled only if
    /// its condition holds, so a stale state cannot carry over.
    /// </summary>
    public void RefreshButtons()
    {
        List<Toggle> selection = GetSelectedItems(FileList);

        DisableAllButtons();
        
        bool atRootDirectory = CurrentFolder.path == RootPath;
        // Writable means neither the root nor any folder inside the standards library.
        bool atWritableDirectory = !atRootDirectory && !StreamingAssets.inStandardsLibrary(CurrentFolder.path);

        //Double check each condition and enabling disabled buttons if they do indeed pass
        btnGoBack.interactable = !atRootDirectory;
        btnNewFolder.interactable = atWritableDirectory;
        btnNewFile.interactable = !FileChooser;
        btnSaveAs.interactable = atWritableDirectory && !FileChooser;
        if(selection.Count > 0)
        {
            btnDeselectAll.interactable = true;
            // At the root, deleting is only allowed when connected to a 3110.
            btnDelete.interactable = atWritableDirectory || (atRootDirectory && Environment.ConnectedTo3110);
        }
        // Open, Copy and Cut need exactly one selected row; with two selected, only Deselect All
        // and Delete can be enabled.
        if(selection.Count == 1)
        {
            btnOpen.interactable = true;
            btnCopy.interactable = true;
            btnCut.interactable = atWritableDirectory;
        }
        // Depends on the clipboard, not on the current selection.
        btnPaste.interactable = atWritableDirectory && Clipboard.Count > 0;
    }

    public void DisableAllButtons()
    {
        btnGoBack.interactable = false;
        btnOpen.interactable = false;
        btnDelete.interactable = false;
        btnNewFolder.interactable = false;
        btnDeselectAll.interactable = false;
        btnCopy.interactable = false;
        btnCut.interactable = false;
        btnPaste.interactable = false;
        btnSaveAs.interactable = false;
        btnNewFile.interactable = false;
    }

    /// <summary>
    /// The isDirectory flag decides whether currentFolder or currentFile is read for the row.
    /// </summary>
    private void ItemDoubleClick(FileListItem item)
    {
        if (item.isDirectory)
            DirectoryDoubleClick(item.currentFolder.path);
        else //It's a File
            FileDoubleClick(item.currentFile.path);
    }

    void DirectoryDoubleClick(string destPath)
    {
        if(destPath == PortableStorageLinkPath)
            destPath = "/storage/usb3host";
        // Navigation only requests a listing; the view changes when the reply arrives.
        FileRequest.FileGetList(destPath);
    }

    void FileDoubleClick(string path)
    {
        string extension = Path.GetExtension(path);
        // In chooser mode other extensions are ignored, but the window still closes below.
        if (FileChooser)
        {
            // GetExtension returns the extension with its dot, and the comparison is
            // case-sensitive, so ".SWG" does not match.
            if (extension == ".swg" || extension == ".csv")
                ChooseFile(path);
        }
        else
        {
            switch (extension)
            {
                case ".apk": // Install & launch APK for updates
                    // The standards library is uninstalled before the updater is launched.
                    StreamingAssets.UninstallStandardsLibrary();
                    Kiosk.LaunchAndroidAppUpdater(path);
                    break;
                case ".swg":
                    FileRequest.FileOpen(path);
                    break;
                case ".txt":
                    // Read with the local File API, so the path must exist on this device.
                    if (path.EndsWith("v.txt"))
                        DialogManager.instance.ShowMessage(GetType(), "Standards Library Version: " + File.ReadAllText(path));
                    break;
                default:
                    break;
            }
        }

        // Runs after every file double-click, whatever the type; a folder double-click keeps the
        // window open.
        Close();
    }

    public void OnGoBackClick()
    {
        // An empty parent marks the top of the tree.
        if (CurrentFolder.parent != string.Empty)
        {
            // The USB mount's parent lies outside the tree, so going back from it returns to
            // RootPath instead.
            string path = CurrentFolder.path == "/storage/usb3host" ? RootPath : CurrentFolder.parent;
            FileRequest.FileGetList(path);
        }
        else
            DialogManager.instance.ShowMessage(GetType(), "You cannot ascend past root.");
    }

    public void OnNewFileClick()
    {
        DialogManager.instance.ShowConfirmationDialog("Files", "Are you sure you would like to start a new file?", "All unsaved work will be lost.", () =>
        {
            SequenceRequest.SequenceNew();
            GetComponent<Window>().Hide();
        });
    }

    public void OnOpenClick()
    {
        List<Toggle> selection = GetSelectedItems(FileList);
        if (selection.Count == 1)
            ItemDoubleClick(selection[0].GetComponent<FileListItem>());
    }

    public void OnSaveAsClick()
    {
        DialogManager.instance.ShowPromptInputFieldDialog("Save As...", "What would you like to name the file?", () =>
        {
            // ".swg" is always appended: input "a" becomes the current folder path, the separator,
            // then "a.swg".
            string filePath = ServerPathCombine(CurrentFolder.path, DialogManager.instance.InputFieldText + ".swg");
            FileRequest.FileSaveAs(filePath);
        }, LoadedFileName, () => { });
    }

    public void OnNewFolderClick()
    {
        DialogManager.instance.ShowPromptInputFieldDialog("New Folder...", "What would you like to name the new folder?", () =>
        {
            FileRequest.FileNewFolder(ServerPathCombine(CurrentFolder.path, DialogManager.instance.InputFieldText));
        }, string.Empty, null);
    }

    public void OnDeleteClick()
    {
        // item ends as the last selected row and is used for the message only when exactly one row
        // is selected.
        int count = 0;
        FileListItem item = null;
        List<string> itemsToDelete = new List<string>();
        bool containsDirectory = false;
        foreach (Toggle toggle in FileList.GetComponentsInChildren<Toggle>())
        {
            if (toggle.isOn)
                count++;
            else
                continue;

            item = toggle.GetComponent<FileListItem>();

            if (item.isDirectory)
            {
                // A trailing separator marks a path as a directory in the delete list.
                itemsToDelete.Add(item.currentFolder.path + ServerDirectorySeparator);
                containsDirectory = true;
            }
            else
                itemsToDelete.Add(item.currentFile.path);
        }

        string message = null;
        if(containsDirectory)
        {
            message = "Deleting a folder will delete all subfolders and files.";
            // This warning is added only when deleting from the root.
            if (CurrentFolder.path == RootPath)
                message += " If you delete a required directory, it will be reset to defaults after the next reboot.";
        }

        DialogManager.instance.ShowConfirmationDialog("Delete", "Are you sure you want to delete " + (count == 1 ? item.Name + '?' : "these " + count + " items?"), message, () =>
        {
            FileRequest.FileDelete(itemsToDelete);
        });
    }

    public void OnDeselectAllClick()
    {
        foreach (Toggle toggle in FileList.GetComponentsInChildren<Toggle>())
            toggle.isOn = false;
    }

    public void OnCopyClick()
    {
        Clipboard.Clear();
        foreach (Toggle toggle in FileList.GetComponentsInChildren<Toggle>())
        {
            if (!toggle.isOn)
                continue;
            FileListItem item = toggle.GetComponent<FileListItem>();
            item.isBeingCopied = true;
            // Clearing the other flag lets a row that was cut earlier be copied now, and the
            // reverse in OnCutClick.
            item.isBeingCut = false;
            Clipboard.Add(item);
        }
        RefreshButtons();
    }

    public void OnCutClick()
    {
        Clipboard.Clear();
        foreach (Toggle toggle in FileList.GetComponentsInChildren<Toggle>())
        {
            if (!toggle.isOn)
                continue;
            FileListItem item = toggle.GetComponent<FileListItem>();
            item.isBeingCopied = false;
            item.isBeingCut = true;
            Clipboard.Add(item);
        }
        RefreshButtons();
    }

    public void OnPasteClick()
    {
        foreach(FileListItem item in Clipboard)
        {
            string srcPath = string.Empty;
            bool isFile = false;

            if(item.isDirectory)
            {
                srcPath = item.currentFolder.path;
            }
            else
            {
                srcPath = item.currentFile.path;
                isFile = true;
            }

            // Get rid of the ../ in, ../new folder
            string destPath = CurrentFolder.path + srcPath.Substring(srcPath.LastIndexOf(ServerDirectorySeparator.ToString()), srcPath.Length - srcPath.LastIndexOf(ServerDirectorySeparator.ToString()));
            
            if (item.isBeingCopied)
            {
                if (isFile)
                    FileRequest.FileCopyFile(srcPath, destPath);
                else
                    FileRequest.FileCopyDirectory(srcPath, destPath);  
            }
            else if (item.isBeingCut)
            {
                if (isFile)
                    FileRequest.FileMoveFile(srcPath, destPath);
                else
                    FileRequest.FileMoveDirectory(srcPath, destPath);
            }
        }

        // Each cut or copy can be pasted only once.
        Clipboard.Clear();
        RefreshButtons();
    }

    [SerializeField]
    void OnUnmountUSBClick()
    {
        // Only sends the request; the view changes when FileUnmountEvent calls OnFileUnmount.
        FileRequest.FileUnmount();
    }

    [SerializeField]
    void OnMountNetworkClick()
    {
        RectTransform window = Instantiate(MountNetworkWindowPrefab).GetComponent<RectTransform>();
        window.SetParent(GlobalYAMLReferences.instance.Canvas.transform);
        // Zero offsets stretch the window over its parent canvas.
        window.offsetMax = new Vector2(0, 0);
        window.offsetMin = new Vector2(0, 0);
    }

    void OnFileUnmount()
    {
        // Leaves the USB tree, including its subfolders, by listing the root.
        if(CurrentFolder.path.Contains("/storage/usb3host"))
            FileRequest.FileGetList(RootPath);
    }

    [SerializeField]
    void Close()
    {
        GetComponent<Window>().Hide();
        // Ending chooser mode before RefreshButtons lets New File and Save As become enabled
        // again.
        FileChooser = false;
        RefreshButtons();
    }

    /// <summary>
    /// Assigned in Awake; if several windows wake, the last one wins.
    /// </summary>
    public static FilesWindow instance = null;
}

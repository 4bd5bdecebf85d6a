public partial class FilesWindow
{
    // FILE_LIST: show the listed folder
    void OnFileList(NetworkPacket packet)
    {
        CurrentFolder = packet.Data as FileRequest.Folder;
        Refresh();
    }

    // The files changed: a listing is read on the host, so ask it for the current folder again
    public static void Reread()
    {
        if (instance != null && instance.CurrentFolder != null)
            FileRequest.FileGetList(instance.CurrentFolder.path);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SWG_Wave;
using UnityEngine;

/// <summary>
/// Client requests, each sent to the host as one NetworkInterface request, and below them the
/// host-side file helpers.
/// </summary>
static public class FileRequest
{
    /// <summary>
    /// A folder listing: its path, name, parent (string.Empty at the root) and the names of its folders and files, sorted.
    /// </summary>
    public class Folder
    {
        public string path;
        public string name;
        public string parent;
        private string[] folderNames, fileNames;

        // The names of its folders and files: a listing from the host holds them, else they are read from the disk when asked for
        public string[] folders { get { return folderNames ?? (folderNames = Names(Directory.GetDirectories(path))); } set { folderNames = value; } }
        public string[] files { get { return fileNames ?? (fileNames = Names(Directory.GetFiles(path))); } set { fileNames = value; } }

        /// <summary>
        /// Json.NET builds listings received from the host through this constructor, so the names
        /// come in through the setters and the disk is never read.
        /// </summary>
        [JsonConstructor]
        private Folder()
        {
        }

        public Folder(string path)
        {
            this.path = path;
            name = System.IO.Path.GetFileName(path);
            // At the documents folder the parent is empty, so browsing cannot go above it.
            parent = path == Environment.DocumentsPath ? string.Empty : System.IO.Path.GetDirectoryName(path);
        }

        private static string[] Names(string[] paths)
        {
            // Sorted ordinally with case ignored, so the order does not depend on the culture.
            return paths.Select(p => System.IO.Path.GetFileName(p)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    public class Filename
    {
        public string path;
        public string name;

        [JsonConstructor]
        private Filename()
        {
        }

        public Filename(string path)
        {
            this.path = path;
            name = System.IO.Path.GetFileName(path);
        }
    }

    public class MountNetworkArguments
    {
        public string NetworkPath;
        public string Username;
        public string Password;
    }

    static public void FileGetList(string path)
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.FILE_LIST, path);
    }

    static public void FileOpen(string path)
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.FILE_OPEN, path);
    }

    static public void FileSaveAs(string path)
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.FILE_SAVE_AS, path);
    }

    static public void FileNewFolder(string path)
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.FILE_NEW_FOLDER, path);
    }

    static public void FileDelete(List<string> paths)
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.FILE_DELETE, JsonConvert.SerializeObject(paths));
    }

    static public void FileCopyFile(string from, string to)
    {
        SendFromTo(NetworkPacket.MsgType.FILE_COPY_FILE, from, to);
    }

    static public void FileCopyDirectory(string from, string to)
    {
        SendFromTo(NetworkPacket.MsgType.FILE_COPY_DIRECTORY, from, to);
    }

    static public void FileMoveFile(string from, string to)
    {
        SendFromTo(NetworkPacket.MsgType.FILE_MOVE_FILE, from, to);
    }

    static public void FileMoveDirectory(string from, string to)
    {
        SendFromTo(NetworkPacket.MsgType.FILE_MOVE_DIRECTORY, from, to);
    }

    // A copy or move: the JSON [from, to] the host parses
    static private void SendFromTo(NetworkPacket.MsgType type, string from, string to)
    {
        // The order is from first, then to.
        NetworkInterface.SendRequest(type, JsonConvert.SerializeObject(new string[] { from, to }));
    }

    static public void FileUnmount()
    {
        NetworkInterface.SendRequest(NetworkPacket.MsgType.FILE_UNMOUNT, null);
    }

    static public void FileMountNetwork(string networkPath, string username, string password)
    {
        MountNetworkArguments arguments = new MountNetworkArguments { NetworkPath = networkPath, Username = username, Password = password };
        // Json.NET uses the field names as the keys, so renaming a field changes the JSON that is
        // sent.
        NetworkInterface.SendRequest(NetworkPacket.MsgType.FILE_MOUNT_NETWORK, JsonConvert.SerializeObject(arguments));
    }

    // Host side

    /// <summary>
    /// The listing of a folder (its names are read as it is sent); null, with a warning, for a path that is no folder.
    /// </summary>
    static public Folder FileList(string path)
    {
        if (!Directory.Exists(path))
        {
            Debug.LogWarning("Cannot list " + path + ": no such folder");
            return null;
        }
        return new Folder(path);
    }

    /// <summary>
    /// Loads a sequence file with its template and script paths made absolute again; null when it cannot be loaded.
    /// </summary>
    static public Wave LoadWaveFile(string path)
    {
        try
        {
            // A text that deserializes to null is refused before the file is loaded; any read or
            // parse exception is logged and gives null.
            if (Wave.deserializeWave(File.ReadAllText(path)) == null)
                return null;
            return ConvertPathsInWave(Wave.loadWaveFile(path), path, false);
        }
        catch (Exception e)
        {
            Debug.LogWarning("Cannot load " + path + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// A copy of the wave whose template and script paths are relative to the folder of waveFile (toRelative),
    /// or absolute again (!toRelative).
    /// </summary>
    static public Wave ConvertPathsInWave(Wave wave, string waveFile, bool toRelative)
    {
        string folder = System.IO.Path.GetDirectoryName(waveFile);
        // The paths are changed on a deep copy, so the caller's wave keeps its own paths.
        Wave converted = wave.DeepCopy();
        foreach (Segment segment in converted.segments)
        {
            foreach (string name in new string[] { SegmentProperties.TemplatePath.Name, SegmentProperties.VL.ScriptPath.Name })
            {
                string path = segment.descriptors.getPropertyAsString(name);
                // Empty and default paths have nothing to convert and are kept as they are.
                if (path == string.Empty || path == SegmentProperties.PathProperty.DefaultValue)
                    continue;
                // Only rooted paths are made relative, so a path that is already relative stays as
                // it is; Combine keeps a rooted path unchanged. For example, folder /a/b and path
                // t/x give /a/b/t/x.
                if (toRelative && System.IO.Path.IsPathRooted(path))
                    segment.descriptors.setProperty(name, System.IO.Path.GetRelativePath(folder, path));
                else if (!toRelative)
                    segment.descriptors.setProperty(name, System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, Path.Clean(path))));
            }
        }
        return converted;
    }

    /// <summary>
    /// Whether a path from a client lies inside the folders of the files window: the documents or the USB storage.
    /// </summary>
    static public bool InFilesFolders(string path)
    {
        // GetFullPath resolves "." and ".." first, so a path that climbs out of a folder is not
        // matched.
        string fullPath = System.IO.Path.GetFullPath(Path.Clean(path));
        // The separator is appended, so /storage/usb3hostX/f does not match and the folder itself
        // is not counted as inside it.
        return new string[] { Environment.DocumentsPath, Kiosk.MountPoint }
            .Any(folder => fullPath.StartsWith(System.IO.Path.GetFullPath(folder) + Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Copies a folder tree recursively. File.Copy does not overwrite, so a file that already
    /// exists at the destination throws.
    /// </summary>
    static public void DirectoryCopy(string from, string to)
    {
        // Listed before the destination is made: a folder pasted into itself is copied once
        string[] files = Directory.GetFiles(from), folders = Directory.GetDirectories(from);
        Directory.CreateDirectory(to);
        foreach (string file in files)
            File.Copy(file, System.IO.Path.Combine(to, System.IO.Path.GetFileName(file)));
        foreach (string folder in folders)
            DirectoryCopy(folder, System.IO.Path.Combine(to, System.IO.Path.GetFileName(folder)));
    }
}

// The files window (listing, folders, go back, new folder, delete, copy/cut/paste, open, save as, new file,
// buttons, Standards Library, file chooser, USB link, unmount, network mount) and the file rules under it.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// xUnit builds a new instance for every test, so each test gets its own temporary data folder,
/// passed to the Player as --data. Since PlayerProcess then does not own that folder, Dispose here
/// deletes it along with everything the Player wrote into it.
/// </summary>
public class FilesTests : IDisposable
{
    readonly string data = Directory.CreateTempSubdirectory("swg-files-").FullName;
    /// <summary>
    /// This is the documents root the Player uses under the data folder. At joins a relative path
    /// to it, and a seed such as "A/In/" keeps its trailing slash.
    /// </summary>
    string Root => System.IO.Path.Combine(data, "Standards Waveform Generator");
    string At(string relative) => System.IO.Path.Combine(Root, relative);

    public void Dispose() => Directory.Delete(data, true);

    // Seeds the documents ("dir/" makes a folder, else a file) and runs the commands after opening the files window.
    string Run(string commands, params string[] seed)
    {
        foreach (var item in seed)
        {
            // For "A/In/", GetDirectoryName drops only the empty last part, so the folder A/In
            // itself is created. For "A/In/deep.swg" it creates A/In and then the file, which
            // holds "x" like every seeded file.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(At(item)));
            if (!item.EndsWith("/")) File.WriteAllText(At(item), "x");
        }
        // The files window is opened before the commands and quit is appended after them, so the
        // Player ends by itself. Passing false runs it without --3110.
        var (output, code) = PlayerProcess.Run("call GlobalYAMLReferences btnFiles\n" + commands + "\nquit\n", false, data);
        Assert.Equal(0, code);
        return output;
    }

    /// <summary>
    /// Two clicks on the same list item in a row. The tests use this to enter a folder or, in the
    /// file chooser, to pick a file.
    /// </summary>
    static string DoubleClick(int item) => $"call FileListItem[{item}] OnPointerClick\ncall FileListItem[{item}] OnPointerClick";

    // The text each "show" printed, in order.
    static string[] Shows(string output) => output.Split("\n> ").Where(s => s.StartsWith("show")).ToArray();

    // The names of the enabled buttons of a shown files window.
    static string Enabled(string show) => string.Join(" ", Regex.Matches(show, @"(btn\w+) \[button\]").Select(m => m.Groups[1].Value));

    [Fact]
    public void OpensListingFoldersThenFilesAndGoesIntoAFolderAndBackToRoot()
    {
        // Seeds folders A (holding In) and B, plus the file a.swg. shows[0] is the root, shows[1]
        // is A after the double click, and shows[2] is the root again after one go back.
        var output = Run("call Window[3] get_isOpen\nshow FilesWindow\n" + DoubleClick(0) + "\nshow FilesWindow\ncall FilesWindow OnGoBackClick\nshow FilesWindow\ncall FilesWindow OnGoBackClick",
            "A/In/", "B/", "a.swg");
        var shows = Shows(output);

        Assert.Contains("= true", output);
        Assert.Contains("\"Current Directory: \"", shows[0]);
        // Newlines become spaces so the pattern can span items. Folders come first: the seeded A
        // and B, then Standards Library and Test Reports, which the Player creates itself. Files
        // follow, and only B's image carries the RGBA tint.
        Assert.Matches("\"A\"\\s+Image\\s+FolderItem.*\"B\"\\s+Image RGBA\\(0.900, 0.900, 0.900.*\"Standards Library\".*\"Test Reports\".*FileItem.*\"a.swg\"", shows[0].Replace("\n", " "));
        Assert.Contains("\"Current Directory: /A\"", shows[1]);
        Assert.Contains("\"In\"", shows[1]);
        Assert.Contains("\"a.swg\"", shows[2]);
        // The second go back is made at the root, so its refusal dialog must be the last text
        // printed before the "> quit" line.
        Assert.EndsWith("Dialog: FilesWindow: You cannot ascend past root.", output.Trim().Split("\n> quit")[0].Trim());
    }

    [Fact]
    public void NewFolderIsCreatedWithTheNameTyped()
    {
        // Item 0 of the root is A, listed before the folders the Player adds, so the new folder is
        // created inside A.
        var output = Run(DoubleClick(0) + "\ncall FilesWindow OnNewFolderClick\nset DialogManager.txtInput New\ncall DialogManager OnOkClick\nshow FilesWindow", "A/");

        Assert.True(Directory.Exists(At("A/New")));
        Assert.Contains("\"New\"", Shows(output)[0]);
    }

    [Fact]
    public void DeleteRemovesTheSelectedFilesAndFoldersAfterConfirming()
    {
        // Inside A the folder In is listed before f.swg, so items 0 and 1 are one folder and one
        // file, and the dialog counts 2 items.
        var output = Run(DoubleClick(0) + "\nset FileListItem[0].Toggle true\nset FileListItem[1].Toggle true\ncall FilesWindow OnDeleteClick\ncall DialogManager OnOkClick\nshow FilesWindow",
            "A/In/deep.swg", "A/f.swg");

        Assert.Contains("Dialog: Delete: Are you sure you want to delete these 2 items? Deleting a folder will delete all subfolders and files.", output);
        Assert.Empty(Directory.GetFileSystemEntries(At("A")));
        // After the delete, A is empty and no selection is left, so no button that needs a
        // selection stays enabled.
        Assert.Equal("btnGoBack btnNewFolder btnSaveAs btnNewFile", Enabled(Shows(output)[0]));
    }

    [Fact]
    public void CopyOrCutThenPasteInAnotherFolder()
    {
        // copies and moves to or from outside the documents are refused
        string outside = System.IO.Path.Combine(data, "outside.swg");
        File.WriteAllText(outside, "x");
        // At the root the list is A, B, Standards Library, Test Reports, c.swg. So item 0 copies A
        // into B, and item 4 cuts c.swg into B. The two FileRequest calls then try a copy in from
        // the data folder and a move out to it.
        Run("set FileListItem[0].Toggle true\ncall FilesWindow OnCopyClick\n" + DoubleClick(1) + "\ncall FilesWindow OnPasteClick\ncall FilesWindow OnGoBackClick\n"
            + "set FileListItem[4].Toggle true\ncall FilesWindow OnCutClick\n" + DoubleClick(1) + "\ncall FilesWindow OnPasteClick\n"
            + $"call FileRequest FileCopyFile \"{outside}\" \"{At("B/o.swg")}\"\ncall FileRequest FileMoveFile \"{At("B/c.swg")}\" \"{data}/c.swg\"", "A/In/x.swg", "B/", "c.swg");

        Assert.True(File.Exists(At("B/A/In/x.swg")) && File.Exists(At("A/In/x.swg")));
        Assert.True(File.Exists(At("B/c.swg")) && !File.Exists(At("c.swg")));
        Assert.False(File.Exists(At("B/o.swg")) || File.Exists(System.IO.Path.Combine(data, "c.swg")));
    }

    [Fact]
    public void AFolderPastedIntoItselfIsCopiedOnce()
    {
        // Alpha is copied and then pasted while the window is inside Alpha itself.
        Run("set FileListItem[0].Toggle true\ncall FilesWindow OnCopyClick\n" + DoubleClick(0) + "\ncall FilesWindow OnPasteClick", "Alpha/Sub/f.swg");

        // Exactly three folders must exist. The copy holds Alpha/Alpha/Sub but no
        // Alpha/Alpha/Alpha, so copying does not descend into the folder it is writing.
        Assert.Equal(new[] { At("Alpha/Alpha"), At("Alpha/Alpha/Sub"), At("Alpha/Sub") },
            Directory.GetDirectories(At("Alpha"), "*", SearchOption.AllDirectories).OrderBy(d => d));
        Assert.True(File.Exists(At("Alpha/Alpha/Sub/f.swg")));
    }

    [Fact]
    public void SaveAsWritesTheSwgAndOffersTheLoadedName()
    {
        // A segment is added so the saved file has content. The typed name s1 gets the .swg
        // extension, and LoadedFileName is kept relative to the root without the extension.
        // shows[1] is the dialog of the second save as, prefilled with s1.
        var output = Run("call SequenceRequest SequenceAddSegment 0 0\n" + DoubleClick(0) + "\ncall FilesWindow OnSaveAsClick\nset DialogManager.txtInput s1\ncall DialogManager OnOkClick\n"
            + "show GlobalYAMLReferences\ncall FilesWindow OnSaveAsClick\nshow DialogManager", "A/");

        Assert.Contains("\"Sine\"", File.ReadAllText(At("A/s1.swg")));
        Assert.Contains("LoadedFileName \"/A/s1\"", output);
        Assert.Contains("txtInput [input \"s1\"]", Shows(output)[1]);
    }

    [Fact]
    public void NewFileClearsAfterConfirmingAndOpenLoadsTheSwg()
    {
        // After the save and the confirmed new file, btnFiles reopens the window and item 0 is
        // opened. Loading "1. Sine" requires that item to be s1.swg, the only entry of A, so the
        // window is expected to reopen in A.
        var output = Run("call SequenceRequest SequenceAddSegment 0 0\n" + DoubleClick(0) + "\ncall FilesWindow OnSaveAsClick\nset DialogManager.txtInput s1\ncall DialogManager OnOkClick\n"
            + "call FilesWindow OnNewFileClick\ncall DialogManager OnOkClick\nshow SegmentPillContainer\ncall GlobalYAMLReferences btnFiles\n"
            + "set FileListItem[0].Toggle true\ncall FilesWindow OnOpenClick\nshow SegmentPillContainer", "A/");
        var shows = Shows(output);

        Assert.Contains("Dialog: Files: Are you sure you would like to start a new file?", output);
        Assert.DoesNotContain("SegmentPill(Clone)", shows[0]);
        Assert.Contains("\"1. Sine\"", shows[1]);
    }

    [Fact]
    public void ButtonsFollowRootSelectionAndClipboard()
    {
        // Seeds A and B at the root and two files in B. Item 1 at the root is B, so the double
        // click enters B with A on the clipboard.
        var output = Run("show FilesWindow\nset FileListItem[0].Toggle true\nshow FilesWindow\ncall FilesWindow OnCopyClick\n" + DoubleClick(1)
            + "\nshow FilesWindow\nset FileListItem[0].Toggle true\nset FileListItem[1].Toggle true\nshow FilesWindow", "A/", "B/x.swg", "B/y.swg");
        var shows = Shows(output);

        Assert.Equal("btnNewFile", Enabled(shows[0]));
        // At the root, a selected folder enables Open, Deselect All and Copy, but not Cut, Delete,
        // New Folder or Save As.
        Assert.Equal("btnOpen btnDeselectAll btnCopy btnNewFile", Enabled(shows[1]));
        Assert.Equal("btnGoBack btnNewFolder btnPaste btnSaveAs btnNewFile", Enabled(shows[2]));
        // With two files selected, Open and Copy are off and Delete is on. The names come in the
        // window's printing order, not in the order they were enabled.
        Assert.Equal("btnGoBack btnDelete btnNewFolder btnDeselectAll btnPaste btnSaveAs btnNewFile", Enabled(shows[3]));
    }

    [Fact]
    public void StandardsLibraryIsInstalledReadOnlyAndTellsItsVersion()
    {
        // This is the Standards Library copied next to the tests. The seeded v.txt holding "x" and
        // the extra old.swg model an outdated install, which the Player must replace with the
        // bundled one.
        string bundled = File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets", "Standards Library", "v.txt"));
        var output = Run("set FileListItem[0].Toggle true\ncall FilesWindow OnCopyClick\n" + DoubleClick(0) + "\nset FileListItem[0].Toggle true\nshow FilesWindow\n" + DoubleClick(0),
            "Standards Library/v.txt", "Standards Library/old.swg");

        Assert.Equal(bundled, File.ReadAllText(At("Standards Library/v.txt")));
        Assert.False(File.Exists(At("Standards Library/old.swg")));
        // Inside the library, with an item selected and the library itself on the clipboard,
        // Paste, Delete, Cut, New Folder and Save As all stay off.
        Assert.Equal("btnGoBack btnOpen btnDeselectAll btnCopy btnNewFile", Enabled(Shows(output)[0]));
        Assert.Contains("Dialog: FilesWindow: Standards Library Version: " + bundled, output);
    }

    [Fact]
    public void FileChooserOfAPathRowHandsBackTheChosenFile()
    {
        // The path row's Button opens the files window as a chooser with no button enabled. At the
        // root, item 2 is t.csv, after Standards Library and Test Reports. Double clicking it must
        // write its full path into the row and close the window.
        var output = Run("call SequenceRequest SequenceAddSegment 9 0\nset SegmentPill[0].Toggle true\ncall SegmentPill[0] onClick\ncall template_path Button\n"
            + "show FilesWindow\n" + DoubleClick(2) + "\nshow template_path\ncall Window[3] get_isOpen", "t.csv");

        Assert.Equal("", Enabled(Shows(output)[0]));
        Assert.Contains("InputField [input \"" + At("t.csv") + "\"]", Shows(output)[1]);
        Assert.EndsWith("= false", output.Trim().Split("\n> quit")[0].Trim());
    }

    [Fact]
    public void OnTheInstrumentUsbLinkUnmountAndNetworkMount()
    {
        // This instrument player runs on the test's own data folder, so the USB Storage folder it
        // makes lands under Root. Unmount and network mount are expected to fail with a printed
        // message. Reopening the mount window keeps the path and user name but clears the
        // password.
        using (var player = new PlayerProcess(true, data))
        {
            player.Send("call GlobalYAMLReferences btnFiles", "show FilesWindow", "call FilesWindow OnUnmountUSBClick");
            Assert.True(player.WaitFor("umount failed"));
            player.Send("call FilesWindow OnMountNetworkClick", @"set MountNetworkWindow.txtNetworkPath \\srv\share", "set MountNetworkWindow.txtUsername bob",
                "set MountNetworkWindow.txtPassword pw", "call MountNetworkWindow OnMountButtonClick");
            Assert.True(player.WaitFor("Warning: mount failed"));
            player.Send("call FilesWindow OnMountNetworkClick", "show MountNetworkWindow", "quit");
            Assert.Equal(0, player.Finish());
            var shows = Shows(player.Output);

            Assert.Contains("\"USB Storage\"", shows[0]);
            Assert.Contains("btnUnmount [button]", shows[0]);
            Assert.True(Directory.Exists(At("USB Storage")));
            Assert.Contains(@"txtNetworkPath [input ""\\srv\share""]", shows[1]);
            Assert.Contains("txtUsername [input \"bob\"]", shows[1]);
            Assert.Contains("txtPassword [input \"\"]", shows[1]);
        }
    }

    [Fact]
    public void DeleteTakesAFolderByItsTrailingSeparatorOfEitherKindAndFilesOtherwise()
    {
        // FileDelete takes a comma separated list. A trailing backslash or slash marks a folder,
        // which is deleted with its contents, and other entries are treated as files. D is
        // untouched, and the two folders the Player creates remain.
        Run($"call FileRequest FileDelete \"{At("A")}\\,{At("B")}/,{At("c.swg")}\"", "A/In/x.swg", "B/y.swg", "c.swg", "D/");

        Assert.Equal(new[] { "D", "Standards Library", "Test Reports" }, Directory.GetFileSystemEntries(Root).Select(System.IO.Path.GetFileName).OrderBy(n => n));
    }

    [Fact]
    public void CleanUsesThisMachinesSeparatorsAndKeepsTheTrailingOne()
    {
        char s = System.IO.Path.DirectorySeparatorChar;
        // Path is the program's own class, since a type at global scope wins over the using
        // System.IO; that is why other calls write System.IO.Path in full. Every slash and
        // backslash becomes the local separator, so on Linux /a\b/c\ becomes /a/b/c/.
        Assert.Equal($"{s}a{s}b{s}c{s}", Path.Clean("/a\\b/c\\"));
        Assert.Equal($"a{s}f.swg", Path.Clean("a\\f.swg"));
    }

    [Fact]
    public void DirectoryCopyCopiesNestedFolders()
    {
        Directory.CreateDirectory(System.IO.Path.Combine(data, "from", "b", "c"));
        Directory.CreateDirectory(System.IO.Path.Combine(data, "from", "empty"));
        File.WriteAllText(System.IO.Path.Combine(data, "from", "x.swg"), "1");
        File.WriteAllText(System.IO.Path.Combine(data, "from", "b", "c", "y.swg"), "2");

        // Called in the test process with no Player running. The target folder does not exist
        // beforehand, and the empty folder must be copied too.
        FileRequest.DirectoryCopy(System.IO.Path.Combine(data, "from"), System.IO.Path.Combine(data, "to"));

        Assert.Equal("1", File.ReadAllText(System.IO.Path.Combine(data, "to", "x.swg")));
        Assert.Equal("2", File.ReadAllText(System.IO.Path.Combine(data, "to", "b", "c", "y.swg")));
        Assert.True(Directory.Exists(System.IO.Path.Combine(data, "to", "empty")));
    }

    [Fact]
    public void FolderAtTheRootHasNoParent()
    {
        // Environment here is the program's class, as System.Environment has no DocumentsPath. A
        // Guid name keeps the subfolder apart from existing ones, and the finally removes it,
        // still empty, even when an assertion fails.
        string root = Environment.DocumentsPath, sub = Directory.CreateDirectory(System.IO.Path.Combine(root, Guid.NewGuid().ToString())).FullName;
        try
        {
            // The documents root itself has an empty parent, while a folder directly under it has
            // the root as its parent.
            Assert.Equal(string.Empty, new FileRequest.Folder(root).parent);
            Assert.Equal(root, new FileRequest.Folder(sub).parent);
        }
        finally
        {
            Directory.Delete(sub);
        }
    }
}

/*
 * Drives whole user tasks through a MainForm built by App. Each test runs inside Ui.Run so that
 * awaited continuations come back to the form thread. It scans a temporary folder made by Folders,
 * then calls private handlers by name and reads private fields to check lists, status text and
 * settings. Modal dialogs are answered by App.Answer, which closes or confirms them from a timer
 * while the call that opened them blocks. Field and method names passed as strings must match
 * MainForm's members, or the reflection lookup fails.
 */
using Xunit;

namespace DiskSpaceAnalyzer.Tests;

/// <summary>One test a job of the program, through MainForm as the program builds it.</summary>
public class JobTests
{
    [Fact]
    public void Start_ShowsDrivesEmptyHintAndDriveSummary() => Ui.Run(() =>
    {
        using App app = new();

        // Only drives that are fixed and ready may reach the tree; the check runs over every node,
        // so one removable or unready drive fails it.
        TreeNodeCollection drives = app.Get<TreeView>("_tree").Nodes;
        Assert.NotEmpty(drives);
        Assert.All(drives.Cast<TreeNode>(), n => Assert.True(n.Tag is DriveInfo { DriveType: DriveType.Fixed, IsReady: true }));
        Assert.Equal(Loc.T("hint_start"), app.Get<Label>("_emptyHint").Text);
        Assert.Equal(Loc.T("summary_nodata"), app.Get<LinkLabel>("_lblScanSummary").Text);
        // The drive summary names the root mount "/" first.
        Assert.StartsWith("Drive /   Total: ", app.Get<Label>("_lblDriveSummary").Text);
        Assert.Equal(Loc.T("status_pick"), app.Status);
        // Exactly two tabs: folders and file types.
        Assert.Equal(2, app.Get<TabControl>("_tabs").TabPages.Count);
    });

    [Fact]
    public void Analyze_ScansFolderListsItAndKeepsItInRecent() => Ui.Run(() =>
    {
        using App app = new();
        string root = Folders.Sample();

        // Sample holds 19502 bytes in 6 files.
        app.Scan(root);

        Assert.Equal(root, app.Current.FullPath);
        // Rows come in size order: video 14000, music 5000, docs 500, then the 2-byte file noext.
        Assert.Equal(["video", "music", "docs", "noext"], app.Rows("_folderItems"));
        // 19502 / 1024 = 19.04, shown as 19.0 KB; the 5 folders are music, rock, video, docs and
        // the scanned folder itself.
        Assert.StartsWith("Done: 6 files, 5 folders, 19.0 KB", app.Status);
        // The recent folders live in the Analyze menu, which RefreshAnalyzeMenu rebuilds, so it is
        // called before the items are read.
        app.Call("RefreshAnalyzeMenu");
        Assert.Contains(root, app.Get<ContextMenuStrip>("_analyzeMenu").Items.Cast<ToolStripItem>().Select(i => i.Text));
    });

    [Fact]
    public void Analyze_F5ScansAgainAndReturnsToTheOpenFolder() => Ui.Run(() =>
    {
        using App app = new();
        string root = Folders.Sample();
        app.Scan(root);
        // rock is reached through music, so the rescan must return to a folder two levels down and
        // not just to the root.
        ScanNode rock = app.Current.Children!.Single(c => c.Name == "music").Children!.Single(c => c.Name == "rock");
        app.Call("Navigate", rock);
        // The new 100-byte file exists only on disk until the rescan, so seeing it in the rows
        // proves that F5 scanned again.
        File.WriteAllBytes(Path.Combine(root, "music", "rock", "new.mp3"), new byte[100]);

        app.Key(Keys.F5);
        // F5 starts the scan without handing back its task, so the test pumps messages until
        // _scanning drops.
        App.Wait(() => !app.Get<bool>("_scanning"));

        // The rescan builds a new tree: the open node is a different object with the same path,
        // and its rows list a.mp3 (3000) before new.mp3 (100).
        Assert.NotSame(rock, app.Current);
        Assert.Equal(Path.Combine(root, "music", "rock"), app.Current.FullPath);
        Assert.Equal(["a.mp3", "new.mp3"], app.Rows("_folderItems"));
    });

    [Fact]
    public void Analyze_StopCancelsTheScan() => Ui.Run(() =>
    {
        using App app = new();
        // 400 one-byte files spread over 40 folders by i % 40 give the scan enough work for the
        // Stop click to land before it ends.
        string root = Folders.Make(Enumerable.Range(0, 400).Select(i => ($"d{i % 40}/f{i}.bin", 1)).ToArray());

        Task scan = (Task)app.Call("StartScanAsync", root)!;
        app.Get<ToolStripButton>("_btnStop").PerformClick();
        App.Wait(scan);

        Assert.Equal("Scanning cancelled.", app.Status);
        // A cancelled scan leaves nothing in _scans.
        Assert.Empty(app.Get<Dictionary<string, ScanResult>>("_scans"));
    });

    [Fact]
    public void Analyze_MissingFolderEndsInTheScanErrorMessage() => Ui.Run(() =>
    {
        using App app = new();
        // The parent folder exists, but "gone" is never created.
        string missing = Path.Combine(Folders.Make(), "gone");

        // App.Close cancels the error box, and the box's text comes back for the asserts.
        string message = App.Answer(() => app.Scan(missing), App.Close);

        Assert.Contains("Scanning error", message);
        Assert.Contains(missing, message);
        Assert.Equal(Loc.T("status_scan_error"), app.Status);
    });

    [Fact]
    public void Browse_OpensFoldersFromTreeKeysBreadcrumbAndGoesBack() => Ui.Run(() =>
    {
        using App app = new();
        string root = Folders.Sample();
        app.Scan(root);
        TreeView tree = app.Get<TreeView>("_tree");
        // The tree's top nodes show the full scanned path as their text.
        TreeNode rootNode = tree.Nodes.Cast<TreeNode>().Single(n => n.Text == root);

        // Setting SelectedNode alone opens the folder; its rows follow size, rock (3000) before
        // b.flac (2000).
        tree.SelectedNode = rootNode.Nodes.Cast<TreeNode>().Single(n => n.Text == "music");
        Assert.Equal("music", app.Current.Name);
        Assert.Equal(["rock", "b.flac"], app.Rows("_folderItems"));

        // Enter opens the selected row, which is rock at index 0; the handler reads the list's
        // selection, so Select must come first.
        app.Select(app.Get<ListView>("_lvFolders"), 0);
        app.Call("LvFolders_KeyDown", null, new KeyEventArgs(Keys.Enter));
        Assert.Equal("rock", app.Current.Name);
        // The breadcrumb holds one link per level, with the scanned path first.
        Assert.Equal([root, "music", "rock"], app.Get<FlowLayoutPanel>("_crumbs").Controls.OfType<LinkLabel>().Select(l => l.Text));

        // Backspace goes up to music; the Back button then returns to the root, after which Back
        // is disabled.
        app.Call("LvFolders_KeyDown", null, new KeyEventArgs(Keys.Back));
        Assert.Equal("music", app.Current.Name);
        app.Get<ToolStripButton>("_btnBack").PerformClick();
        Assert.Equal(root, app.Current.FullPath);
        Assert.False(app.Get<ToolStripButton>("_btnBack").Enabled);
    });

    [Fact]
    public void SortAndFilter_HeaderSortsAndReversesFilterKeepsMatchesAndEscClears() => Ui.Run(() =>
    {
        using App app = new();
        app.Scan(Folders.Sample());
        ListView list = app.Get<ListView>("_lvFolders");

        // Column 0 sorts by name, ascending on the first click and descending on the second.
        app.Call("LvFolders_ColumnClick", list, new ColumnClickEventArgs(0));
        Assert.Equal(["docs", "music", "noext", "video"], app.Rows("_folderItems"));
        app.Call("LvFolders_ColumnClick", list, new ColumnClickEventArgs(0));
        Assert.Equal(["video", "noext", "music", "docs"], app.Rows("_folderItems"));

        ToolStripTextBox filter = app.Get<ToolStripTextBox>("_filterBox");
        // The filter matches case-insensitively inside names: "US" keeps only music.
        filter.Text = "US";
        Assert.Equal(["music"], app.Rows("_folderItems"));
        filter.Text = "zzz";
        Assert.Empty(app.Rows("_folderItems"));
        // With no match, the empty hint names the filter text.
        Assert.Equal(Loc.F("hint_filter", "zzz"), app.Get<Label>("_emptyHint").Text);

        // Escape on the form clears the filter, and all four rows return.
        app.Key(Keys.Escape);
        Assert.Equal("", filter.Text);
        Assert.Equal(4, app.Rows("_folderItems").Count);
    });

    [Fact]
    public void FileTypes_CategoryListsItsExtensionsAndFilesAndAnExtensionListsItsFiles() => Ui.Run(() =>
    {
        using App app = new();
        string root = Folders.Sample();
        app.Scan(root);
        // The category buttons sit on the second tab.
        app.Get<TabControl>("_tabs").SelectedIndex = 1;
        RadioButton videos = app.Category("video");
        Assert.Equal("Videos", videos.Text);

        // Checking a category lists its extensions by size (.mp4 at 9000 before .mkv at 5000) and
        // its files. y.MKV is found under .mkv because extensions are filed lower case.
        videos.Checked = true;

        Assert.Equal([".mp4", ".mkv"], app.Get<List<ExtStat>>("_extItems").Select(x => x.Extension));
        Assert.Equal(["x.mp4", "y.MKV"], app.Rows("_fileItems"));
        Assert.All(app.Get<List<ScanNode>>("_fileItems"), f => Assert.Equal(Path.Combine(root, "video"), f.Parent!.FullPath));
        // A category with files opens the lower panel of the right split.
        Assert.False(app.Get<SplitContainer>("_splitRight").Panel2Collapsed);

        // The first click on the name column gives x.mp4 before y.MKV; the second reverses them.
        app.Call("LvFiles_ColumnClick", null, new ColumnClickEventArgs(0));
        Assert.Equal(["x.mp4", "y.MKV"], app.Rows("_fileItems"));
        app.Call("LvFiles_ColumnClick", null, new ColumnClickEventArgs(0));
        Assert.Equal(["y.MKV", "x.mp4"], app.Rows("_fileItems"));

        // Selecting index 1 (.mkv) and firing the change handler narrows the files to that
        // extension, and the header then reads ".mkv — 1 files".
        app.Select(app.Get<ListView>("_lvExt"), 1);
        app.Call("LvExt_SelectedIndexChanged", null, EventArgs.Empty);
        Assert.Equal(["y.MKV"], app.Rows("_fileItems"));
        Assert.StartsWith(".mkv — 1 files", app.Get<Label>("_lblFilesHeader").Text);
    });

    [Fact]
    public void Delete_TakesNestedSelectionOnceAndRecalculatesEverything() => Ui.Run(() =>
    {
        using App app = new();
        string root = Folders.Sample();
        app.Scan(root);
        ScanNode music = app.Current.Children!.Single(c => c.Name == "music");
        // nested is a.mp3 inside music/rock, so the selection holds a file together with one of
        // its ancestors.
        ScanNode nested = music.Children!.Single(c => c.Name == "rock").Children![0];

        // The confirmation is answered Yes. nested lies under music, so one item is deleted and
        // the status reports 1.
        App.Answer(() => app.Call("DeleteSelected", new List<ScanNode> { nested, music }), dialog => dialog.DialogResult = DialogResult.Yes);

        Assert.False(Directory.Exists(music.FullPath));
        Assert.Equal(Loc.F("status_deleted_recycle", 1), app.Status);
        // Removing music takes away 5000 bytes, 2 files and 2 folders (music and rock): 19502 -
        // 5000 = 14502, 6 - 2 = 4 files and 4 - 2 = 2 folders. The summary's 3 folders add the
        // scanned folder, and 14502 / 1024 = 14.16 shows as 14.2 KB.
        Assert.Equal(14502, app.Current.Size);
        Assert.Equal(4, app.Current.FileCount);
        Assert.Equal(2, app.Current.FolderCount);
        Assert.Equal(["video", "docs", "noext"], app.Rows("_folderItems"));
        // The extension totals are rebuilt too, so .mp3 and .flac are gone.
        Assert.DoesNotContain(app.Get<List<ExtStat>>("_extAll"), x => x.Extension is ".mp3" or ".flac");
        Assert.DoesNotContain(app.Get<TreeView>("_tree").Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()), n => n.Text == "music");
        Assert.StartsWith("Analyzed: 4 files, 3 folders, 14.2 KB", app.Get<LinkLabel>("_lblScanSummary").Text);
    });

    [Fact]
    public void ActOnSelection_ExplorerAndCommandPromptReachTheirStandInsAndThePathIsCopied() => Ui.Run(() =>
    {
        // The stubs folder, five levels up from the test binaries, is put first on PATH so the
        // programs the form starts are found there; each one writes a line to the file named by
        // STUB_LOG.
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs"));
        string log = Path.Combine(Folders.Make(), "stub.log");
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("STUB_LOG", log);
        using App app = new();
        string root = Folders.Sample();
        app.Scan(root);
        // In video, the first row by size is x.mp4 (9000).
        app.Call("Navigate", app.Current.Children!.Single(c => c.Name == "video"));
        app.Select(app.Get<ListView>("_lvFolders"), 0);

        // OpenExplorer takes one argument. An array holding one null passes it; a bare null would
        // be bound as no arguments at all.
        app.Call("OpenExplorer", [null]);
        app.Call("OpenCmd");
        // Ctrl+C copies the selected row's full path and reports it in the status.
        app.Call("LvFolders_KeyDown", null, new KeyEventArgs(Keys.Control | Keys.C));

        Assert.Equal($"{root}/video/x.mp4", Clipboard.GetText());
        Assert.Equal(Loc.F("status_copied_one", $"{root}/video/x.mp4"), app.Status);

        string[] expected = [$"Explorer: select {root}/video/x.mp4", $"Command prompt: {root}/video"];
        // The started programs run on their own, so the test polls up to 200 times at 25 ms (about
        // 5 s) for both lines. The lines are sorted before comparing, since either program may
        // write first.
        for (int i = 0; i < 200 && !(File.Exists(log) && File.ReadAllLines(log).Length == 2); i++) Thread.Sleep(25);
        Assert.Equal(expected.OrderBy(s => s), File.ReadAllLines(log).OrderBy(s => s));
    });

    [Fact]
    public void SkippedFolders_SummaryLinkOpensTheList() => Ui.Run(() =>
    {
        using App app = new();
        string root = Folders.Sample();
        // chmod 000 makes docs unreadable, so the scan skips it and counts one skipped folder.
        Folders.Lock(Path.Combine(root, "docs"));
        app.Scan(root);

        LinkLabel summary = app.Get<LinkLabel>("_lblScanSummary");
        string skip = Loc.F("summary_skipped", 1);
        Assert.EndsWith(skip, summary.Text);
        // The link covers exactly the skipped-folder text at the end of the summary: it starts at
        // the text's length minus that part's length.
        Assert.Equal(new LinkArea(summary.Text.Length - skip.Length, skip.Length), summary.LinkArea);

        string list = App.Answer(() => app.Call("ShowSkippedDialog"), App.Close);
        // The skipped list has the path on a line of its own; carriage returns are stripped so the
        // check holds with either line ending.
        Assert.Contains(Path.Combine(root, "docs") + "\n", list.Replace("\r", ""));
    });

    [Fact]
    public void Settings_LanguageSwitchesAtOnceAndSettingsOutliveTheWindow() => Ui.Run(() =>
    {
        string root = Folders.Sample();
        // The first window gets a fresh settings folder, and the second reuses it through
        // freshSettings: false.
        using (App first = new())
        {
            first.Scan(root);
            first.Category("video").Checked = true;
            App.Answer(() => first.Call("ShowSettingsDialog"), dialog =>
            {
                // Index 3 of the language list gives Russian, as the asserts below show, and the
                // only check box is automatic updates; AcceptButton applies both.
                dialog.Controls.OfType<ComboBox>().Single().SelectedIndex = 3;
                dialog.Controls.OfType<CheckBox>().Single().Checked = false;
                dialog.AcceptButton.PerformClick();
            });

            // Labels on the open window change without a restart, including the file header of the
            // checked video category.
            Assert.Equal("Анализ", first.Get<ToolStripDropDownButton>("_btnAnalyze").Text);
            Assert.Equal("Видео", first.Get<FlowLayoutPanel>("_catPanel").Controls[1].Text);
            Assert.Equal("Файлы и папки", first.Get<TabPage>("_tabFolders").Text);
            Assert.StartsWith("Видео — 2 файлов", first.Get<Label>("_lblFilesHeader").Text);
            // The settings are read back only after this window closes.
            first.Form.Close();
        }

        using App second = new(freshSettings: false);
        // Creating the second form applies the saved language.
        Assert.Equal("ru", Loc.Current);
        SettingsData saved = SettingsStore.Load();
        Assert.False(saved.AutoUpdate);
        Assert.Equal([root], saved.Recent);
        // The saved width and height match the new form's size.
        Assert.Equal(second.Form.Size, new Size(saved.W, saved.H));
    });

    [Fact]
    public void Help_ShowsUserGuideAndAboutWithVersionAndSite() => Ui.Run(() =>
    {
        using App app = new();

        // Each dialog is closed at once, and its text is collected.
        string guide = App.Answer(() => app.Call("ShowInstructionsDialog"), App.Close);
        string about = App.Answer(() => app.Call("ShowAboutDialog"), App.Close);

        Assert.Contains(Loc.T("instructions_body"), guide);
        Assert.Contains("Version " + UpdateService.CurrentVersion, about);
        Assert.Contains("https://selbenix.example/", about);
    });
}

/*
 * Declares the main window's controls and view state, the file actions that the toolbar, keys and
 * context menu reach, and the constructor that builds and lays out the UI. Actions take their
 * targets from GetSelectedNodes, which follows the focused tree node or the visible tab's
 * selection. The context menu takes its targets once, when it opens. Deleting removes each node
 * from the in-memory scan, subtracting its sizes and counts from every ancestor and from the
 * extension statistics, so views refresh without a rescan. Window bounds, splitter positions and
 * language are loaded at construction and saved on close.
 */
using System.Diagnostics;

namespace DiskSpaceAnalyzer;

public sealed partial class MainForm : Form
{
    // ----- управление -----
    private readonly ToolStrip _toolbar = new();
    private readonly ToolStripDropDownButton _btnAnalyze = new();
    private readonly ContextMenuStrip _analyzeMenu = new();
    private readonly ToolStripButton _btnStop = new() { Enabled = false };
    private readonly ToolStripButton _btnBack = new() { Enabled = false };
    private readonly ToolStripButton _btnExplorer = new() { Enabled = false };
    private readonly ToolStripButton _btnCmd = new() { Enabled = false };
    private readonly ToolStripButton _btnProperties = new() { Enabled = false };
    private readonly ToolStripDropDownButton _btnDelete = new() { Enabled = false };
    private readonly ToolStripButton _btnSettings = new();
    private readonly ToolStripDropDownButton _btnHelp = new();
    private readonly ToolStripMenuItem _miInstructions = new(), _miAbout = new(), _miCheckUpdate = new();
    private readonly ToolStripTextBox _filterBox = new() { Width = 200 };

    private readonly StatusStrip _status = new();
    private readonly ToolStripStatusLabel _lblStatus = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Marquee style shows activity without a percentage, and the bar is only visible between
    /// BeginScanUi and EndScanUi.
    /// </summary>
    private readonly ToolStripProgressBar _progress = new() { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Width = 140, Visible = false };

    private readonly FlowLayoutPanel _crumbs = new()
    {
        Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true,
        Padding = new Padding(8, 5, 8, 3), BackColor = SystemColors.Window
    };
    private readonly SplitContainer _splitMain = new() { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 260, FixedPanel = FixedPanel.Panel1 };
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, HideSelection = false, ShowLines = true, FullRowSelect = true, ItemHeight = 22 };
    /// <summary>
    /// The lower pane holds the file panel and starts collapsed. The extension tab opens and closes
    /// it.
    /// </summary>
    private readonly SplitContainer _splitRight = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 380, Panel2Collapsed = true };

    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly TabPage _tabFolders = new(), _tabExt = new();
    private readonly SplitContainer _splitFolders = new() { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 520 };
    /// <summary>
    /// In VirtualMode the rows come from RetrieveVirtualItem, indexed into _folderItems. OwnerDraw
    /// is what lets the percent column be painted as a bar.
    /// </summary>
    private readonly ListView _lvFolders = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, VirtualMode = true, HideSelection = false, ShowItemToolTips = true, OwnerDraw = true };
    private readonly PieChart _pie = new() { Dock = DockStyle.Fill };
    private readonly FlowLayoutPanel _catPanel = new() { Dock = DockStyle.Top, Height = 32, Padding = new Padding(6, 5, 0, 0) };
    private readonly ListView _lvExt = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, VirtualMode = true, HideSelection = false, ShowItemToolTips = true, OwnerDraw = true };

    private readonly Label _lblFilesHeader = new() { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };
    private readonly ListView _lvFiles = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, VirtualMode = true, HideSelection = false, ShowItemToolTips = true, OwnerDraw = true };
    /// <summary>
    /// Added inside _lvFolders by InitializeLists and shown when the folder projection is empty.
    /// Clicking it opens the analyze drop-down.
    /// </summary>
    private readonly Label _emptyHint = new()
    {
        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BackColor = SystemColors.Window,
        ForeColor = Color.FromArgb(110, 110, 110), Cursor = Cursors.Hand
    };

    private readonly Panel _summaryPanel = new() { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(8, 4, 8, 2) };
    private readonly Label _lblDriveSummary = new() { Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
    private readonly LinkLabel _lblScanSummary = new() { Dock = DockStyle.Top, Height = 22, TextAlign = ContentAlignment.MiddleLeft, LinkBehavior = LinkBehavior.HoverUnderline };
    private readonly ToolTip _crumbTip = new() { ShowAlways = true };

    private readonly ContextMenuStrip _ctxMenu = new();
    private readonly ToolStripMenuItem _ctxOpen = new() { ShortcutKeyDisplayString = "Enter" }, _ctxExplorer = new(),
        _ctxCopy = new() { ShortcutKeyDisplayString = "Ctrl+C" }, _ctxProps = new(),
        _ctxDelete = new() { ShortcutKeyDisplayString = "Del" }, _ctxDeletePerm = new() { ShortcutKeyDisplayString = "Shift+Del" };
    /// <summary>
    /// Targets captured when the context menu opens, so its items act on what was selected at that
    /// moment.
    /// </summary>
    private List<ScanNode> _ctxTargets = new();

    private readonly ImageList _treeIcons = new() { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };
    private readonly ImageList _listIcons = new() { ColorDepth = ColorDepth.Depth32Bit, ImageSize = new Size(16, 16) };

    // ----- данные -----
    private readonly Dictionary<string, ScanResult> _scans = new(StringComparer.OrdinalIgnoreCase);
    private readonly SettingsData _settings;

    /// <summary>
    /// _folderMaster holds the sorted children of _current, and _folderItems is the filtered
    /// projection the virtual list indexes. The file and extension pairs below follow the same
    /// pattern.
    /// </summary>
    private readonly List<ScanNode> _folderMaster = new();
    private readonly List<ScanNode> _folderItems = new();
    private readonly List<ScanNode> _fileMaster = new();
    private readonly List<ScanNode> _fileItems = new();
    private readonly List<ExtStat> _extAll = new();
    private readonly List<ExtStat> _extItems = new();

    /// <summary>
    /// _current is null while nothing or an unscanned drive is selected. _currentPath can still
    /// hold a drive root then.
    /// </summary>
    private ScanNode? _current;
    private string _currentPath = "";
    private ScanResult? _activeScan;
    private CancellationTokenSource? _cts;
    private bool _scanning;
    /// <summary>
    /// Set while code changes a selection itself. It mutes the tree's AfterSelect and the extension
    /// list's selection handler.
    /// </summary>
    private bool _suppressEvents;

    private string _category = "all";
    /// <summary>
    /// Column 1 is size in both lists, so both start sorted by size, largest first.
    /// </summary>
    private int _folderSortCol = 1, _fileSortCol = 1;
    private bool _folderSortDesc = true, _fileSortDesc = true;
    private string _filesHeaderBase = "";

    // ===================== Контекст и действия с файлами =====================

    /// <summary>Выделенные элементы текущего контекста.</summary>
    private List<ScanNode> GetSelectedNodes()
    {
        // A focused tree node with a scan node wins. Otherwise the folders tab uses its list
        // selection, and the extensions tab uses the file panel only while it is open. Indices
        // outside the projections are skipped.
        List<ScanNode> nodes = new();
        if (_tree.Focused && _tree.SelectedNode?.Tag is ScanNode tn)
        {
            nodes.Add(tn);
            return nodes;
        }
        if (_tabs.SelectedTab == _tabFolders)
        {
            foreach (int i in _lvFolders.SelectedIndices)
                if (i >= 0 && i < _folderItems.Count) nodes.Add(_folderItems[i]);
        }
        else if (!_splitRight.Panel2Collapsed)
        {
            foreach (int i in _lvFiles.SelectedIndices)
                if (i >= 0 && i < _fileItems.Count) nodes.Add(_fileItems[i]);
        }
        return nodes;
    }

    /// <summary>
    /// For a file, opens Explorer with that file selected. Otherwise it opens the first selected
    /// folder, or else the current folder or path, and only if that directory exists.
    /// </summary>
    private void OpenExplorer(List<ScanNode>? targets = null)
    {
        List<ScanNode> nodes = targets ?? GetSelectedNodes();
        try
        {
            if (nodes.Count > 0 && !nodes[0].IsDirectory)
            {
                // Quoting keeps paths with spaces as one argument.
                Process.Start("explorer.exe", $"/select,\"{nodes[0].FullPath}\"");
                return;
            }
            string path = nodes.Count > 0 ? nodes[0].FullPath : (_current?.IsDirectory == true ? _current.FullPath : _currentPath);
            if (Directory.Exists(path))
                Process.Start("explorer.exe", $"\"{path}\"");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Loc.T("err_explorer"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Opens a command prompt in the current folder or current path. A path that is not an existing
    /// directory falls back to its parent, and then to C:\.
    /// </summary>
    private void OpenCmd()
    {
        string path = _current?.IsDirectory == true ? _current.FullPath : _currentPath;
        if (!Directory.Exists(path)) path = Path.GetDirectoryName(path) ?? @"C:\";
        try
        {
            ProcessStartInfo psi = new("cmd.exe") { WorkingDirectory = path, UseShellExecute = true };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Loc.T("err_cmd"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Invokes the shell "properties" verb on the first selected item, or on the current folder
    /// when nothing is selected. A Win32Exception, raised when no such verb is available for the
    /// path, becomes a message naming the path.
    /// </summary>
    private void ShowProperties(List<ScanNode>? targets = null)
    {
        List<ScanNode> nodes = targets ?? GetSelectedNodes();
        string? path = nodes.Count > 0 ? nodes[0].FullPath : _current?.FullPath;
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            ProcessStartInfo psi = new(path) { UseShellExecute = true, Verb = "properties" };
            Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // диалога свойств нет (например, для диска или сетевого пути)
            MessageBox.Show(this, Loc.F("err_props_msg", path), Loc.T("err_props"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Открывает информацию/содержимое файла штатной программой Windows (без перехода в папку).</summary>
    private void OpenWithShell(string path)
    {
        // Each failure gets its own message box, so several failing files in one Enter show one
        // box each.
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Loc.T("err_open_file"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void OpenWithShell(List<ScanNode> nodes)
    {
        foreach (ScanNode n in nodes)
            OpenWithShell(n.FullPath);
    }

    /// <summary>
    /// Puts one full path per line on the clipboard and confirms in the status line. The clipboard
    /// can be held by another process, and that error is reported in a message box.
    /// </summary>
    private void CopyPaths(List<ScanNode> nodes)
    {
        if (nodes.Count == 0) return;
        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, nodes.Select(n => n.FullPath)));
            _lblStatus.Text = nodes.Count == 1
                ? Loc.F("status_copied_one", nodes[0].FullPath)
                : Loc.F("status_copied_many", nodes.Count);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Loc.T("err_clipboard"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Lists the sampled skipped directories. When the scan skipped more than it sampled, a last
    /// line gives the difference and the sample size. With 250 skipped and 100 samples, it reports
    /// 150 more.
    /// </summary>
    private void ShowSkippedDialog()
    {
        if (_activeScan == null || _activeScan.SkippedSamples.Count == 0) return;

        using Form dlg = new()
        {
            Text = Loc.T("dlg_skipped_title"),
            Size = new Size(680, 440),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            ShowInTaskbar = false,
            Font = this.Font
        };

        TextBox box = new()
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Both, WordWrap = false,
            Font = new Font("Consolas", 9f),
            Text = string.Join(Environment.NewLine, _activeScan.SkippedSamples)
                 + (_activeScan.SkippedDirectories > _activeScan.SkippedSamples.Count
                        ? Environment.NewLine + Loc.F("dlg_skipped_more",
                              _activeScan.SkippedDirectories - _activeScan.SkippedSamples.Count,
                              _activeScan.SkippedSamples.Count)
                        : "")
        };
        FlowLayoutPanel panel = new() { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        Button ok = new() { Text = Loc.T("dlg_close"), DialogResult = DialogResult.OK, Width = 100 };
        Button copyBtn = new() { Text = Loc.T("dlg_copy_list"), Width = 140 };
        copyBtn.Click += (_, _) =>
        {
            try { Clipboard.SetText(box.Text); } catch { }
        };
        panel.Controls.Add(ok);
        panel.Controls.Add(copyBtn);
        dlg.Controls.Add(box);
        dlg.Controls.Add(panel);
        dlg.AcceptButton = ok;
        dlg.Shown += (_, _) => { box.SelectionStart = 0; box.SelectionLength = 0; };
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Creates a new menu with freshly translated text on each call. ApplyLanguage swaps it in and
    /// disposes the old one.
    /// </summary>
    private ContextMenuStrip BuildDeleteMenu()
    {
        ContextMenuStrip menu = new();
        ToolStripMenuItem bin = new(Loc.T("m_delete_menu_recycle")) { ShortcutKeyDisplayString = "Del" };
        bin.Click += (_, _) => DeleteSelected();
        ToolStripMenuItem perm = new(Loc.T("m_delete_menu_perm")) { ShortcutKeyDisplayString = "Shift+Del" };
        perm.Click += (_, _) => DeleteSelectedPermanent();
        menu.Items.Add(bin);
        menu.Items.Add(perm);
        return menu;
    }

    /// <summary>Удаление в корзину (с подтверждением). Оставляет только корневые элементы.</summary>
    private void DeleteSelected(List<ScanNode>? targets = null)
    {
        // Scan roots are dropped first, since they have no Parent. Nested picks are then reduced
        // to their topmost selected ancestors, so a folder and a file inside it are deleted once.
        // The confirmation lists at most 5 paths, plus a "+N" count for the rest.
        List<ScanNode> nodes = TopMostNodes((targets ?? GetSelectedNodes()).Where(n => n.Parent != null)).ToList();
        if (nodes.Count == 0) return;

        string sample = string.Join("\n", nodes.Take(5).Select(n => n.FullPath));
        if (nodes.Count > 5) sample += $"\n… +{nodes.Count - 5}";
        // The total sums only the topmost nodes, so the contents of a selected folder are not
        // counted twice.
        long total = nodes.Sum(n => n.Size);
        DialogResult answer = MessageBox.Show(this,
            Loc.F("dlg_delete_msg", nodes.Count, Format.Size(total), sample),
            Loc.T("dlg_delete_title"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;

        List<string> errors = new();
        foreach (ScanNode node in nodes)
        {
            try
            {
                string path = node.FullPath;
                // The VisualBasic FileSystem calls can send items to the Recycle Bin.
                // OnlyErrorDialogs shows the shell's dialogs only when an error occurs.
                if (node.IsDirectory)
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                else
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                        Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                // The model changes only after this node's delete succeeded, so a failed item
                // stays listed with its sizes intact.
                RemoveFromModel(node);
            }
            catch (Exception ex)
            {
                errors.Add(node.Name + ": " + ex.Message);
            }
        }
        // Views refresh once after the loop, even when every delete failed.
        RefreshAfterDelete();
        // The status line includes at most three of the error messages.
        _lblStatus.Text = errors.Count == 0
            ? Loc.F("status_deleted_recycle", nodes.Count)
            : Loc.F("status_delete_errors", errors.Count, string.Join("; ", errors.Take(3)));
    }

    /// <summary>Безвозвратное удаление (с подтверждением). Оставляет только корневые элементы.</summary>
    private void DeleteSelectedPermanent(List<ScanNode>? targets = null)
    {
        // Applies the same target rules as the Recycle Bin version. The confirmation uses a
        // warning icon and makes No the default button.
        List<ScanNode> nodes = TopMostNodes((targets ?? GetSelectedNodes()).Where(n => n.Parent != null)).ToList();
        if (nodes.Count == 0) return;

        string sample = string.Join("\n", nodes.Take(5).Select(n => n.FullPath));
        if (nodes.Count > 5) sample += $"\n… +{nodes.Count - 5}";
        long total = nodes.Sum(n => n.Size);
        DialogResult answer = MessageBox.Show(this,
            Loc.F("dlg_perm_msg", nodes.Count, Format.Size(total), sample),
            Loc.T("dlg_perm_title"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) return;

        List<string> errors = new();
        foreach (ScanNode node in nodes)
        {
            try
            {
                string path = node.FullPath;
                if (node.IsDirectory)
                {
                    // Read-only attributes inside the folder are cleared first, because a
                    // recursive Directory.Delete stops on read-only files.
                    ClearReadOnlyRecursive(path);
                    Directory.Delete(path, true);
                }
                else
                {
                    // A failure to reset the attributes is ignored. File.Delete then raises the
                    // error that gets reported.
                    try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
                    File.Delete(path);
                }
                RemoveFromModel(node);
            }
            catch (Exception ex)
            {
                errors.Add(node.Name + ": " + ex.Message);
            }
        }
        RefreshAfterDelete();
        _lblStatus.Text = errors.Count == 0
            ? Loc.F("status_deleted_perm", nodes.Count)
            : Loc.F("status_perm_errors", errors.Count, string.Join("; ", errors.Take(3)));
    }

    /// <summary>Только корневые элементы: те, под которыми нет другого выбранного (избегаем двойного удаления).</summary>
    private static List<ScanNode> TopMostNodes(IEnumerable<ScanNode> nodes)
    {
        // Keeps each node that has no other selected node on its ancestor chain. Selecting D:\A,
        // D:\A\b.txt and D:\C keeps D:\A and D:\C. Each node is checked against every other, so
        // the cost grows with the square of the selection size.
        List<ScanNode> list = nodes.ToList();
        return list.Where(n => !list.Any(m => !ReferenceEquals(m, n) && IsDescendantOrSelf(n, m))).ToList();
    }

    /// <summary>
    /// Resets attributes on every file and subfolder below path. Failures on single entries, or of
    /// the enumeration itself, are ignored, and the later delete reports what is still blocked.
    /// </summary>
    private static void ClearReadOnlyRecursive(string path)
    {
        try
        {
            foreach (string f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
            foreach (string d in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories))
                try { File.SetAttributes(d, FileAttributes.Normal); } catch { }
        }
        catch { }
    }

    /// <summary>Убирает удалённый узел из статистики, папок и расширений, уменьшает размеры предков.</summary>
    private void RemoveFromModel(ScanNode node)
    {
        ScanResult? scan = FindSession(node);
        ScanNode? parent = node.Parent;
        if (parent == null) return;

        // Gathers every file under the node, or the node itself if it is a file, for the
        // per-extension adjustments.
        HashSet<ScanNode> files = new();
        CollectFiles(node, files);

        if (scan != null)
        {
            // A lookup over the scan's own ExtStat objects. Changing them here changes
            // scan.Extensions directly, and UpdateExtTab later hides entries whose count has
            // reached 0.
            Dictionary<string, ExtStat> extMap = scan.Extensions.ToDictionary(x => x.Extension, StringComparer.OrdinalIgnoreCase);
            HashSet<string> touchedExts = new(StringComparer.OrdinalIgnoreCase);
            foreach (ScanNode f in files)
            {
                string ext = Path.GetExtension(f.Name);
                // Lower-cases the extension, and uses the fixed literal for names without one.
                // "Photo.JPG" becomes ".jpg".
                ext = string.IsNullOrEmpty(ext) ? "(без расширения)" : ext.ToLowerInvariant();
                touchedExts.Add(ext);
                if (extMap.TryGetValue(ext, out ExtStat? st))
                {
                    st.Count--;
                    st.Size -= f.Size;
                }
            }
            // Only the lists of extensions that actually occurred are scanned to remove the
            // deleted files.
            foreach (string ext in touchedExts)
                if (scan.FilesByExt.TryGetValue(ext, out List<ScanNode>? list))
                    list.RemoveAll(files.Contains);
        }

        long size = node.Size;
        int filesInside = node.FileCount;
        // A deleted folder counts itself as one folder. Deleting a folder holding 3 files and 2
        // subfolders subtracts 3 files and 3 folders from each ancestor, along with its size.
        int foldersInside = node.FolderCount + (node.IsDirectory ? 1 : 0);
        for (ScanNode? a = parent; a != null; a = a.Parent)
        {
            a.Size -= size;
            a.FileCount -= filesInside;
            a.FolderCount -= foldersInside;
        }

        // Children may be null, in which case there is nothing to remove the node from.
        parent.Children?.Remove(node);

        // If the view was inside the deleted subtree, it moves up to the deleted node's parent.
        if (_current != null && IsDescendantOrSelf(_current, node))
            _current = parent;

        // The whole tree is searched because the node may sit at any depth. A folder whose parent
        // was never expanded has no tree node, and nothing is removed.
        TreeNode? tn = FindTreeNode(node);
        tn?.Remove();
    }

    private static void CollectFiles(ScanNode node, HashSet<ScanNode> files)
    {
        if (!node.IsDirectory) { files.Add(node); return; }
        if (node.Children == null) return;
        foreach (ScanNode c in node.Children) CollectFiles(c, files);
    }

    /// <summary>
    /// True when ancestor is node itself or any node on node's Parent chain.
    /// </summary>
    private static bool IsDescendantOrSelf(ScanNode node, ScanNode ancestor)
    {
        for (ScanNode? n = node; n != null; n = n.Parent)
            if (ReferenceEquals(n, ancestor)) return true;
        return false;
    }

    private TreeNode? FindTreeNode(ScanNode target)
    {
        foreach (TreeNode tn in _tree.Nodes)
        {
            TreeNode? found = FindTreeNodeRecursive(tn, target);
            if (found != null) return found;
        }
        return null;
    }

    private static TreeNode? FindTreeNodeRecursive(TreeNode tn, ScanNode target)
    {
        if (tn.Tag is ScanNode sn && ReferenceEquals(sn, target)) return tn;
        foreach (TreeNode child in tn.Nodes)
        {
            TreeNode? found = FindTreeNodeRecursive(child, target);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Reloads the children of the current folder, which RemoveFromModel may have shrunk or moved
    /// up to a parent. It then refreshes the sort, pie and crumbs, and rebuilds the extension tab,
    /// which also resets the file panel, before updating the summary and buttons.
    /// </summary>
    private void RefreshAfterDelete()
    {
        if (_current != null)
        {
            _currentPath = _current.FullPath;
            _folderMaster.Clear();
            if (_current.Children != null) _folderMaster.AddRange(_current.Children);
            ApplyFolderSort();
            UpdatePie();
            BuildCrumbs();
        }
        UpdateExtTab();
        UpdateSummary();
        UpdateActionButtons();
    }

    // ===================== Конструктор и инициализация =====================

    public MainForm()
    {
        // Settings load first, because the language, window bounds and splitter positions below
        // all read them.
        _settings = SettingsStore.Load();

        Text = "Disk Space Analyzer";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1100, 720);
        MinimumSize = new Size(960, 560);
        Font = new Font("Segoe UI", 9f);
        // Lets MainForm_KeyDown see keys before the focused control does.
        KeyPreview = true;

        Loc.Set(_settings.Language == "system" ? Loc.ResolveSystem() : _settings.Language);
        TryCleanupOldExecutable();

        InitializeIcons();
        InitializeToolbar();
        InitializeContextMenu();
        InitializeTree();
        InitializeLists();
        InitializeLayout();
        // Splitter constraints and the saved layout need the containers already placed by
        // InitializeLayout.
        ApplySplitterConstraints();
        ApplySavedLayout();
        WireEvents();
        ApplyLanguage();
        RebuildDriveTree();

        // Even before any scan, the summary starts on the first ready fixed drive, showing its
        // space figures. With no such drive, _currentPath stays empty.
        DriveInfo? firstReady = DriveInfo.GetDrives()
            .FirstOrDefault(d => d.DriveType == DriveType.Fixed && d.IsReady);
        if (firstReady != null)
        {
            _currentPath = firstReady.RootDirectory.FullName;
            UpdateSummary();
        }
        _lblStatus.Text = Loc.T("status_pick");
        // With all models empty, this shows the start hint over the folder list.
        RebuildViews();
    }

    /// <summary>Удаляет оставшийся от обновления файл <c>&lt;exe&gt;.old</c> предыдущей версии.</summary>
    private static void TryCleanupOldExecutable()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (exe != null && File.Exists(exe + ".old")) File.Delete(exe + ".old");
        }
        catch { }
    }

    /// <summary>
    /// Uses the executable's own icon for the window and shell icons for drive, folder and file.
    /// The generic application icon stands in for any that cannot be loaded, so the keys "drive",
    /// "folder" and "file" exist for every ImageKey lookup.
    /// </summary>
    private void InitializeIcons()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (exe != null)
            {
                Icon? app = System.Drawing.Icon.ExtractAssociatedIcon(exe);
                if (app != null) Icon = app;
            }
        }
        catch { }
        // Runs when no icon was set, including when the extraction above threw.
        if (Icon == null) Icon = System.Drawing.SystemIcons.Application;

        try
        {
            string sys = Environment.SystemDirectory;
            Icon? driveIcon = NativeMethods.GetShellIcon(sys, true, false);
            Icon? folderIcon = NativeMethods.GetShellIcon(sys, true, true);
            Icon? fileIcon = NativeMethods.GetShellIcon(Path.Combine(sys, "shell32.dll"), false, true);
            if (driveIcon != null) _treeIcons.Images.Add("drive", driveIcon);
            if (folderIcon != null) { _treeIcons.Images.Add("folder", folderIcon); _listIcons.Images.Add("folder", folderIcon); }
            if (fileIcon != null) _listIcons.Images.Add("file", fileIcon);
        }
        catch { }
        if (!_treeIcons.Images.ContainsKey("drive")) _treeIcons.Images.Add("drive", System.Drawing.SystemIcons.Application);
        if (!_treeIcons.Images.ContainsKey("folder")) _treeIcons.Images.Add("folder", System.Drawing.SystemIcons.Application);
        if (!_listIcons.Images.ContainsKey("folder")) _listIcons.Images.Add("folder", System.Drawing.SystemIcons.Application);
        if (!_listIcons.Images.ContainsKey("file")) _listIcons.Images.Add("file", System.Drawing.SystemIcons.Application);
    }

    private void InitializeToolbar()
    {
        _toolbar.GripStyle = ToolStripGripStyle.Hidden;
        _toolbar.Padding = new Padding(6, 2, 6, 2);
        _toolbar.Renderer = new ToolStripProfessionalRenderer(new ProfessionalColorTable());

        _btnAnalyze.Image = UiIcons.Analyze();
        _btnAnalyze.DropDown = _analyzeMenu;
        // Filled once here so the drop-down has items before its first opening. It is rebuilt on
        // every opening after that.
        RefreshAnalyzeMenu();

        _btnStop.Image = UiIcons.Stop();
        _btnBack.Image = UiIcons.Back();
        _btnExplorer.Image = UiIcons.Folder();
        _btnCmd.Image = UiIcons.Cmd();
        _btnProperties.Image = UiIcons.Properties();
        _btnDelete.Image = UiIcons.Delete();
        _btnDelete.DropDown = BuildDeleteMenu();
        _btnSettings.Image = UiIcons.Settings();
        _btnHelp.Image = UiIcons.Help();

        _btnHelp.DropDownItems.AddRange(new ToolStripItem[] { _miInstructions, _miAbout, new ToolStripSeparator(), _miCheckUpdate });

        // Esc в строке фильтра очищает её, не закрывая окно
        _filterBox.TextBox.PreviewKeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape && _filterBox.Text.Length > 0)
            {
                _filterBox.Text = "";
                // IsInputKey is set only when there was text to clear, so Esc in an empty filter
                // reaches the form as usual.
                e.IsInputKey = true;
            }
        };

        _toolbar.Items.AddRange(new ToolStripItem[]
        {
            _btnAnalyze, _btnStop, new ToolStripSeparator(),
            _btnBack, new ToolStripSeparator(),
            _btnExplorer, _btnCmd, _btnProperties, _btnDelete, new ToolStripSeparator(),
            _btnSettings, _btnHelp, new ToolStripSeparator(),
            _filterBox
        });
        _status.Items.AddRange(new ToolStripItem[] { _lblStatus, _progress });
    }

    private void InitializeContextMenu()
    {
        _ctxMenu.Items.AddRange(new ToolStripItem[]
        {
            _ctxOpen, _ctxExplorer, _ctxCopy, _ctxProps,
            new ToolStripSeparator(), _ctxDelete, _ctxDeletePerm
        });
        _ctxMenu.Opening += CtxMenu_Opening;
        _ctxOpen.Click += (_, _) => OpenWithShell(_ctxTargets);
        _ctxExplorer.Click += (_, _) => OpenExplorer(_ctxTargets);
        _ctxCopy.Click += (_, _) => CopyPaths(_ctxTargets);
        _ctxProps.Click += (_, _) => ShowProperties(_ctxTargets);
        _ctxDelete.Click += (_, _) => DeleteSelected(_ctxTargets);
        _ctxDeletePerm.Click += (_, _) => DeleteSelectedPermanent(_ctxTargets);
    }

    /// <summary>
    /// Takes a snapshot of the selection into _ctxTargets and cancels the menu when nothing is
    /// selected. The delete items are disabled if any target is a scan root.
    /// </summary>
    private void CtxMenu_Opening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _ctxTargets = GetSelectedNodes();
        if (_ctxTargets.Count == 0) { e.Cancel = true; return; }
        bool deletable = _ctxTargets.All(n => n.Parent != null);
        _ctxDelete.Enabled = deletable;
        _ctxDeletePerm.Enabled = deletable;
        _ctxOpen.Enabled = _ctxExplorer.Enabled = _ctxCopy.Enabled = _ctxProps.Enabled = true;
    }

    private void InitializeTree()
    {
        _tree.ImageList = _treeIcons;
        _tree.ContextMenuStrip = _ctxMenu;
    }

    private void InitializeLists()
    {
        _lvFolders.SmallImageList = _listIcons;
        // Column order is name, size, percent, files, folders. Column 2 is the painted bar, and
        // this order matches RefreshColumnHeaders and the sort switch.
        _lvFolders.Columns.Add("", 280);
        _lvFolders.Columns.Add("", 90, HorizontalAlignment.Right);
        _lvFolders.Columns.Add("", 80, HorizontalAlignment.Right);
        _lvFolders.Columns.Add("", 70, HorizontalAlignment.Right);
        _lvFolders.Columns.Add("", 60, HorizontalAlignment.Right);
        _lvFolders.ContextMenuStrip = _ctxMenu;

        // As a child of the list, the fill-docked hint covers the list area when it is visible.
        _lvFolders.Controls.Add(_emptyHint);
        _emptyHint.Click += (_, _) => _btnAnalyze.ShowDropDown();

        _lvFiles.SmallImageList = _listIcons;
        _lvFiles.Columns.Add("", 280);
        _lvFiles.Columns.Add("", 90, HorizontalAlignment.Right);
        _lvFiles.Columns.Add("", 80, HorizontalAlignment.Right);
        _lvFiles.Columns.Add("", 460);
        _lvFiles.ContextMenuStrip = _ctxMenu;

        _lvExt.Columns.Add("", 140);
        _lvExt.Columns.Add("", 110, HorizontalAlignment.Right);
        _lvExt.Columns.Add("", 80, HorizontalAlignment.Right);
        _lvExt.Columns.Add("", 90, HorizontalAlignment.Right);

        // Creates one radio button per category key. Text comes later from ApplyLanguage.
        foreach (string key in FileCategories.AllKeys)
        {
            RadioButton rb = new()
            {
                AutoSize = true, Tag = key, Margin = new Padding(3, 3, 14, 3)
            };
            // Checked is set before CheckedChanged is subscribed, so construction does not run
            // CategoryChanged. "all" matches the initial _category.
            if (key == "all") rb.Checked = true;
            rb.CheckedChanged += CategoryChanged;
            _catPanel.Controls.Add(rb);
        }
    }

    /// <summary>
    /// Controls added later claim their docked edge first. The toolbar takes the top, the crumbs go
    /// under it, the status strip and summary take the bottom, and _splitMain fills what is left.
    /// </summary>
    private void InitializeLayout()
    {
        _splitMain.Panel1.Controls.Add(_tree);

        _splitFolders.Panel1.Controls.Add(_lvFolders);
        _splitFolders.Panel2.Controls.Add(_pie);
        _tabFolders.Controls.Add(_splitFolders);
        _tabExt.Controls.Add(_lvExt);
        // _catPanel is added after _lvExt, so it takes the top edge and the list fills the space
        // below.
        _tabExt.Controls.Add(_catPanel);
        _tabs.TabPages.Add(_tabFolders);
        _tabs.TabPages.Add(_tabExt);
        _splitRight.Panel1.Controls.Add(_tabs);

        _splitRight.Panel2.Controls.Add(_lvFiles);
        _splitRight.Panel2.Controls.Add(_lblFilesHeader);
        _splitMain.Panel2.Controls.Add(_splitRight);

        _summaryPanel.Controls.Add(_lblScanSummary);
        _summaryPanel.Controls.Add(_lblDriveSummary);

        Controls.Add(_splitMain);
        Controls.Add(_summaryPanel);
        Controls.Add(_status);
        Controls.Add(_crumbs);
        Controls.Add(_toolbar);
    }

    /// <summary>
    /// Places the folder/pie splitter at 60 percent of the width, leaving at least 254 pixels for
    /// the pie, with a floor of 300 for the list. Example: a width of 1000 gives min(600, 746) =
    /// 600.
    /// </summary>
    private void ApplySplitterConstraints()
    {
        int total = _splitFolders.Width;
        // Narrower containers are skipped, since the 300 and 250 pixel minimums would not both
        // fit.
        if (total < 560) return;
        _splitFolders.Panel1MinSize = 300;
        int wanted = Math.Max(300, Math.Min((int)(total * 0.6), total - 254));
        if (_splitFolders.SplitterDistance != wanted) _splitFolders.SplitterDistance = wanted;
        _splitFolders.Panel2MinSize = 250;
    }

    /// <summary>
    /// Restores saved bounds only when they meet the minimum window size. They are shrunk to the
    /// working area of the screen they fall on and moved inside it. A saved 1200-wide window at X
    /// 1800 on a 1920-wide area moves to X 720.
    /// </summary>
    private void ApplySavedLayout()
    {
        if (_settings.W >= 960 && _settings.H >= 560)
        {
            Rectangle r = new(_settings.X, _settings.Y, _settings.W, _settings.H);
            Rectangle area = Screen.FromRectangle(r).WorkingArea;
            r.Width = Math.Min(r.Width, area.Width);
            r.Height = Math.Min(r.Height, area.Height);
            r.X = Math.Clamp(r.X, area.Left, Math.Max(area.Left, area.Right - r.Width));
            r.Y = Math.Clamp(r.Y, area.Top, Math.Max(area.Top, area.Bottom - r.Height));
            StartPosition = FormStartPosition.Manual;
            Bounds = r;
        }
        if (_settings.Maximized) WindowState = FormWindowState.Maximized;
        // The tree pane gets at least 180 pixels and leaves 320 for the right side. The lower
        // splitter is restored only when the right pane is taller than 240, keeping 120 pixels on
        // each side.
        _splitMain.SplitterDistance = Math.Clamp(_settings.SplitMain, 180, Math.Max(180, Width - 320));
        if (_splitRight.Height > 240)
            _splitRight.SplitterDistance = Math.Clamp(_settings.SplitRight, 120, _splitRight.Height - 120);
    }

    /// <summary>
    /// Bounds are saved only in the normal state, so closing while maximized keeps the last normal
    /// size for the next start.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (WindowState == FormWindowState.Normal)
        {
            _settings.X = Bounds.X;
            _settings.Y = Bounds.Y;
            _settings.W = Bounds.Width;
            _settings.H = Bounds.Height;
        }
        _settings.Maximized = WindowState == FormWindowState.Maximized;
        _settings.SplitMain = _splitMain.SplitterDistance;
        _settings.SplitRight = _splitRight.SplitterDistance;
        SettingsStore.Save(_settings);
        base.OnFormClosing(e);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Not awaited. AutoUpdateCheckAsync swallows every exception, so a failed check cannot
        // disturb startup.
        if (_settings.AutoUpdate) _ = AutoUpdateCheckAsync();
    }

    private async Task AutoUpdateCheckAsync()
    {
        try
        {
            // Waits 1.2 seconds after the window is first shown before the silent check begins.
            await Task.Delay(1200);
            await CheckForUpdatesAsync(manual: false);
        }
        catch { }
    }
}

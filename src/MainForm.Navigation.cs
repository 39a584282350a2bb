/*
 * Decides what the right side of the window shows. Navigate makes a scan node current, then
 * refreshes the folder list, pie, extension tab, crumbs, summary, tree selection and buttons. Each
 * list has a master list (_folderMaster, _fileMaster, _extAll) with the full sorted content and a
 * projection (_folderItems, _fileItems, _extItems) filtered by the filter box. The virtual list
 * views index only into the projections, so VirtualListSize is set from them before rows are
 * requested. Sorting reorders a master list and rebuilds its projection, restoring the selection
 * by object. Scans run through DiskScanner between BeginScanUi and EndScanUi, with _cts carrying
 * cancellation.
 */
namespace DiskSpaceAnalyzer;

public sealed partial class MainForm
{
    /// <summary>
    /// Makes node current and redraws everything derived from it. _activeScan is looked up from the
    /// node's root, so moving into another scanned tree also switches the extension tab and the
    /// file percentages. EnsureTreeVisible selects the matching tree node with events muted, so the
    /// AfterSelect it causes does not call Navigate again.
    /// </summary>
    private void Navigate(ScanNode node)
    {
        _current = node;
        _currentPath = node.FullPath;
        _activeScan = FindSession(node);

        _folderMaster.Clear();
        // A node whose Children is null shows an empty folder list and, through RebuildFolderView,
        // the empty hint.
        if (node.Children != null) _folderMaster.AddRange(node.Children);
        ApplyFolderSort();
        UpdatePie();
        UpdateExtTab();
        BuildCrumbs();
        UpdateSummary();
        EnsureTreeVisible(node);
        UpdateActionButtons();
    }

    /// <summary>
    /// Walks up to the topmost ancestor and finds its scan by that root's Name, the key
    /// AttachResult uses. A node whose root was never attached gives null.
    /// </summary>
    private ScanResult? FindSession(ScanNode node)
    {
        ScanNode root = node;
        while (root.Parent != null) root = root.Parent;
        return _scans.TryGetValue(root.Name, out ScanResult? scan) ? scan : null;
    }

    private void GoBack()
    {
        // A scan root has no Parent, so Back does nothing there. UpdateActionButtons disables the
        // button in that state.
        if (_current?.Parent != null) Navigate(_current.Parent);
    }

    /// <summary>
    /// Replaces the breadcrumb bar with one link per ancestor, from the scan root down to _current,
    /// separated by "›" labels. Each link navigates to its node and shows the full path as a
    /// tooltip. Without a current node, it shows the plain path or a placeholder. Layout is
    /// suspended so the flow panel arranges everything once.
    /// </summary>
    private void BuildCrumbs()
    {
        _crumbs.SuspendLayout();
        // Old crumbs are disposed, not only removed, since Controls.Clear does not dispose them.
        // ToList takes a copy first, because disposing a child also removes it from the collection
        // being iterated.
        foreach (Control c in _crumbs.Controls.Cast<Control>().ToList()) c.Dispose();
        _crumbs.Controls.Clear();
        // Tooltips registered for the old links are dropped together with them.
        _crumbTip.RemoveAll();

        if (_current == null)
        {
            _crumbs.Controls.Add(new Label
            {
                Text = string.IsNullOrEmpty(_currentPath) ? Loc.T("crumb_nopath") : _currentPath,
                AutoSize = true,
                ForeColor = Color.FromArgb(110, 110, 110),
                Margin = new Padding(0, 3, 0, 0)
            });
            _crumbs.ResumeLayout();
            return;
        }

        List<ScanNode> chain = new();
        // Collects ancestors from _current upward. After Reverse, chain[0] is the scan root and
        // the last entry is _current.
        for (ScanNode? n = _current; n != null; n = n.Parent) chain.Add(n);
        chain.Reverse();

        for (int i = 0; i < chain.Count; i++)
        {
            if (i > 0)
                _crumbs.Controls.Add(new Label
                {
                    Text = "›",
                    AutoSize = true,
                    ForeColor = Color.FromArgb(150, 150, 150),
                    Margin = new Padding(2, 3, 2, 0)
                });
            ScanNode node = chain[i];
            LinkLabel link = new()
            {
                Text = node.Name,
                Tag = node,
                AutoSize = true,
                Margin = new Padding(0, 3, 0, 0),
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            _crumbTip.SetToolTip(link, node.FullPath);
            // node is declared inside the loop body, so each link captures its own node rather
            // than the last one.
            link.LinkClicked += (_, _) => Navigate(node);
            _crumbs.Controls.Add(link);
        }
        _crumbs.ResumeLayout();
    }

    /// <summary>Регистронезависимое совпадение подстроки в имени; пустой фильтр — «совпадает всё».</summary>
    private static bool MatchName(string s, string f) =>
        f.Length == 0 || s.Contains(f, StringComparison.OrdinalIgnoreCase);

    /// <summary>Запоминает выделенные исходные объекты текущей проекции, чтобы восстановить его
    /// после пересборки списка (перезагрузка по событию VirtualListSize сбрасывает выделение).</summary>
    private static List<T> CaptureSelection<T>(ListView lv, List<T> view) where T : class
    {
        List<T> selected = new();
        foreach (int idx in lv.SelectedIndices)
            if (idx >= 0 && idx < view.Count) selected.Add(view[idx]);
        return selected;
    }

    /// <summary>
    /// Re-selects each captured object at its position in the rebuilt projection. Objects that the
    /// filter now hides stay unselected. IndexOf is a linear search, so restoring k items costs k
    /// passes over the view.
    /// </summary>
    private static void RestoreSelection<T>(ListView lv, List<T> view, List<T> captured) where T : class
    {
        // Old indices are cleared first, because after a rebuild they may point at different
        // objects.
        lv.SelectedIndices.Clear();
        foreach (T t in captured)
        {
            int idx = view.IndexOf(t);
            if (idx >= 0) lv.SelectedIndices.Add(idx);
        }
    }

    /// <summary>
    /// Refilters _folderMaster into _folderItems by the trimmed filter text, keeping the master
    /// order, and resizes the virtual list. When nothing remains, _emptyHint covers the list. Its
    /// text is the first case that applies: the filter hides every child, nothing was ever scanned,
    /// the selected drive is not scanned, or the folder is empty.
    /// </summary>
    private void RebuildFolderView()
    {
        // The selection is captured against the old projection before it is cleared, because
        // SelectedIndices only has meaning for that projection.
        List<ScanNode> captured = CaptureSelection(_lvFolders, _folderItems);
        string f = _filterBox.Text.Trim();
        _folderItems.Clear();
        _folderItems.AddRange(_folderMaster.Where(n => MatchName(n.Name, f)));
        // The new size is set before the selection is restored, so the restored indices are in
        // range.
        _lvFolders.VirtualListSize = _folderItems.Count;
        RestoreSelection(_lvFolders, _folderItems, captured);
        _lvFolders.Invalidate();
        _emptyHint.Visible = _folderItems.Count == 0;
        if (_folderItems.Count == 0)
        {
            // Example: filter "tmp" in a folder whose children include no match shows the filter
            // hint naming "tmp". The same filter in a folder with no children falls through to the
            // empty-folder text.
            if (f.Length > 0 && _folderMaster.Count > 0)
                _emptyHint.Text = Loc.F("hint_filter", f);
            else if (_scans.Count == 0)
                _emptyHint.Text = Loc.T("hint_start");
            else if (_current == null)
                _emptyHint.Text = Loc.T("status_drive_not_scanned");
            else
                _emptyHint.Text = Loc.T("hint_folder_empty");
        }
    }

    /// <summary>
    /// Applies the same refilter to the lower file panel. The header gets a suffix with the shown
    /// and total counts (for example 12 of 340) only while a filter is active and the panel holds
    /// files.
    /// </summary>
    private void RebuildFileView()
    {
        List<ScanNode> captured = CaptureSelection(_lvFiles, _fileItems);
        string f = _filterBox.Text.Trim();
        _fileItems.Clear();
        _fileItems.AddRange(_fileMaster.Where(n => MatchName(n.Name, f)));
        _lvFiles.VirtualListSize = _fileItems.Count;
        RestoreSelection(_lvFiles, _fileItems, captured);
        _lvFiles.Invalidate();
        _lblFilesHeader.Text = _filesHeaderBase
            + (f.Length > 0 && _fileMaster.Count > 0 ? Loc.F("files_filter_suffix", _fileItems.Count, _fileMaster.Count) : "");
    }

    /// <summary>
    /// Refilters extensions, matching either the displayed name or the stored key, so the localized
    /// "no extension" label can be found too. Restoring the selection changes SelectedIndices and
    /// would fire LvExt_SelectedIndexChanged. _suppressEvents is raised for the duration and then
    /// put back to its previous value, so a caller that had already set it keeps it set.
    /// </summary>
    private void RebuildExtView()
    {
        bool savedSuppress = _suppressEvents;
        _suppressEvents = true;
        try
        {
            List<ExtStat> captured = CaptureSelection(_lvExt, _extItems);
            string f = _filterBox.Text.Trim();
            _extItems.Clear();
            _extItems.AddRange(_extAll.Where(x => MatchName(ExtDisplay(x.Extension), f) || MatchName(x.Extension, f)));
            _lvExt.VirtualListSize = _extItems.Count;
            RestoreSelection(_lvExt, _extItems, captured);
            _lvExt.Invalidate();
        }
        finally
        {
            _suppressEvents = savedSuppress;
        }
    }

    /// <summary>
    /// Refilters all three lists. In the all-categories mode, the lower panel only shows files of a
    /// selected extension, so it is closed once no extension remains selected.
    /// </summary>
    private void RebuildViews()
    {
        RebuildFolderView();
        RebuildFileView();
        RebuildExtView();
        if (_lvExt.SelectedIndices.Count == 0 && !_splitRight.Panel2Collapsed && _category == "all")
            HideFilesPanel();
        UpdateActionButtons();
    }

    /// <summary>
    /// Maps the literal key that RemoveFromModel also assigns to names without an extension to its
    /// localized label. Every other extension is shown as stored.
    /// </summary>
    private static string ExtDisplay(string ext) =>
        ext == "(без расширения)" ? Loc.T("ext_none") : ext;

    /// <summary>
    /// Shows the 12 largest children as slices and groups the rest into one remainder slice. Only
    /// directory slices carry their node. Example: 20 children totaling 100 GB, with 90 GB in the
    /// top 12, gives 12 slices plus a 10 GB remainder. With no children the chart is cleared.
    /// </summary>
    private void UpdatePie()
    {
        if (_current?.Children == null || _current.Children.Count == 0)
        {
            _pie.SetSlices(Array.Empty<(string, long, ScanNode?)>());
            return;
        }
        List<ScanNode> top = _current.Children.OrderByDescending(c => c.Size).Take(12).ToList();
        List<(string Label, long Size, ScanNode? Node)> slices = top
            .Select(c => (c.Name, c.Size, c.IsDirectory ? c : null))
            .ToList();
        // The remainder is the sum of the children not shown, not derived from _current.Size. A
        // remainder of zero adds no slice.
        long restSize = _current.Children.Sum(c => c.Size) - top.Sum(c => c.Size);
        if (restSize > 0) slices.Add((Loc.T("pie_rest"), restSize, null));
        _pie.SetSlices(slices);
    }

    // ----- события списка папок -----

    private void LvFolders_RetrieveVirtualItem(object? sender, RetrieveVirtualItemEventArgs e)
    {
        // Out-of-range requests still get a blank item, because a virtual ListView throws when the
        // handler leaves e.Item unset.
        if (e.ItemIndex < 0 || e.ItemIndex >= _folderItems.Count)
        {
            e.Item = new ListViewItem("");
            return;
        }
        ScanNode n = _folderItems[e.ItemIndex];
        ListViewItem item = new(n.Name) { ImageKey = n.IsDirectory ? "folder" : "file", Tag = n };
        item.SubItems.Add(Format.Size(n.Size));
        // Percent is relative to the folder being shown, the same total the painted bar uses.
        item.SubItems.Add(Format.Percent(n.Size, _current?.Size ?? 0L));
        item.SubItems.Add(n.IsDirectory ? Format.Count(n.FileCount) : "");
        item.SubItems.Add(n.IsDirectory ? Format.Count(n.FolderCount) : "");
        item.ToolTipText = n.FullPath + "\n" + Format.Size(n.Size) + (n.IsDirectory ? ", " + Loc.T("col_files").ToLowerInvariant() + ": " + Format.Count(n.FileCount) : "");
        e.Item = item;
    }

    /// <summary>
    /// Acts on the first selected index only. A folder is entered, and a file is opened with its
    /// associated program.
    /// </summary>
    private void LvFolders_DoubleClick(object? sender, EventArgs e)
    {
        if (_lvFolders.SelectedIndices.Count == 0) return;
        ScanNode node = _folderItems[_lvFolders.SelectedIndices[0]];
        if (node.IsDirectory) Navigate(node);
        else OpenWithShell(node.FullPath);
    }

    /// <summary>
    /// Clicking the column already sorted flips the direction. A new column starts ascending for
    /// the name and descending for every numeric column, so the largest values come first.
    /// </summary>
    private void LvFolders_ColumnClick(object? sender, ColumnClickEventArgs e)
    {
        if (_folderSortCol == e.Column) _folderSortDesc = !_folderSortDesc;
        else
        {
            _folderSortCol = e.Column;
            _folderSortDesc = e.Column != 0;
        }
        ApplyFolderSort();
    }

    /// <summary>
    /// Sorts _folderMaster in place. Columns 0, 3 and 4 compare name, file count and folder count.
    /// Any other index, including size and percent, compares size. Ties fall back to the name
    /// before the whole result is multiplied by dir, so among equal sizes a descending sort also
    /// runs names from Z to A. The headers and projection are then refreshed, keeping selected
    /// objects selected.
    /// </summary>
    private void ApplyFolderSort()
    {
        int col = _folderSortCol, dir = _folderSortDesc ? -1 : 1;
        _folderMaster.Sort((a, b) =>
        {
            int r = col switch
            {
                0 => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
                3 => a.FileCount.CompareTo(b.FileCount),
                4 => a.FolderCount.CompareTo(b.FolderCount),
                _ => a.Size.CompareTo(b.Size)
            };
            if (r == 0) r = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return r * dir;
        });
        RefreshColumnHeaders();
        RebuildFolderView();
    }

    // ----- вкладка «Расширения» -----

    private void CategoryChanged(object? sender, EventArgs e)
    {
        // CheckedChanged also fires for the button being unchecked. Only the newly checked one
        // changes _category.
        if (sender is RadioButton rb && rb.Checked && rb.Tag is string key)
        {
            _category = key;
            UpdateExtTab();
        }
    }

    /// <summary>
    /// Rebuilds _extAll from the active scan. It drops extensions whose count fell to zero
    /// (RemoveFromModel only decrements them), narrows to the chosen category and orders by size,
    /// largest first. With a category chosen, the lower panel lists all of that category's files.
    /// Under "all" the panel closes until an extension is picked. Events are muted so the selection
    /// restore inside RebuildExtView does not open a single-extension file list.
    /// </summary>
    private void UpdateExtTab()
    {
        _suppressEvents = true;
        try
        {
            _extAll.Clear();
            if (_activeScan != null)
            {
                // Without an active scan, _extAll stays empty and the extension tab shows nothing.
                IEnumerable<ExtStat> src = _activeScan.Extensions.Where(x => x.Count > 0);
                if (_category != "all")
                {
                    HashSet<string> catExts = FileCategories.ExtensionsOf(_category).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    src = src.Where(x => catExts.Contains(x.Extension));
                }
                _extAll.AddRange(src.OrderByDescending(x => x.Size));
            }
            RefreshColumnHeaders();
            RebuildExtView();
            // This sets the lower panel to match the category on every refresh, even if an
            // extension was selected before.
            if (_category != "all") ShowCategoryFiles(_category); else HideFilesPanel();
        }
        finally
        {
            _suppressEvents = false;
        }
        UpdateActionButtons();
    }

    private void LvExt_RetrieveVirtualItem(object? sender, RetrieveVirtualItemEventArgs e)
    {
        if (e.ItemIndex < 0 || e.ItemIndex >= _extItems.Count)
        {
            e.Item = new ListViewItem("");
            return;
        }
        ExtStat x = _extItems[e.ItemIndex];
        ListViewItem item = new(ExtDisplay(x.Extension));
        item.SubItems.Add(Format.Size(x.Size));
        item.SubItems.Add(Format.Percent(x.Size, _activeScan?.Root.Size ?? 0L));
        item.SubItems.Add(Format.Count(x.Count));
        item.ToolTipText = $"{ExtDisplay(x.Extension)}: {Format.Count(x.Count)} — {Format.Size(x.Size)}";
        e.Item = item;
    }

    /// <summary>
    /// One selected extension shows its files. None or several fall back to the category's files,
    /// or close the panel under "all". ApplyLanguage also calls this directly to rebuild the
    /// translated file header.
    /// </summary>
    private void LvExt_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_suppressEvents) return;
        if (_lvExt.SelectedIndices.Count == 1)
        {
            ExtStat sel = _extItems[_lvExt.SelectedIndices[0]];
            ShowExtensionFiles(sel.Extension);
        }
        else if (_category != "all")
            ShowCategoryFiles(_category);
        else
            HideFilesPanel();
        UpdateActionButtons();
    }

    /// <summary>
    /// Loads the scan's file list for ext, builds the header from the display name, count and total
    /// size, sorts, and opens the panel. A missing scan, or an extension without a file list,
    /// closes the panel instead.
    /// </summary>
    private void ShowExtensionFiles(string ext)
    {
        if (_activeScan == null || !_activeScan.FilesByExt.TryGetValue(ext, out List<ScanNode>? files))
        {
            HideFilesPanel();
            return;
        }
        _fileMaster.Clear();
        // The entries are copied into _fileMaster, so the sort below reorders this list and leaves
        // the scan's per-extension list untouched.
        _fileMaster.AddRange(files);
        long sum = files.Sum(f => f.Size);
        _filesHeaderBase = Loc.F("files_header", ExtDisplay(ext), Format.Count(files.Count), Format.Size(sum));
        ApplyFileSort();
        _splitRight.Panel2Collapsed = false;
    }

    /// <summary>
    /// Concatenates the file lists of every scanned extension that belongs to the category,
    /// matching keys case-insensitively. It then builds the header from the category name and
    /// sorts.
    /// </summary>
    private void ShowCategoryFiles(string category)
    {
        if (_activeScan == null)
        {
            HideFilesPanel();
            return;
        }
        HashSet<string> catExts = FileCategories.ExtensionsOf(category).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _fileMaster.Clear();
        foreach ((string ext, List<ScanNode> files) in _activeScan.FilesByExt)
            if (catExts.Contains(ext))
                _fileMaster.AddRange(files);
        long sum = _fileMaster.Sum(f => f.Size);
        _filesHeaderBase = Loc.F("files_header", FileCategories.DisplayName(category), Format.Count(_fileMaster.Count), Format.Size(sum));
        ApplyFileSort();
        // The panel stays collapsed when the category matched no files at all.
        _splitRight.Panel2Collapsed = _fileMaster.Count == 0;
    }

    /// <summary>
    /// Empties the file model and header text as well as collapsing the panel. The now-empty
    /// projection is then rebuilt so the list and its selection are cleared too.
    /// </summary>
    private void HideFilesPanel()
    {
        _fileMaster.Clear();
        _filesHeaderBase = "";
        _splitRight.Panel2Collapsed = true;
        RebuildFileView();
    }

    // ----- события списка файлов -----

    private void LvFiles_RetrieveVirtualItem(object? sender, RetrieveVirtualItemEventArgs e)
    {
        if (e.ItemIndex < 0 || e.ItemIndex >= _fileItems.Count)
        {
            e.Item = new ListViewItem("");
            return;
        }
        ScanNode f = _fileItems[e.ItemIndex];
        ListViewItem item = new(f.Name) { ImageKey = "file", Tag = f };
        item.SubItems.Add(Format.Size(f.Size));
        // Percent is measured against the scan root, the same total LvFiles_DrawSubItem paints
        // with.
        item.SubItems.Add(Format.Percent(f.Size, _activeScan?.Root.Size ?? 0L));
        // The location column shows the parent folder's path. A node without a parent gives an
        // empty cell.
        item.SubItems.Add(f.Parent?.FullPath ?? "");
        item.ToolTipText = f.FullPath;
        e.Item = item;
    }

    private void LvFiles_DoubleClick(object? sender, EventArgs e)
    {
        if (_lvFiles.SelectedIndices.Count == 0) return;
        ScanNode f = _fileItems[_lvFiles.SelectedIndices[0]];
        OpenWithShell(f.FullPath);
    }

    /// <summary>
    /// A new column starts descending for size and percent, and ascending for name and location.
    /// </summary>
    private void LvFiles_ColumnClick(object? sender, ColumnClickEventArgs e)
    {
        if (_fileSortCol == e.Column) _fileSortDesc = !_fileSortDesc;
        else { _fileSortCol = e.Column; _fileSortDesc = e.Column is 1 or 2; }
        ApplyFileSort();
    }

    /// <summary>
    /// Sorts _fileMaster by name, by parent path (column 3), or by size for columns 1 and 2. Ties
    /// are broken by name, and the whole result is reversed when descending. The headers and the
    /// filtered projection are refreshed afterwards.
    /// </summary>
    private void ApplyFileSort()
    {
        int col = _fileSortCol, dir = _fileSortDesc ? -1 : 1;
        _fileMaster.Sort((a, b) =>
        {
            int r = col switch
            {
                0 => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase),
                3 => string.Compare(a.Parent?.FullPath ?? "", b.Parent?.FullPath ?? "", StringComparison.OrdinalIgnoreCase),
                _ => a.Size.CompareTo(b.Size)
            };
            if (r == 0) r = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return r * dir;
        });
        RefreshColumnHeaders();
        RebuildFileView();
    }

    // ----- служебки -----

    private void UpdateSummary()
    {
        // Writes the drive line from the drive that holds _currentPath. Any exception, such as an
        // invalid path or a vanished drive, blanks the line. An empty path has no root and leaves
        // the previous text untouched.
        try
        {
            string? root = Path.GetPathRoot(_currentPath);
            if (!string.IsNullOrEmpty(root))
            {
                DriveInfo di = new(root);
                if (di.IsReady)
                {
                    // Example: 500 GB total with 120 GB free gives 380 GB used, and the percentage
                    // is formatted from 380 of 500.
                    long total = di.TotalSize, free = di.TotalFreeSpace, used = total - free;
                    _lblDriveSummary.Text = Loc.F("summary_drive", di.Name, Format.Size(total), Format.Size(free), Format.Size(used), Format.Percent(used, total));
                }
                else
                    _lblDriveSummary.Text = Loc.F("summary_notready", di.Name);
            }
        }
        catch (Exception)
        {
            _lblDriveSummary.Text = "";
        }

        if (_activeScan != null)
        {
            ScanNode rootNode = _activeScan.Root;
            // FolderCount + 1 counts the root folder itself. Elapsed is shown as minutes and
            // seconds.
            string baseText = Loc.F("summary_scan", Format.Count(rootNode.FileCount), Format.Count(rootNode.FolderCount + 1), Format.Size(rootNode.Size), _activeScan.Elapsed.ToString("mm\\:ss"));
            if (_activeScan.SkippedDirectories > 0)
            {
                string skipText = Loc.F("summary_skipped", _activeScan.SkippedDirectories);
                _lblScanSummary.Text = baseText + skipText;
                // The link starts where the base text ends and covers only the appended
                // skipped-directories text, so only that part opens ShowSkippedDialog.
                _lblScanSummary.LinkArea = new LinkArea(baseText.Length, skipText.Length);
            }
            else
            {
                _lblScanSummary.Text = baseText;
                _lblScanSummary.LinkArea = new LinkArea(0, 0);
            }
        }
        else
        {
            _lblScanSummary.Text = Loc.T("summary_nodata");
            _lblScanSummary.LinkArea = new LinkArea(0, 0);
        }
    }

    /// <summary>
    /// Expands the tree along the target's ancestor chain and selects the deepest node it can
    /// reach. Matching is by reference on Tag, so only tree nodes built from this very scan match.
    /// Each Expand runs Tree_BeforeExpand, which fills placeholder children before they are
    /// searched.
    /// </summary>
    private void EnsureTreeVisible(ScanNode target)
    {
        List<ScanNode> chain = new();
        for (ScanNode? n = target; n != null; n = n.Parent) chain.Add(n);
        chain.Reverse();

        ScanNode rootScan = chain[0];
        TreeNode? rootTree = null;
        foreach (TreeNode tn in _tree.Nodes)
            if (tn.Tag is ScanNode sn && ReferenceEquals(sn, rootScan)) { rootTree = tn; break; }
        // The scan root has no top-level tree node, so nothing is selected or expanded.
        if (rootTree == null) return;

        _suppressEvents = true;
        try
        {
            TreeNode cur = rootTree;
            for (int i = 1; i < chain.Count; i++)
            {
                cur.Expand();
                TreeNode? next = null;
                foreach (TreeNode child in cur.Nodes)
                    if (child.Tag is ScanNode sn && ReferenceEquals(sn, chain[i])) { next = child; break; }
                // A level missing from the tree stops the walk, and the last matched ancestor is
                // selected instead.
                if (next == null) break;
                cur = next;
            }
            // Selecting raises AfterSelect, which returns early because _suppressEvents is still
            // set.
            _tree.SelectedNode = cur;
            cur.EnsureVisible();
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    /// <summary>
    /// Back needs a parent. Explorer and the command prompt need any path, even an unscanned drive
    /// root. Delete needs a non-empty selection without a scan root. Properties needs either a
    /// selection or a current node.
    /// </summary>
    private void UpdateActionButtons()
    {
        _btnBack.Enabled = _current?.Parent != null;
        bool haveLocation = !string.IsNullOrEmpty(_currentPath);
        _btnExplorer.Enabled = haveLocation;
        _btnCmd.Enabled = haveLocation;
        List<ScanNode> selected = GetSelectedNodes();
        // A scan root has no Parent, so a selection containing one disables Delete.
        _btnDelete.Enabled = selected.Count > 0 && selected.All(n => n.Parent != null);
        _btnProperties.Enabled = selected.Count > 0 || _current != null;
    }

    /// <summary>
    /// Rebuilds the analyze drop-down each time it opens, so free space and the recent list are
    /// current. It holds an all-drives entry, one entry per ready fixed drive, a folder picker, and
    /// up to 8 recent paths that still exist.
    /// </summary>
    private void RefreshAnalyzeMenu()
    {
        // ToList copies the items first, because disposing an item removes it from the collection
        // being iterated.
        foreach (ToolStripItem item in _analyzeMenu.Items.Cast<ToolStripItem>().ToList()) item.Dispose();
        _analyzeMenu.Items.Clear();

        ToolStripMenuItem allDrives = new(Loc.T("menu_all_drives"));
        allDrives.Click += async (_, _) => await StartScanAllDrivesAsync();
        _analyzeMenu.Items.Add(allDrives);
        _analyzeMenu.Items.Add(new ToolStripSeparator());

        foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            string label = string.IsNullOrEmpty(d.VolumeLabel) ? d.Name : d.Name + " (" + d.VolumeLabel + ")";
            ToolStripMenuItem mi = new(Loc.F("menu_drive", label, Format.Size(d.TotalFreeSpace), Format.Size(d.TotalSize)));
            // The root path string is read here, and the click handler captures only that string.
            string root = d.RootDirectory.FullName;
            mi.Click += async (_, _) => await StartScanAsync(root);
            _analyzeMenu.Items.Add(mi);
        }
        _analyzeMenu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem pick = new(Loc.T("menu_pick_folder"));
        pick.Click += (_, _) => PickFolderAndScan();
        _analyzeMenu.Items.Add(pick);

        // Recent paths that no longer exist are skipped, not removed from the settings.
        List<string> recent = _settings.Recent.Where(Directory.Exists).Take(8).ToList();
        if (recent.Count > 0)
        {
            _analyzeMenu.Items.Add(new ToolStripSeparator());
            // A disabled item acts as the heading of the recent section.
            _analyzeMenu.Items.Add(new ToolStripMenuItem(Loc.T("menu_recent")) { Enabled = false });
            foreach (string path in recent)
            {
                ToolStripMenuItem mi = new(path);
                mi.Click += async (_, _) => await StartScanAsync(path);
                _analyzeMenu.Items.Add(mi);
            }
        }
    }

    /// <summary>
    /// Starts a scan only for a confirmed, non-empty path. The task is not awaited, and
    /// StartScanAsync reports its own errors.
    /// </summary>
    private void PickFolderAndScan()
    {
        using FolderBrowserDialog dlg = new()
        {
            Description = Loc.T("folder_dlg_title"),
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false
        };
        if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrEmpty(dlg.SelectedPath))
            _ = StartScanAsync(dlg.SelectedPath);
    }

    /// <summary>
    /// Scans every ready fixed drive in turn under one cancellation source and one progress
    /// reporter. A failure on one drive is recorded and the loop moves on to the next drive.
    /// Cancellation leaves the whole run. Each drive is attached as soon as it finishes, so drives
    /// completed before a cancel stay in the tree. Navigation happens only when the loop completes,
    /// and it goes to the first drive that succeeded.
    /// </summary>
    private async Task StartScanAllDrivesAsync()
    {
        List<DriveInfo> drives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).ToList();
        if (drives.Count == 0)
        {
            MessageBox.Show(this, Loc.T("status_no_drives"), Loc.T("no_drives_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        BeginScanUi();
        _cts = new CancellationTokenSource();
        Progress<ScanProgress> progress = new(OnScanProgress);
        ScanResult? first = null;
        List<string> errors = new();
        try
        {
            foreach (DriveInfo di in drives)
            {
                // Checked between drives, so a cancel also takes effect after a scan that returned
                // normally.
                _cts.Token.ThrowIfCancellationRequested();
                try
                {
                    ScanResult result = await DiskScanner.ScanAsync(di.RootDirectory.FullName, progress, _cts.Token);
                    AttachResult(result);
                    first ??= result;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so the general catch below does not record cancellation as a drive
                    // error, and the outer handler ends the run.
                    throw;
                }
                catch (Exception ex)
                {
                    errors.Add(di.Name + ": " + ex.Message);
                }
            }
            // When every drive failed, first is null and the view stays where it was. The status
            // lists the errors.
            if (first != null) Navigate(first.Root);
            _lblStatus.Text = errors.Count == 0
                ? Loc.F("status_all_done", drives.Count)
                : Loc.F("status_all_errors", string.Join("; ", errors));
        }
        catch (OperationCanceledException)
        {
            _lblStatus.Text = Loc.T("status_cancelled");
        }
        finally
        {
            EndScanUi();
        }
    }

    /// <summary>
    /// Scans one path and attaches the result. It then tries to reopen the folder that was shown
    /// before the scan, by resolving its path inside the new tree, and falls back to the new root.
    /// Errors other than cancellation appear in a message box. EndScanUi runs in every case.
    /// </summary>
    private async Task StartScanAsync(string rootPath)
    {
        // Returns at once while another scan is running, so F5 or the menu cannot start a second
        // one.
        if (_scanning) return;
        // The path shown before the scan, used afterwards to restore the view. Rescanning C:\
        // while viewing C:\Windows\Temp reopens that folder if it still exists.
        string prevPath = _currentPath;
        BeginScanUi();
        _cts = new CancellationTokenSource();
        Progress<ScanProgress> progress = new(OnScanProgress);
        try
        {
            ScanResult result = await DiskScanner.ScanAsync(rootPath, progress, _cts.Token);
            AttachResult(result);
            ScanNode? restored = ResolvePath(result.Root, prevPath);
            Navigate(restored ?? result.Root);
            _lblStatus.Text = Loc.F("status_done", Format.Count(result.Root.FileCount), Format.Count(result.Root.FolderCount + 1), Format.Size(result.Root.Size), result.Elapsed.ToString("mm\\:ss"))
                            + (result.SkippedDirectories > 0 ? Loc.F("status_done_skipped", result.SkippedDirectories) : "");
        }
        catch (OperationCanceledException)
        {
            _lblStatus.Text = Loc.T("status_cancelled");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, Loc.T("scan_error_title"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            _lblStatus.Text = Loc.T("status_scan_error");
        }
        finally
        {
            EndScanUi();
        }
    }

    /// <summary>
    /// Follows the path down from root by case-insensitive child names. It returns null when the
    /// path is empty, does not start with the root's name, or names a missing segment. Example:
    /// root "C:\" and path "C:\Users\Public" leave "Users\Public". That splits into two segments,
    /// each matched one level deeper. A path equal to the root returns the root itself.
    /// </summary>
    private static ScanNode? ResolvePath(ScanNode root, string path)
    {
        if (string.IsNullOrEmpty(path) || !path.StartsWith(root.Name, StringComparison.OrdinalIgnoreCase))
            return null;
        ScanNode cur = root;
        string rest = path.Substring(root.Name.Length).TrimStart('\\', '/');
        if (rest.Length == 0) return cur;
        foreach (string seg in rest.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
        {
            ScanNode? child = cur.Children?.FirstOrDefault(c => string.Equals(c.Name, seg, StringComparison.OrdinalIgnoreCase));
            if (child == null) return null;
            cur = child;
        }
        return cur;
    }

    /// <summary>
    /// Sets _scanning and disables every control that could change the tree or act on files while a
    /// scan runs. Stop is the only one enabled. Callers pair it with EndScanUi in a finally block.
    /// </summary>
    private void BeginScanUi()
    {
        _scanning = true;
        _btnAnalyze.Enabled = false;
        _btnStop.Enabled = true;
        _splitMain.Enabled = false;
        _crumbs.Enabled = false;
        _btnBack.Enabled = false;
        _btnExplorer.Enabled = false;
        _btnCmd.Enabled = false;
        _btnProperties.Enabled = false;
        _btnDelete.Enabled = false;
        _progress.Visible = true;
        _lblStatus.Text = Loc.T("status_scanning");
    }

    /// <summary>
    /// Re-enables the UI and disposes the scan's cancellation source. Clearing _cts makes a later
    /// Stop click do nothing. The action buttons are recomputed from the current state rather than
    /// all being enabled.
    /// </summary>
    private void EndScanUi()
    {
        _scanning = false;
        _btnAnalyze.Enabled = true;
        _btnStop.Enabled = false;
        _splitMain.Enabled = true;
        _crumbs.Enabled = true;
        _progress.Visible = false;
        _cts?.Dispose();
        _cts = null;
        UpdateActionButtons();
    }

    /// <summary>
    /// Runs on the UI thread because Progress&lt;T&gt; posts to the context captured when
    /// StartScanAsync created it.
    /// </summary>
    private void OnScanProgress(ScanProgress p)
    {
        string path = p.CurrentPath;
        // Long paths keep their last 89 characters after an ellipsis, 90 characters in all. A
        // 120-character path drops its first 31 characters.
        if (path.Length > 90) path = "…" + path[^89..];
        _lblStatus.Text = Loc.F("status_progress", path, Format.Count(p.Files), Format.Size(p.Bytes), p.Elapsed.ToString("mm\\:ss"));
    }
}

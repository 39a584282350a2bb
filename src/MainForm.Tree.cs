/*
 * Maintains the folder tree. There is one top node per ready fixed drive, tagged with its
 * DriveInfo until a scan result replaces the tag with the scan's root node. Directory children are
 * created one level at a time. A folder with subfolders gets a placeholder child so its expand
 * arrow shows, and expanding replaces the placeholder with real nodes. Selecting a node either
 * navigates to its scan node or, for an unscanned drive, clears the views.
 */
namespace DiskSpaceAnalyzer;

public sealed partial class MainForm
{
    /// <summary>
    /// Clears every node, including attached scan roots, before listing the drives again.
    /// </summary>
    private void RebuildDriveTree()
    {
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
            string label = string.IsNullOrEmpty(d.VolumeLabel) ? d.Name : d.Name + " (" + d.VolumeLabel + ")";
            TreeNode tn = new(label)
            {
                Tag = d,
                ImageKey = "drive",
                SelectedImageKey = "drive",
                ToolTipText = d.RootDirectory.FullName
            };
            _tree.Nodes.Add(tn);
        }
        _tree.EndUpdate();
    }

    /// <summary>
    /// Registers the result in _scans under its root path, replacing any earlier scan of that path.
    /// It moves the path to the front of the recent list, capped at 8. It reuses a top-level node
    /// whose drive root or scan root matches the path case-insensitively, or adds a new folder
    /// node, then retags it and rebuilds its children.
    /// </summary>
    private void AttachResult(ScanResult result)
    {
        _scans[result.Root.Name] = result;
        string rootPath = result.Root.Name;
        _settings.Recent.RemoveAll(p => string.Equals(p, rootPath, StringComparison.OrdinalIgnoreCase));
        _settings.Recent.Insert(0, rootPath);
        // Example: with 8 entries and a new path, Insert makes 9 and RemoveRange drops the oldest
        // one.
        if (_settings.Recent.Count > 8) _settings.Recent.RemoveRange(8, _settings.Recent.Count - 8);

        TreeNode? treeRoot = null;
        foreach (TreeNode tn in _tree.Nodes)
        {
            if (tn.Tag is DriveInfo di && string.Equals(di.RootDirectory.FullName, rootPath, StringComparison.OrdinalIgnoreCase))
            {
                treeRoot = tn;
                break;
            }
            if (tn.Tag is ScanNode sn && string.Equals(sn.Name, rootPath, StringComparison.OrdinalIgnoreCase))
            {
                treeRoot = tn;
                break;
            }
        }
        if (treeRoot == null)
        {
            treeRoot = new TreeNode(rootPath) { ImageKey = "folder", SelectedImageKey = "folder", ToolTipText = rootPath };
            _tree.Nodes.Add(treeRoot);
        }
        // Retagging a drive node turns it into a scan node, so Tree_AfterSelect navigates from
        // then on instead of showing the unscanned-drive state.
        treeRoot.Tag = result.Root;
        PopulateTreeChildren(treeRoot, result.Root);
    }

    /// <summary>
    /// Replaces the node's children with one tree node per child directory. Files are not listed in
    /// the tree.
    /// </summary>
    private static void PopulateTreeChildren(TreeNode treeNode, ScanNode scanNode)
    {
        treeNode.Nodes.Clear();
        if (scanNode.Children == null) return;
        foreach (ScanNode child in scanNode.Children)
        {
            if (!child.IsDirectory) continue;
            TreeNode tn = new(child.Name)
            {
                Tag = child,
                ImageKey = "folder",
                SelectedImageKey = "folder",
                ToolTipText = child.FullPath
            };
            // The "." child with a null Tag marks a folder whose subfolders are not built yet.
            // Tree_BeforeExpand recognizes it by a count of 1 and a null Tag.
            if (child.Children != null && child.Children.Any(g => g.IsDirectory))
                tn.Nodes.Add(new TreeNode(".") { Tag = null });
            treeNode.Nodes.Add(tn);
        }
    }

    private void Tree_BeforeExpand(object? sender, TreeViewCancelEventArgs e)
    {
        if (e.Node?.Tag is ScanNode sn && e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null)
            PopulateTreeChildren(e.Node, sn);
    }

    private void Tree_AfterSelect(object? sender, TreeViewEventArgs e)
    {
        if (_suppressEvents) return;
        switch (e.Node?.Tag)
        {
            case ScanNode sn:
                Navigate(sn);
                break;
            // An unscanned drive has no data, so every model and the pie are cleared. The current
            // path becomes the drive root, which the summary and the shell buttons still use.
            case DriveInfo di:
                _current = null;
                _activeScan = null;
                _currentPath = di.RootDirectory.FullName;
                _folderMaster.Clear();
                _extAll.Clear();
                _pie.SetSlices(Array.Empty<(string, long, ScanNode?)>());
                HideFilesPanel();
                RebuildViews();
                BuildCrumbs();
                UpdateSummary();
                UpdateActionButtons();
                _lblStatus.Text = Loc.T("status_drive_not_scanned");
                break;
        }
    }
}

/*
 * Connects the toolbar, tree, three virtual owner-drawn list views, filter box and pie chart to
 * their handlers, and rewrites every visible string from Loc when the language changes. The
 * constructor calls WireEvents once and then ApplyLanguage. Besides setting text, ApplyLanguage
 * rebuilds headers, menus, crumbs and list projections, so rows that the lists fetch on demand
 * also come back translated. One shared routine paints the percent column of each list, and every
 * other cell uses default drawing. The settings, about and instructions dialogs are built in code
 * as modal forms owned by this window.
 */
using System.Diagnostics;

namespace DiskSpaceAnalyzer;

public sealed partial class MainForm
{
    /// <summary>
    /// Subscribes every handler once. Calling it a second time would attach each delegate again,
    /// and every action would then run twice per event.
    /// </summary>
    private void WireEvents()
    {
        // ----- панель управления -----
        _btnAnalyze.DropDownOpening += (_, _) => RefreshAnalyzeMenu();
        // Only requests cancellation. The running scan observes the token, and its own finally
        // block restores the UI. _cts is null while no scan runs, so the click then does nothing.
        _btnStop.Click += (_, _) => _cts?.Cancel();
        _btnBack.Click += (_, _) => GoBack();
        _btnExplorer.Click += (_, _) => OpenExplorer();
        _btnCmd.Click += (_, _) => OpenCmd();
        _btnProperties.Click += (_, _) => ShowProperties();
        _btnDelete.Click += (_, _) => DeleteSelected();
        _btnSettings.Click += (_, _) => ShowSettingsDialog();
        _miInstructions.Click += (_, _) => ShowInstructionsDialog();
        _miAbout.Click += (_, _) => ShowAboutDialog();
        // manual: true makes every outcome show a message box, including "already up to date". The
        // startup check passes false and stays silent on those outcomes.
        _miCheckUpdate.Click += async (_, _) => await CheckForUpdatesAsync(manual: true);

        // ----- дерево -----
        _tree.BeforeExpand += Tree_BeforeExpand;
        _tree.AfterSelect += Tree_AfterSelect;

        // ----- папки текущего узла -----
        _lvFolders.RetrieveVirtualItem += LvFolders_RetrieveVirtualItem;
        _lvFolders.ColumnClick += LvFolders_ColumnClick;
        // A selection change only re-evaluates the toolbar buttons. The rows themselves are
        // produced on demand through RetrieveVirtualItem from the _folderItems projection.
        _lvFolders.SelectedIndexChanged += (_, _) => UpdateActionButtons();
        _lvFolders.DoubleClick += LvFolders_DoubleClick;
        _lvFolders.KeyDown += LvFolders_KeyDown;
        _lvFolders.DrawColumnHeader += (_, e) => e.DrawDefault = true;
        // With OwnerDraw on, headers keep the default look. DrawDefault = false on the whole item
        // hands every cell to DrawSubItem, which paints only the percent column itself and sends
        // the other columns back to default drawing.
        _lvFolders.DrawItem += (_, e) => e.DrawDefault = false;
        _lvFolders.DrawSubItem += LvFolders_DrawSubItem;
        // Re-fits on every resize so the name column takes whatever width the fixed numeric
        // columns leave.
        _lvFolders.Resize += (_, _) => FitFolderColumns();

        // ----- файлы -----
        _lvFiles.RetrieveVirtualItem += LvFiles_RetrieveVirtualItem;
        _lvFiles.ColumnClick += LvFiles_ColumnClick;
        _lvFiles.SelectedIndexChanged += (_, _) => UpdateActionButtons();
        _lvFiles.DoubleClick += LvFiles_DoubleClick;
        _lvFiles.KeyDown += LvFiles_KeyDown;
        _lvFiles.DrawColumnHeader += (_, e) => e.DrawDefault = true;
        _lvFiles.DrawItem += (_, e) => e.DrawDefault = false;
        _lvFiles.DrawSubItem += LvFiles_DrawSubItem;
        _lvFiles.Resize += (_, _) => FitFileColumns();

        // ----- расширения -----
        _lvExt.RetrieveVirtualItem += LvExt_RetrieveVirtualItem;
        // Choosing an extension fills the lower file panel. The handler returns at once while
        // _suppressEvents is set, which is how code-driven selection changes avoid reopening the
        // panel.
        _lvExt.SelectedIndexChanged += LvExt_SelectedIndexChanged;
        _lvExt.DrawColumnHeader += (_, e) => e.DrawDefault = true;
        _lvExt.DrawItem += (_, e) => e.DrawDefault = false;
        _lvExt.DrawSubItem += LvExt_DrawSubItem;
        _lvExt.Resize += (_, _) => FitExtColumns();

        // ----- фильтр -----
        _filterBox.TextChanged += (_, _) => RebuildViews();

        // ----- активная панель визуально выделена у всех списков -----
        foreach (ListView lv in new[] { _lvFolders, _lvFiles, _lvExt })
        {
            // Focus changes force a repaint because DrawPercentBar uses the strong highlight only
            // in the focused list, so the active panel is visibly different. The foreach variable
            // is fresh on each iteration, so each lambda invalidates its own list.
            lv.GotFocus += (_, _) => lv.Invalidate();
            lv.LostFocus += (_, _) => lv.Invalidate();
        }

        // UpdatePie attaches a node only to directory slices. File slices and the grouped
        // remainder carry null.
        _pie.SliceClicked += node => Navigate(node);
        // UpdateSummary sets a link area only when the scan skipped directories. Otherwise the
        // area is empty and there is nothing to click.
        _lblScanSummary.LinkClicked += (_, _) => ShowSkippedDialog();
        // Re-applying the constraints on every size change keeps the pie panel at least 250 pixels
        // wide once the container is wide enough. Widths under 560 are ignored there.
        _splitFolders.SizeChanged += (_, _) => ApplySplitterConstraints();
        // Reaches keys pressed in any child control because the constructor sets KeyPreview.
        KeyDown += MainForm_KeyDown;
    }

    /// <summary>
    /// Rewrites all localized text after Loc.Set. It then refreshes everything built from text:
    /// column headers with sort arrows, the delete and analyze menus, category radio labels,
    /// crumbs, summaries and list rows. The constructor also calls it once to give the first text
    /// to controls that were created blank.
    /// </summary>
    private void ApplyLanguage()
    {
        _btnAnalyze.Text = Loc.T("m_analyze");
        _btnAnalyze.ToolTipText = Loc.T("tip_analyze");

        _btnStop.Text = Loc.T("m_stop");
        _btnStop.ToolTipText = Loc.T("tip_stop");
        _btnBack.Text = Loc.T("m_back");
        _btnBack.ToolTipText = Loc.T("tip_back");

        _btnExplorer.Text = Loc.T("m_explorer");
        _btnExplorer.ToolTipText = Loc.T("tip_explorer");
        _btnCmd.Text = Loc.T("m_cmd");
        _btnCmd.ToolTipText = Loc.T("tip_cmd");
        _btnProperties.Text = Loc.T("m_props");
        _btnProperties.ToolTipText = Loc.T("tip_props");
        _btnDelete.Text = Loc.T("m_delete");
        _btnDelete.ToolTipText = Loc.T("tip_delete");
        _btnSettings.Text = Loc.T("m_settings");
        _btnSettings.ToolTipText = Loc.T("dlg_settings_title");
        _btnHelp.Text = Loc.T("m_help");
        _miInstructions.Text = Loc.T("m_help_instructions");
        _miAbout.Text = Loc.T("m_help_about");
        _miCheckUpdate.Text = Loc.T("m_help_checkupdate");

        _filterBox.TextBox.PlaceholderText = Loc.T("filter_placeholder");
        _filterBox.ToolTipText = Loc.T("tip_filter");

        _tabFolders.Text = Loc.T("tab_folders");
        _tabExt.Text = Loc.T("tab_ext");
        // Headers are rebuilt through RefreshColumnHeaders rather than set here, so the current
        // sort arrow is appended to the translated labels.
        RefreshColumnHeaders();

        _ctxOpen.Text = Loc.T("ctx_open");
        _ctxExplorer.Text = Loc.T("ctx_explorer");
        _ctxCopy.Text = Loc.T("ctx_copy");
        _ctxProps.Text = Loc.T("m_props");
        _ctxDelete.Text = Loc.T("m_delete_menu_recycle");
        _ctxDeletePerm.Text = Loc.T("ctx_delete_perm");

        // The delete drop-down holds items whose text was fixed when they were created, so a new
        // menu replaces it. The old one is disposed only after the button no longer refers to it.
        ToolStripDropDown? oldDeleteMenu = _btnDelete.DropDown;
        _btnDelete.DropDown = BuildDeleteMenu();
        oldDeleteMenu?.Dispose();

        // The analyze menu is rebuilt from scratch, which translates its items. It also refreshes
        // the drive free space and the recent list.
        RefreshAnalyzeMenu();

        // Each category button carries its key in Tag. Its label comes from
        // FileCategories.DisplayName, which reads the key.
        foreach (Control c in _catPanel.Controls)
            if (c is RadioButton rb && rb.Tag is string key)
                rb.Text = FileCategories.DisplayName(key);

        BuildCrumbs();
        UpdateSummary();
        // RebuildViews invalidates the virtual lists, so they request rows again and cells pick up
        // the new language without any change to the data.
        RebuildViews();
        // The files list header is written in the language it was built in, so it is built again.
        LvExt_SelectedIndexChanged(null, EventArgs.Empty);
        _pie.Invalidate();
        // During a scan the status line shows progress, and the next progress report overwrites it
        // anyway. Only an idle form gets the pick or ready text, chosen by whether any scan is
        // attached.
        if (!_scanning)
            _lblStatus.Text = _scans.Count == 0 ? Loc.T("status_pick") : Loc.T("status_ready");
    }

    /// <summary>
    /// Writes the translated header text and appends ▼ or ▲ to the column each sortable list is
    /// ordered by. For example, with _folderSortCol = 1 and _folderSortDesc true, the size header
    /// reads as its label plus " ▼". The arrays must have at least as many entries as the lists
    /// have columns: five, four and four as InitializeLists creates them. Otherwise the loops index
    /// past their ends.
    /// </summary>
    private void RefreshColumnHeaders()
    {
        string[] folderCols = { Loc.T("col_name"), Loc.T("col_size"), Loc.T("col_percent"), Loc.T("col_files"), Loc.T("col_folders") };
        string[] fileCols = { Loc.T("col_filename"), Loc.T("col_size"), Loc.T("col_percent"), Loc.T("col_location") };
        string[] extCols = { Loc.T("col_ext"), Loc.T("col_size"), Loc.T("col_percent"), Loc.T("col_files") };
        for (int i = 0; i < _lvFolders.Columns.Count; i++)
            _lvFolders.Columns[i].Text = folderCols[i] + (i == _folderSortCol ? (_folderSortDesc ? " ▼" : " ▲") : "");
        for (int i = 0; i < _lvFiles.Columns.Count; i++)
            _lvFiles.Columns[i].Text = fileCols[i] + (i == _fileSortCol ? (_fileSortDesc ? " ▼" : " ▲") : "");
        for (int i = 0; i < _lvExt.Columns.Count; i++)
            _lvExt.Columns[i].Text = extCols[i] + (i == 1 ? " ▼" : ""); // таблица расширений отсортирована по размеру
    }

    /// <summary>
    /// Handles form-wide shortcuts and ignores all of them while a scan runs. F5 rescans, Ctrl+F
    /// jumps to the filter, and Esc clears a non-empty filter. Keys not listed here pass through
    /// unhandled.
    /// </summary>
    private void MainForm_KeyDown(object? sender, KeyEventArgs e)
    {
        if (_scanning) return;
        if (e.KeyCode == Keys.F5)
        {
            // Root.Name is the scanned root path, the same key AttachResult stores in _scans. F5
            // therefore rescans the whole tree of the active scan, not just the current folder,
            // and StartScanAsync then reopens the folder that was shown. Without an active scan,
            // it scans the current path, such as a selected but unscanned drive.
            string target = _activeScan?.Root.Name ?? _currentPath;
            // The task is discarded. StartScanAsync catches its own cancellation and errors and
            // reports them itself.
            if (Directory.Exists(target)) _ = StartScanAsync(target);
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.F)
        {
            _filterBox.Focus();
            _filterBox.SelectAll();
            e.Handled = true;
            // SuppressKeyPress stops the key from also producing a character in whichever control
            // had focus.
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Escape && _filterBox.Text.Length > 0)
        {
            _filterBox.Text = "";
            e.Handled = true;
        }
    }

    /// <summary>
    /// Gives the name column the client width minus the scroll bar, a 2-pixel margin and the fixed
    /// numeric columns (90+80+70+60), with a floor of 120. For a 700-pixel client and a 17-pixel
    /// scroll bar: 700-17-2 = 681, and 681-300 leaves 381 for the name.
    /// </summary>
    private void FitFolderColumns()
    {
        int total = _lvFolders.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2;
        _lvFolders.Columns[0].Width = Math.Max(120, total - (90 + 80 + 70 + 60));
    }

    /// <summary>
    /// Splits the width left after size and percent (90+80) between name (40 percent, at least 140)
    /// and location (the rest, at least 120). The pair is never given less than 260. Example: a
    /// total of 681 leaves 511, giving a name of 204 and a location of 307.
    /// </summary>
    private void FitFileColumns()
    {
        int total = _lvFiles.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2;
        int rest = Math.Max(260, total - (90 + 80));
        _lvFiles.Columns[0].Width = Math.Max(140, (int)(rest * 0.4));
        _lvFiles.Columns[3].Width = Math.Max(120, rest - _lvFiles.Columns[0].Width);
    }

    /// <summary>
    /// Only the last column stretches. It takes what is left after 140, 110 and 80 pixels, with a
    /// floor of 70.
    /// </summary>
    private void FitExtColumns()
    {
        int total = _lvExt.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2;
        _lvExt.Columns[3].Width = Math.Max(70, total - (140 + 110 + 80));
    }

    /// <summary>
    /// Paints one percent cell: a background matching the selection state, a bar covering
    /// size/total of the cell width, and the percent text right-aligned over it. "Active" means
    /// selected in the focused list, which gets the system highlight and white text. A selection in
    /// an unfocused list gets the muted control color instead. A total of zero or less gives an
    /// empty bar instead of dividing by zero. Clamping to 0..1 keeps a size larger than the total
    /// inside the cell.
    /// </summary>
    private void DrawPercentBar(DrawListViewSubItemEventArgs e, long size, long total, bool selected, bool focused)
    {
        Graphics g = e.Graphics;
        Rectangle r = e.Bounds;
        bool active = selected && focused;
        using (SolidBrush bg = new(active ? SystemColors.Highlight : (selected ? SystemColors.Control : SystemColors.Window)))
            g.FillRectangle(bg, r);

        double fraction = total > 0 ? Math.Clamp((double)size / total, 0d, 1d) : 0d;
        // Example: 250 bytes of 1,000 in an 80-pixel cell gives a fraction of 0.25 and a 20-pixel
        // bar. Truncation means anything under one pixel draws no bar at all.
        int barWidth = (int)(r.Width * fraction);
        if (barWidth > 0)
        {
            using SolidBrush bar = new(active ? Color.FromArgb(110, 160, 230) : (selected ? Color.FromArgb(185, 200, 220) : Color.FromArgb(176, 206, 244)));
            g.FillRectangle(bar, r.X, r.Y + 2, barWidth, r.Height - 4);
        }

        string text = Format.Percent(size, total);
        TextRenderer.DrawText(g, text, Font, r, active ? Color.White : Color.FromArgb(30, 30, 30),
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Only column 2 is custom-painted. Other columns, and indices outside the current projection,
    /// fall back to default drawing. Folder percentages are relative to the folder being shown,
    /// matching the text in LvFolders_RetrieveVirtualItem.
    /// </summary>
    private void LvFolders_DrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
    {
        if (e.ColumnIndex != 2 || e.ItemIndex < 0 || e.ItemIndex >= _folderItems.Count)
        {
            e.DrawDefault = true;
            return;
        }
        DrawPercentBar(e, _folderItems[e.ItemIndex].Size, _current?.Size ?? 0L,
            _lvFolders.SelectedIndices.Contains(e.ItemIndex), _lvFolders.Focused);
    }

    private void LvFiles_DrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
    {
        if (e.ColumnIndex != 2 || e.ItemIndex < 0 || e.ItemIndex >= _fileItems.Count)
        {
            e.DrawDefault = true;
            return;
        }
        // File percentages are measured against the whole scan root, not the current folder,
        // because the file panel lists files from every folder of the active scan.
        DrawPercentBar(e, _fileItems[e.ItemIndex].Size, _activeScan?.Root.Size ?? 0L,
            _lvFiles.SelectedIndices.Contains(e.ItemIndex), _lvFiles.Focused);
    }

    private void LvExt_DrawSubItem(object? sender, DrawListViewSubItemEventArgs e)
    {
        if (e.ColumnIndex != 2 || e.ItemIndex < 0 || e.ItemIndex >= _extItems.Count)
        {
            e.DrawDefault = true;
            return;
        }
        DrawPercentBar(e, _extItems[e.ItemIndex].Size, _activeScan?.Root.Size ?? 0L,
            _lvExt.SelectedIndices.Contains(e.ItemIndex), _lvExt.Focused);
    }

    /// <summary>
    /// Enter on exactly one folder navigates into it. Any other selection, files and folders alike,
    /// is opened item by item through the shell. The Shift+Delete branch is tested before plain
    /// Delete, because the plain test also matches a shifted Delete. Backspace moves up one level.
    /// </summary>
    private void LvFolders_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            List<ScanNode> sel = GetSelectedNodes();
            if (sel.Count == 1 && sel[0].IsDirectory) Navigate(sel[0]);
            else OpenWithShell(sel);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Delete && e.Shift)
        {
            DeleteSelectedPermanent();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Delete)
        {
            DeleteSelected();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Back)
        {
            GoBack();
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.C)
        {
            CopyPaths(GetSelectedNodes());
            e.Handled = true;
        }
    }

    /// <summary>
    /// Uses the same keys as the folder list, except that Enter opens every selected file through
    /// the shell and Backspace is not handled here.
    /// </summary>
    private void LvFiles_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            OpenWithShell(GetSelectedNodes());
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Delete && e.Shift)
        {
            DeleteSelectedPermanent();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Delete)
        {
            DeleteSelected();
            e.Handled = true;
        }
        else if (e.Control && e.KeyCode == Keys.C)
        {
            CopyPaths(GetSelectedNodes());
            e.Handled = true;
        }
    }

    /// <summary>
    /// Builds a modal settings form in code. On Save it stores the language and auto-update
    /// choices, persists them, switches Loc and re-applies all text. Cancel or closing the window
    /// leaves the settings unchanged.
    /// </summary>
    private void ShowSettingsDialog()
    {
        using Form dlg = new()
        {
            Text = Loc.T("dlg_settings_title"),
            Size = new Size(440, 240),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            Font = this.Font
        };
        // Parallel arrays: the combo index maps to a code by position, so both must keep the same
        // order and length.
        string[] codes = { "system", "hy", "en", "ru" };
        string[] names = { Loc.T("dlg_lang_system"), Loc.T("dlg_lang_hy"), Loc.T("dlg_lang_en"), Loc.T("dlg_lang_ru") };

        Label languageLabel = new() { Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 6, 12, 0), Text = Loc.T("dlg_language") };
        ComboBox combo = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(12, 4, 12, 4) };
        foreach (string n in names) combo.Items.Add(n);
        // A stored language that is not in codes gives IndexOf -1, which Math.Max turns into 0,
        // the system option.
        combo.SelectedIndex = Math.Max(0, Array.IndexOf(codes, _settings.Language));

        CheckBox autoUpdate = new() { Dock = DockStyle.Top, Height = 34, Padding = new Padding(12, 6, 12, 0), Text = Loc.T("dlg_autoupdate"), Checked = _settings.AutoUpdate };

        FlowLayoutPanel panel = new() { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        Button ok = new() { Text = Loc.T("dlg_save"), DialogResult = DialogResult.OK, Width = 110 };
        Button cancel = new() { Text = Loc.T("dlg_cancel"), DialogResult = DialogResult.Cancel, Width = 100 };
        panel.Controls.Add(ok);
        panel.Controls.Add(cancel);
        // Top-docked controls stack so that the last one added sits highest. Adding the checkbox,
        // then the combo, then the label puts the label at the top and the checkbox lowest, with
        // the button panel docked at the bottom.
        dlg.Controls.Add(autoUpdate);
        dlg.Controls.Add(combo);
        dlg.Controls.Add(languageLabel);
        dlg.Controls.Add(panel);
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;

        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        _settings.Language = codes[combo.SelectedIndex];
        _settings.AutoUpdate = autoUpdate.Checked;
        SettingsStore.Save(_settings);
        // The setting keeps "system", while Loc receives the concrete language resolved now. The
        // constructor resolves it the same way on each start.
        Loc.Set(_settings.Language == "system" ? Loc.ResolveSystem() : _settings.Language);
        ApplyLanguage();
    }

    /// <summary>
    /// Shows a modal about box with the application icon, name, version, description and a site
    /// link opened through the shell.
    /// </summary>
    private void ShowAboutDialog()
    {
        using Form dlg = new()
        {
            Text = Loc.T("dlg_about_title"),
            Size = new Size(480, 330),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            Font = this.Font
        };

        FlowLayoutPanel content = new()
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(18, 14, 18, 8), WrapContents = false
        };
        // ToBitmap creates a new bitmap owned by this dialog. It is released after ShowDialog
        // returns.
        PictureBox logo = new() { Image = Icon?.ToBitmap(), Size = new Size(48, 48), SizeMode = PictureBoxSizeMode.StretchImage, Margin = new Padding(0, 0, 0, 10) };
        Label name = new() { Text = "Disk Space Analyzer", Font = new Font(Font.FontFamily, 14f, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        Label version = new() { Text = Loc.F("about_version", UpdateService.CurrentVersion), AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        Label desc = new() { Text = Loc.T("about_desc"), AutoSize = true, MaximumSize = new Size(420, 0), Margin = new Padding(0, 0, 0, 10) };
        Label company = new() { Text = "Disk Space Analyzer by Ellano SelbeNix LLC", AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        LinkLabel site = new() { Text = "https://selbenix.example/", AutoSize = true };
        site.LinkClicked += (_, _) =>
        {
            // Launch failures are swallowed, so a link that cannot open simply does nothing.
            try { Process.Start(new ProcessStartInfo("https://selbenix.example/") { UseShellExecute = true }); } catch { }
        };

        content.Controls.Add(logo);
        content.Controls.Add(name);
        content.Controls.Add(version);
        content.Controls.Add(desc);
        content.Controls.Add(company);
        content.Controls.Add(site);

        FlowLayoutPanel panel = new() { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        Button close = new() { Text = Loc.T("dlg_close"), DialogResult = DialogResult.OK, Width = 100 };
        panel.Controls.Add(close);
        dlg.Controls.Add(content);
        dlg.Controls.Add(panel);
        dlg.AcceptButton = close;
        dlg.ShowDialog(this);
        // The logo bitmap and the title font are this dialog's own, and disposing it does not free them.
        logo.Image?.Dispose();
        name.Font.Dispose();
    }

    /// <summary>
    /// Shows the localized instructions in a read-only, word-wrapped text box inside a resizable
    /// modal window.
    /// </summary>
    private void ShowInstructionsDialog()
    {
        using Form dlg = new()
        {
            Text = Loc.T("dlg_instructions_title"),
            Size = new Size(760, 560),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, ShowInTaskbar = false,
            Font = this.Font
        };

        TextBox box = new()
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Font = new Font("Segoe UI", 9.5f),
            Text = Loc.T("instructions_body")
        };

        FlowLayoutPanel panel = new() { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        Button close = new() { Text = Loc.T("dlg_close"), DialogResult = DialogResult.OK, Width = 100 };
        panel.Controls.Add(close);
        dlg.Controls.Add(box);
        dlg.Controls.Add(panel);
        dlg.AcceptButton = close;
        // Resets the caret once the window is shown, so the text does not appear fully selected
        // when the box first takes focus.
        dlg.Shown += (_, _) => { box.SelectionStart = 0; box.SelectionLength = 0; };
        dlg.ShowDialog(this);
        // The Font created for the box is released after the modal loop ends.
        box.Font.Dispose();
    }
}

/*
 * Checks for a newer release, asks the user, downloads it in a modal progress dialog, verifies its
 * SHA-256 and hands the file to UpdateService to apply and restart, then closes this window. With
 * manual false, the early exits are silent; with manual true, each one shows a message. A
 * downloaded file that fails verification or application is deleted.
 */
namespace DiskSpaceAnalyzer;

public sealed partial class MainForm
{
    private async Task CheckForUpdatesAsync(bool manual)
    {
        ReleaseInfo? rel;
        try
        {
            rel = await UpdateService.FetchReleaseAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            if (manual)
                MessageBox.Show(this, Loc.F("upd_check_fail", ex.Message), Loc.T("upd_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (rel == null)
        {
            if (manual) MessageBox.Show(this, Loc.T("upd_bad_manifest"), Loc.T("upd_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // An unparsable version on either side is treated as up to date. Remote "1.4.0" against
        // local "1.3.2" proceeds, while equal versions stop here.
        if (!Version.TryParse(rel.Version, out Version? remote)
            || !Version.TryParse(UpdateService.CurrentVersion, out Version? local)
            || remote <= local)
        {
            if (manual) MessageBox.Show(this, Loc.F("upd_latest", UpdateService.CurrentVersion), Loc.T("upd_title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        DialogResult answer = MessageBox.Show(this,
            Loc.F("upd_available", rel.Version, UpdateService.CurrentVersion, Format.Size(rel.Size)),
            Loc.T("upd_title"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (answer != DialogResult.Yes) return;

        string? temp = await DownloadWithProgressAsync(rel);
        if (temp == null) return;

        if (!UpdateService.VerifySha256(temp, rel.Sha256))
        {
            TryDelete(temp);
            MessageBox.Show(this, Loc.T("upd_verify_fail"), Loc.T("upd_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            UpdateService.ApplyAndRestart(temp);
            // Close runs only after ApplyAndRestart returns without throwing. A failure leaves the
            // window open and deletes the download.
            Close();
        }
        catch (Exception ex)
        {
            TryDelete(temp);
            MessageBox.Show(this, Loc.F("upd_apply_fail", ex.Message), Loc.T("upd_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Starts the download from the dialog's Shown handler, so it runs inside ShowDialog's modal
    /// loop, and closes the dialog when the download ends. Returns the temporary file path, or null
    /// after a cancel or failure. Only failures show a message.
    /// </summary>
    private async Task<string?> DownloadWithProgressAsync(ReleaseInfo rel)
    {
        using Form dlg = new()
        {
            Text = Loc.T("upd_title"),
            Size = new Size(460, 160),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            Font = this.Font
        };
        Label lbl = new() { Dock = DockStyle.Top, Height = 34, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 12, 0), Text = Loc.F("upd_downloading", 0) };
        ProgressBar bar = new() { Dock = DockStyle.Top, Height = 22, Minimum = 0, Maximum = 100 };
        FlowLayoutPanel panel = new() { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        Button cancel = new() { Text = Loc.T("dlg_cancel"), Width = 100 };
        panel.Controls.Add(cancel);
        dlg.Controls.Add(bar);
        dlg.Controls.Add(lbl);
        dlg.Controls.Add(panel);
        dlg.CancelButton = cancel;

        using CancellationTokenSource cts = new();
        cancel.Click += (_, _) => cts.Cancel();

        string? temp = null;
        Exception? error = null;
        Progress<int> progress = new(p =>
        {
            // A progress report can arrive after the dialog has gone away, so updates stop once it
            // is disposed.
            if (dlg.IsDisposed) return;
            bar.Value = p;
            lbl.Text = Loc.F("upd_downloading", p);
        });
        // Closing the dialog while the download runs cancels it; the dialog closes once it has ended.
        dlg.FormClosing += (_, e) =>
        {
            // temp or error is always set before the Close in Shown's finally, so that close goes
            // through while earlier ones are refused.
            if (temp != null || error != null) return;
            cts.Cancel();
            e.Cancel = true;
        };
        dlg.Shown += async (_, _) =>
        {
            try { temp = await UpdateService.DownloadAsync(rel, progress, cts.Token); }
            catch (Exception ex) { error = ex; }
            finally { dlg.Close(); }
        };
        // ShowDialog blocks here while messages keep pumping, so the awaited download and its
        // progress callbacks continue inside the modal loop.
        dlg.ShowDialog(this);

        if (temp == null)
        {
            // The "is" test also matches subclasses of OperationCanceledException, so a cancelled
            // download returns null without a message.
            if (error is OperationCanceledException) return null;
            MessageBox.Show(this, Loc.F("upd_check_fail", error?.Message ?? "?"), Loc.T("upd_title"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        return temp;
    }

    /// <summary>
    /// Best-effort delete. A failure leaves the temporary file in place.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}

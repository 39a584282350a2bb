/*
 * Builds an in-memory tree of a folder and everything beneath it, adding sizes and file and folder
 * counts upward and tallying files per extension. ScanAsync starts a dedicated background thread
 * that runs Scan and passes its result or exception to the returned task. Scan resolves and checks
 * the root, then ScanDirectory recurses depth-first. Every level shares one ScanState that
 * collects totals, extension statistics, skipped folders and the progress throttle. Folders that
 * cannot be listed are counted and the walk goes on, while cancellation throws out of the whole
 * recursion.
 */
using System.Diagnostics;

namespace DiskSpaceAnalyzer;

/// <summary>
/// Рекурсивный обход диска без ограничения глубины.
/// Обход идёт в выделенном потоке с увеличенным стеком, чтобы не упираться в
/// переполнение стека на очень глубоких деревьях каталогов.
/// </summary>
public static class DiskScanner
{
    /// <summary>
    /// Returns at once, and the task completes when the thread ends; RunContinuationsAsynchronously
    /// keeps awaiting code from running inline on the scan thread inside SetResult or SetException.
    /// </summary>
    public static Task<ScanResult> ScanAsync(string rootPath, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<ScanResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(Scan(rootPath, progress, ct)); }
            catch (Exception ex) { tcs.SetException(ex); }
        }, maxStackSize: 8 * 1024 * 1024) { IsBackground = true, Name = "DiskScan" };
        // The 8 MB stack is set at creation, and IsBackground means an unfinished scan does not
        // keep the process alive on exit.
        thread.Start();
        return tcs.Task;
    }

    /// <summary>
    /// Shared by every ScanDirectory call of one scan and touched only on the scan thread; the
    /// outside world sees it through Progress reports and the final ScanResult.
    /// </summary>
    private sealed class ScanState
    {
        public long Files;
        public long Folders;
        public long Bytes;
        public int Skipped;
        public readonly List<string> SkippedSamples = [];
        public readonly Dictionary<string, ExtStat> Extensions = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, List<ScanNode>> FilesByExt = new(StringComparer.OrdinalIgnoreCase);
        public readonly Stopwatch Watch = Stopwatch.StartNew();
        /// <summary>
        /// Starting at 0 means the first throttled report comes no sooner than 200 ms into the
        /// scan.
        /// </summary>
        public long LastReportMs = 0;
        public IProgress<ScanProgress>? Progress;
    }

    private static ScanResult Scan(string rootPath, IProgress<ScanProgress>? progress, CancellationToken ct)
    {
        // Absolute, so the root node's name and every reported path are full paths.
        rootPath = Path.GetFullPath(rootPath);
        var state = new ScanState { Progress = progress };

        var rootDir = new DirectoryInfo(rootPath);
        if (!rootDir.Exists)
            throw new DirectoryNotFoundException($"Папка не найдена: {rootPath}");

        // Only the root node is named with its full path; descendants get their short names.
        var rootNode = ScanDirectory(rootDir, rootPath, parent: null, state, ct);

        var exts = state.Extensions.Values.OrderByDescending(e => e.Size).ToList();

        state.Watch.Stop();
        // Sent outside the 200 ms throttle, after the watch stops, so the last report always
        // carries the final totals.
        progress?.Report(new ScanProgress(rootPath, state.Files, state.Folders, state.Bytes, state.Watch.Elapsed));

        return new ScanResult
        {
            Root = rootNode,
            Extensions = exts,
            FilesByExt = state.FilesByExt,
            SkippedDirectories = state.Skipped,
            SkippedSamples = state.SkippedSamples,
            Elapsed = state.Watch.Elapsed
        };
    }

    private static ScanNode ScanDirectory(DirectoryInfo dir, string displayName, ScanNode? parent, ScanState state, CancellationToken ct)
    {
        // Cancellation is also checked per file and per subfolder, so a large folder can be left
        // mid-listing.
        ct.ThrowIfCancellationRequested();

        var node = new ScanNode
        {
            Name = displayName,
            Parent = parent,
            IsDirectory = true,
            Children = []
        };
        state.Folders++;

        // Сначала файлы прямо в этой папке.
        bool skipped = false;
        // If listing fails partway, the files already added stay in the node and totals.
        try
        {
            foreach (var fi in dir.EnumerateFiles())
            {
                ct.ThrowIfCancellationRequested();
                long len;
                // A file whose length cannot be read still counts as a file, with size 0.
                try { len = fi.Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { len = 0; }

                var fileNode = new ScanNode
                {
                    Name = fi.Name,
                    Parent = node,
                    IsDirectory = false,
                    Size = len,
                    FileCount = 1
                };
                node.Children!.Add(fileNode);
                node.Size += len;
                node.FileCount += 1;
                state.Files++;
                state.Bytes += len;

                var ext = Path.GetExtension(fi.Name);
                // Extensions are lower-cased, so "Photo.JPG" falls under ".jpg", and files without
                // one share a single label.
                ext = string.IsNullOrEmpty(ext) ? "(без расширения)" : ext.ToLowerInvariant();
                if (!state.Extensions.TryGetValue(ext, out var es))
                {
                    es = new ExtStat { Extension = ext };
                    state.Extensions[ext] = es;
                }
                es.Count++;
                es.Size += len;
                if (!state.FilesByExt.TryGetValue(ext, out var list))
                {
                    list = [];
                    state.FilesByExt[ext] = list;
                }
                // These are the same node objects that sit in the tree, not copies.
                list.Add(fileNode);

                ReportProgress(state, dir.FullName, fi.Name);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // A folder is noted once, even when both its files and its subfolders fail to list, so
            // Skipped counts distinct folders.
            NoteSkipped(state, dir.FullName);
            skipped = true;
        }

        // Затем подпапки — рекурсивно, без ограничения глубины.
        try
        {
            foreach (var sub in dir.EnumerateDirectories())
            {
                ct.ThrowIfCancellationRequested();

                FileAttributes attrs;
                // If attributes cannot be read the entry is treated as a plain directory and
                // scanned.
                try { attrs = sub.Attributes; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { attrs = FileAttributes.Directory; }
                if ((attrs & FileAttributes.ReparsePoint) != 0)
                    continue; // не обходить точки повторной обработки (симлинки/джанкшены) — избегаем циклов

                // Recursion depth equals directory depth, which is why the thread has an enlarged
                // stack.
                var subNode = ScanDirectory(sub, sub.Name, node, state, ct);
                node.Children!.Add(subNode);
                node.Size += subNode.Size;
                node.FileCount += subNode.FileCount;
                // Counts all descendant folders: a child holding two subfolders adds 3 here.
                node.FolderCount += subNode.FolderCount + 1;

                ReportProgress(state, sub.FullName);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Only notes the folder if the file listing did not already do so.
            if (!skipped) NoteSkipped(state, dir.FullName);
        }

        // Сортируем: папки вверху, затем крупные элементы вверху списка.
        node.Children!.Sort((a, b) =>
        {
            // Folders always sort before files, so a 10 KB folder precedes a 1 GB file; within
            // each group larger items come first, and ties are ordered by name, ignoring case.
            if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;
            var cmp = b.Size.CompareTo(a.Size);
            return cmp != 0 ? cmp : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });

        return node;
    }

    private static void NoteSkipped(ScanState state, string path)
    {
        state.Skipped++;
        // Only the first 50 paths are kept as samples, while Skipped keeps counting.
        if (state.SkippedSamples.Count < 50) state.SkippedSamples.Add(path);
    }

    private static void ReportProgress(ScanState state, string dirPath, string? fileName = null)
    {
        var elapsedMs = state.Watch.ElapsedMilliseconds;
        // LastReportMs advances only when a report is actually sent.
        if (elapsedMs - state.LastReportMs < 200 || state.Progress is null) return; // не чаще 5 раз/сек — иначе UI будет захлёбываться
        state.LastReportMs = elapsedMs;
        var current = fileName is null ? dirPath : Path.Combine(dirPath, fileName);
        state.Progress.Report(new ScanProgress(current, state.Files, state.Folders, state.Bytes, state.Watch.Elapsed));
    }
}

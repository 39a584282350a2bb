/*
 * Checks DiskScanner, Format, Loc, SettingsStore and PieChart on their own, mostly without a
 * window. Scans run synchronously through the Scan helper on temporary folders. The pie tests run
 * on the Ui thread and reach private members by reflection. Format tests set the invariant culture
 * so the decimal point is a dot.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using Xunit;

namespace DiskSpaceAnalyzer.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// GetAwaiter().GetResult() blocks and rethrows a fault as its own exception type, not wrapped
    /// in AggregateException.
    /// </summary>
    private static ScanResult Scan(string root, CancellationToken ct = default, IProgress<ScanProgress>? progress = null) =>
        DiskScanner.ScanAsync(root, progress, ct).GetAwaiter().GetResult();

    [Fact]
    public void Scanner_AddsUpSizesCountsAndExtensionsAndOrdersFoldersFirstBySize()
    {
        string root = Folders.Sample();
        List<ScanProgress> reports = [];

        ScanResult result = Scan(root, progress: new Recorder<ScanProgress>(reports));

        // Sample totals: 19502 bytes, 6 files, and 4 folders below the root (music, rock, video,
        // docs).
        Assert.Equal((19502L, 6, 4), (result.Root.Size, result.Root.FileCount, result.Root.FolderCount));
        // Folders come first by size (video 14000, music 5000, docs 500), then the file noext.
        Assert.Equal(["video", "music", "docs", "noext"], result.Root.Children!.Select(c => c.Name));
        // music holds 3000 + 2000 = 5000 bytes in 2 files and one folder, rock.
        Assert.Equal((5000L, 2, 1), (result.Root.Children![1].Size, result.Root.Children[1].FileCount, result.Root.Children[1].FolderCount));
        // Extensions are ordered by total size, from 9000 down to 2 bytes; the file without an
        // extension gets its own entry, here last.
        Assert.Equal([".mp4", ".mkv", ".mp3", ".flac", ".pdf", "(без расширения)"], result.Extensions.Select(x => x.Extension));
        Assert.Equal("y.MKV", Assert.Single(result.FilesByExt[".mkv"]).Name);
        Assert.Equal(Path.Combine(root, "music", "rock", "a.mp3"), result.FilesByExt[".mp3"][0].FullPath);
        // The last report counts 5 folders, one more than Root.FolderCount, and all 19502 bytes.
        Assert.Equal((6L, 5L, 19502L), (reports.Last().Files, reports.Last().Folders, reports.Last().Bytes));
    }

    [Fact]
    public void Scanner_FoldersThatCannotBeListedAreCountedOnceAndTheFirst50Kept()
    {
        // Each of the 55 locked folders holds one file; the open folder holds the only readable 10
        // bytes.
        string root = Folders.Make(Enumerable.Range(0, 55).Select(i => ($"locked{i:00}/f", 1)).Append(("open/f.txt", 10)).ToArray());
        for (int i = 0; i < 55; i++) Folders.Lock(Path.Combine(root, $"locked{i:00}"));

        ScanResult result = Scan(root);

        // Every unreadable folder is counted, but only 50 distinct paths are kept as samples.
        Assert.Equal(55, result.SkippedDirectories);
        Assert.Equal(50, result.SkippedSamples.Distinct().Count());
        Assert.Equal((10L, 1), (result.Root.Size, result.Root.FileCount));
    }

    [Fact]
    public void Scanner_CancelAndMissingFolderFaultTheTask()
    {
        using CancellationTokenSource cancelled = new();
        cancelled.Cancel();

        // A token that is already cancelled stops the scan; a missing root faults with
        // DirectoryNotFoundException.
        Assert.Throws<OperationCanceledException>(() => Scan(Folders.Sample(), cancelled.Token));
        Assert.Throws<DirectoryNotFoundException>(() => Scan(Path.Combine(Folders.Make(), "gone")));
    }

    /// <summary>
    /// Worked cases: 1536 / 1024 = 1.5, shown as 1.50 KB; 153600 / 1024 = 150 needs no decimals;
    /// long.MaxValue is about 8 EiB, shown as 8192 PB since PB is the largest unit; a negative size
    /// shows 0 B.
    /// </summary>
    [Theory]
    [InlineData(-5, "0 B")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.50 KB")]
    [InlineData(15 * 1024 * 1024, "15.0 MB")]
    [InlineData(153600, "150 KB")]
    [InlineData(long.MaxValue, "8192 PB")]
    public void Format_SizeUsesBinaryUnitsAndThreeFigures(long bytes, string expected)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(expected, Format.Size(bytes));
    }

    [Fact]
    public void Format_PercentGuardsAnEmptyTotalAndKeepsThreeFigures()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // A zero total gives 0.00% instead of dividing by zero; 1 of 1000 is 0.1%, written with
        // two decimals to keep three figures.
        Assert.Equal("0.00%", Format.Percent(5, 0));
        Assert.Equal("33.3%", Format.Percent(1, 3));
        Assert.Equal("0.10%", Format.Percent(1, 1000));
        // Totals near long.MaxValue still give 50.0%.
        Assert.Equal("50.0%", Format.Percent(long.MaxValue / 2, long.MaxValue));
    }

    [Fact]
    public void Loc_FallsBackToEnglishForOtherLanguagesAndToTheKeyForUnknownKeys()
    {
        CultureInfo ui = CultureInfo.CurrentUICulture;
        try
        {
            // The system language resolves to ru for a Russian UI culture; German and the
            // invariant culture fall back to en.
            CultureInfo.CurrentUICulture = new CultureInfo("ru-RU");
            Assert.Equal("ru", Loc.ResolveSystem());
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal("en", Loc.ResolveSystem());
            CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
            Assert.Equal("en", Loc.ResolveSystem());
        }
        finally { CultureInfo.CurrentUICulture = ui; }

        // Armenian has its own labels; setting a code without its own table leaves en current.
        Loc.Set("hy");
        Assert.Equal("Արխիվներ", FileCategories.DisplayName("archives"));
        Loc.Set("de");
        Assert.Equal("en", Loc.Current);
        // An unknown key comes back as itself, and F fills the placeholder, here 3.
        Assert.Equal("no_such_key", Loc.T("no_such_key"));
        Assert.Equal("Paths copied: 3.", Loc.F("status_copied_many", 3));
    }

    [Fact]
    public void Settings_RoundTripAndADamagedFileGivesDefaults()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folders.Make());
        // Each value differs from its default, so the round trip shows it was stored.
        SettingsData data = new() { X = 5, W = 1200, SplitMain = 300, Language = "hy", AutoUpdate = false, Recent = ["/a", "/b"] };
        SettingsStore.Save(data);

        SettingsData loaded = SettingsStore.Load();
        Assert.Equal((5, 1200, 300, "hy", false), (loaded.X, loaded.W, loaded.SplitMain, loaded.Language, loaded.AutoUpdate));
        Assert.Equal(["/a", "/b"], loaded.Recent);

        // A truncated file and the literal null both give the defaults: W 0, SplitMain 260,
        // Language system, auto update on, no recent folders.
        foreach (string damaged in new[] { "{ \"W\": ", "null" })
        {
            File.WriteAllText(App.SettingsFile, damaged);
            SettingsData fallback = SettingsStore.Load();
            Assert.Equal((0, 260, "system", true), (fallback.W, fallback.SplitMain, fallback.Language, fallback.AutoUpdate));
            Assert.Empty(fallback.Recent);
        }
    }

    [Fact]
    public void Pie_DropsEmptySlicesAndAClickOpensTheSliceUnderThePointer() => Ui.Run(() =>
    {
        ScanNode big = new() { Name = "big", IsDirectory = true }, small = new() { Name = "small", IsDirectory = true };
        using PieChart pie = new() { Size = new Size(600, 300) };
        List<ScanNode> opened = [];
        pie.SliceClicked += opened.Add;
        // Slices of 60, 0, 30 and 10: the zero slice is dropped, leaving three. Clockwise from the
        // top, big spans 0 to 216 degrees, small 216 to 324, and rest 324 to 360.
        pie.SetSlices([("big", 60, big), ("none", 0, null), ("small", 30, small), ("rest", 10, null)]);
        using (Bitmap bitmap = new(600, 300)) pie.DrawToBitmap(bitmap, new Rectangle(0, 0, 600, 300));

        // The pie is 276 px wide at (12, 12): its top is at (150, 12) and its slices run clockwise from there.
        Click(pie, 160, 30);
        // The centre is (150, 150) and the radius 138. (160, 30) lies about 5 degrees clockwise
        // from the top, in big; (30, 150) lies at 270 degrees, in small.
        Click(pie, 30, 150);
        // (116, 56) lies at about 340 degrees, in rest, which has no node, so no event fires; (5,
        // 5) lies outside the circle.
        Click(pie, 116, 56);
        Click(pie, 5, 5);

        Assert.Equal([big, small], opened);
        IList slices = Slices(pie);
        Assert.Equal(3, slices.Count);
    });

    /// <summary>
    /// Reads the private slice list through IList, since its element type is not reached directly
    /// here.
    /// </summary>
    private static IList Slices(PieChart pie) =>
        (IList)typeof(PieChart).GetField("_slices", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(pie)!;

    /// <summary>
    /// Calls the protected OnMouseClick directly with a left-button click at the given point.
    /// </summary>
    private static void Click(PieChart pie, int x, int y) =>
        typeof(PieChart).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(pie, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);

    [Fact]
    public void Pie_ShowsTheTwelveLargestAndTheRestAsOthers() => Ui.Run(() =>
    {
        using App app = new();
        // 14 files of 100 to 1400 bytes. The twelve largest, f14 down to f03, get their own
        // slices, and f01 + f02 = 300 bytes become Others, with the thirteenth palette colour and
        // no node.
        app.Scan(Folders.Make(Enumerable.Range(1, 14).Select(i => ($"f{i:00}", i * 100)).ToArray()));

        IList slices = Slices(app.Get<PieChart>("_pie"));
        Assert.Equal(13, slices.Count);
        Assert.Equal(new PieChart.Slice("Others", 300, PieChart.Palette[12], null), slices[12]);
        Assert.Equal("f14", ((PieChart.Slice)slices[0]!).Label);
    });
}

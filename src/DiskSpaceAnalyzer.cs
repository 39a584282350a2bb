/*
 * Provides the visual and data pieces of a disk-usage viewer: small shell icons fetched through
 * Win32, a pie-chart control with a legend, the program entry point with global error dialogs, and
 * the tree model of scanned files and folders. Each chart slice can carry a ScanNode, so clicking
 * a slice hands that node back through SliceClicked. The chart must be painted before it can be
 * hit-tested, because painting records the slice angles and the pie bounds that mouse handling
 * reads. A ScanNode builds its path by walking up its Parent chain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DiskSpaceAnalyzer;

// =====================================================================
// App-Icons vom Windows-Shell holen (Ordner-, Laufwerks- und Datei-Symbole)
// =====================================================================
internal static class NativeMethods
{
    /// <summary>
    /// Flag and attribute values passed to SHGetFileInfo; with the use-file-attributes flag the
    /// shell derives the icon from the given attributes and path text instead of reading the file,
    /// so the path need not exist.
    /// </summary>
    private const uint SHGFI_ICON = 0x100;
    private const uint SHGFI_SMALLICON = 0x1;
    private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
    private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

    /// <summary>
    /// Sequential Unicode layout with fixed 260- and 80-character strings mirrors the native
    /// wide-character structure, and Marshal.SizeOf of it is passed as the buffer size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
        out SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    /// <summary>Kleines Shell-Icon des angegebenen Pfades (Klon des Icons).</summary>
    public static Icon GetShellIcon(string path, bool isDirectory, bool useFileAttributes)
    {
        uint flags = SHGFI_ICON | SHGFI_SMALLICON | (useFileAttributes ? SHGFI_USEFILEATTRIBUTES : 0);
        uint attrs = isDirectory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;

        SHFILEINFO info;
        // The return value is not checked; a zero icon handle below is the only failure signal
        // used.
        SHGetFileInfo(path, attrs, out info, (uint)Marshal.SizeOf<SHFILEINFO>(), flags);

        // Falls back to the generic application icon, so callers always get an Icon.
        if (info.hIcon == IntPtr.Zero)
            return SystemIcons.Application;
        // Icon.FromHandle does not own the native handle, so the clone takes its own copy before
        // DestroyIcon releases the shell's handle; skipping DestroyIcon would leak one icon handle
        // per call.
        Icon clone = (Icon)Icon.FromHandle(info.hIcon).Clone();
        DestroyIcon(info.hIcon);
        return clone;
    }
}

// =====================================================================
// Kuchendiagramm (zeichnet Tortendiagramm + Legende)
// =====================================================================
public sealed class PieChart : Control
{
    /// <summary>
    /// Raised only for left clicks on a slice whose Node is not null.
    /// </summary>
    public event Action<ScanNode>? SliceClicked;

    public sealed record Slice(string Label, long Value, Color Color, ScanNode? Node);

    /// <summary>
    /// The 13 colours are reused cyclically, so the 14th slice gets the first colour again.
    /// </summary>
    public static readonly Color[] Palette =
    {
        Color.FromArgb(66, 133, 244), Color.FromArgb(234, 67, 53),   Color.FromArgb(251, 188, 5),
        Color.FromArgb(52, 168, 83),  Color.FromArgb(171, 71, 188),  Color.FromArgb(255, 112, 67),
        Color.FromArgb(0, 172, 193),  Color.FromArgb(124, 179, 66),  Color.FromArgb(240, 98, 146),
        Color.FromArgb(92, 107, 192), Color.FromArgb(0, 137, 123),   Color.FromArgb(161, 136, 127),
        Color.FromArgb(120, 144, 156),
    };

    private readonly List<Slice> _slices = new();
    /// <summary>
    /// Rebuilt on every paint with each slice's start angle and sweep in degrees; HitTest reads it,
    /// so it stays empty until the first paint.
    /// </summary>
    private readonly List<(float Start, float Sweep, Slice Slice)> _arcs = new();
    private readonly ToolTip _tip = new() { ShowAlways = true };
    private long _total = 0;
    private Rectangle _pieRect;
    private Slice? _hovered;

    public PieChart()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = SystemColors.Window;
        Font = new Font("Segoe UI", 9f);
        Cursor = Cursors.Default;
    }

    /// <summary>
    /// Non-positive values are dropped, and the colour index advances only for kept slices.
    /// Example: values 5, 0, 3 give two slices coloured Palette[0] and Palette[1], with a total of
    /// 8.
    /// </summary>
    public void SetSlices(IEnumerable<(string Label, long Value, ScanNode? Node)> items)
    {
        _slices.Clear();
        _arcs.Clear();
        _hovered = null;
        int i = 0;
        foreach (var (label, value, node) in items)
        {
            if (value <= 0) continue;
            _slices.Add(new Slice(label, value, Palette[i % Palette.Length], node));
            i++;
        }
        _total = _slices.Sum(s => s.Value);
        Invalidate();
    }

    public void Clear()
    {
        _slices.Clear();
        _arcs.Clear();
        _total = 0;
        _hovered = null;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        _arcs.Clear();
        _pieRect = Rectangle.Empty;

        // With nothing to draw, _pieRect stays empty, so HitTest returns null for every point.
        if (_slices.Count == 0 || _total <= 0)
        {
            using var brush = new SolidBrush(Color.FromArgb(120, 120, 120));
            string msg = Loc.T("pie_empty");
            SizeF sz = g.MeasureString(msg, Font);
            g.DrawString(msg, Font, brush, (Width - sz.Width) / 2f, (Height - sz.Height) / 2f);
            return;
        }

        // Legend rows are at least 18 pixels high, or the font height plus 4 if that is larger.
        int rowH = Math.Max(Font.Height + 4, 18);
        Rectangle pie, legend;
        // Wide layout: for 800×400 the pie side is min(376, 580) = 376 at (12, (400−376)/2 = 12),
        // and the legend starts at x = 404 with width 800 − 388 − 24 = 388.
        if (Width >= 480)
        {
            // Diagramm links, Legende rechts daneben.
            int size = Math.Min(Height - 24, Width - 190 - 30);
            size = Math.Max(size, 40);
            pie = new Rectangle(12, (Height - size) / 2, size, size);
            legend = new Rectangle(pie.Right + 16, 8, Width - pie.Right - 24, Height - 16);
        }
        else
        {
            // Narrow layout stacks the legend under the pie: for 300×500 the side is min(276, 240)
            // = 240, the pie sits at (30, 8), and the legend starts at y = 256 with height 238.
            int size = Math.Min(Width - 24, (Height - 20) / 2);
            size = Math.Max(size, 40);
            pie = new Rectangle((Width - size) / 2, 8, size, size);
            legend = new Rectangle(10, pie.Bottom + 8, Width - 20, Height - pie.Bottom - 14);
        }
        _pieRect = pie;

        // GDI+ measures angles clockwise from three o'clock, so −90 starts the first slice at
        // twelve o'clock. A value of 2 out of 8 sweeps 90 degrees.
        float start = -90f;
        for (int i = 0; i < _slices.Count; i++)
        {
            Slice s = _slices[i];
            float sweep = (float)(360.0 * s.Value / _total);
            bool hot = ReferenceEquals(s, _hovered);
            // Segment beim Überfahren leicht vergrößern.
            Rectangle r = hot ? Rectangle.Inflate(pie, 3, 3) : pie;
            using (var brush = new SolidBrush(hot ? ControlPaint.Light(s.Color, 0.25f) : s.Color))
            {
                // A lone slice is filled as a full ellipse, and the separator pass below skips it.
                if (_slices.Count == 1) g.FillEllipse(brush, r); else g.FillPie(brush, r, start, sweep);
            }
            _arcs.Add((start, sweep, s));
            start += sweep;
        }
        // White borders are drawn in a second pass after all fills so that neighbouring fills
        // cannot cover them; they use the normal pie rectangle, not the enlarged hover one.
        using (var pen = new Pen(Color.White, 1.5f))
        {
            start = -90f;
            foreach (Slice s in _slices)
            {
                float sweep = (float)(360.0 * s.Value / _total);
                if (_slices.Count > 1) g.DrawPie(pen, pie, start, sweep);
                start += sweep;
            }
        }

        // Legende
        int y = legend.Top;
        using var textBrush = new SolidBrush(Color.FromArgb(40, 40, 40));
        using var sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        foreach (Slice s in _slices)
        {
            // Stops when the next row would pass the legend bottom by more than 2 pixels; later
            // slices then get no legend line.
            if (y + rowH > legend.Bottom + 2) break;
            using (var box = new SolidBrush(s.Color))
                g.FillRectangle(box, legend.Left, y + 3, 11, 11);
            string line = $"{s.Label} — {Format.Size(s.Value)} ({Format.Percent(s.Value, _total)})";
            g.DrawString(line, Font, textBrush,
                new RectangleF(legend.Left + 17, y, legend.Width - 17, rowH), sf);
            y += rowH;
        }
    }

    /// <summary>
    /// Rejects points outside the pie's bounding square, then points farther than the radius plus 4
    /// pixels from the centre, before matching the angle.
    /// </summary>
    private Slice? HitTest(Point p)
    {
        if (_pieRect.IsEmpty || !_pieRect.Contains(p)) return null;
        float cx = _pieRect.X + _pieRect.Width / 2f, cy = _pieRect.Y + _pieRect.Height / 2f;
        double dx = p.X - cx, dy = p.Y - cy;
        if (dx * dx + dy * dy > (_pieRect.Width / 2f + 4) * (_pieRect.Width / 2f + 4)) return null;

        // Winkel des Anklickpunkts, normalisiert auf den bei -90° beginnenden Bereich.
        double ang = Math.Atan2(dy, dx) * 180.0 / Math.PI;
        // Atan2 yields −180 to 180 degrees, clockwise because screen y grows downward; adding 360
        // below −90 maps this onto the drawn range −90 to 270. Example: a point up and to the left
        // gives −135, which becomes 225.
        if (ang < -90) ang += 360;
        float angle = (float)ang;
        foreach (var (start, sweep, s) in _arcs)
        {
            if (angle >= start && angle < start + sweep) return s;
        }
        // Catches angles that no recorded range covers, such as when float sweeps add up to just
        // under 270, by giving them to the last slice.
        return _arcs.Count > 0 ? _arcs[^1].Slice : null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Slice? s = HitTest(e.Location);
        // Cursor, tooltip and repaint are updated only when the hovered slice changes, not on
        // every mouse move.
        if (!ReferenceEquals(s, _hovered))
        {
            _hovered = s;
            // The hand cursor appears only when a click would raise SliceClicked.
            Cursor = s?.Node is not null ? Cursors.Hand : Cursors.Default;
            _tip.SetToolTip(this, s is null ? "" : $"{s.Label}\n{Format.Size(s.Value)} ({Format.Percent(s.Value, _total)})" + (s.Node is not null ? "\n" + Loc.T("pie_click") : ""));
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hovered is not null) { _hovered = null; Cursor = Cursors.Default; _tip.SetToolTip(this, ""); Invalidate(); }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        Slice? s = HitTest(e.Location);
        if (s?.Node is not null) SliceClicked?.Invoke(s.Node);
    }
}

// =====================================================================
// Programm-Einstieg
// =====================================================================
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to ThreadException so the message box appears;
        // the AppDomain handler covers exceptions on other threads, where a non-Exception object
        // becomes null and is shown as "?".
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ShowFatal(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ShowFatal(e.ExceptionObject as Exception);
        Application.Run(new MainForm());
    }

    private static void ShowFatal(Exception? ex)
        => MessageBox.Show(Loc.F("err_unexpected", ex?.Message ?? "?"),
            "Disk Space Analyzer", MessageBoxButtons.OK, MessageBoxIcon.Error);
}

// =====================================================================
// Scan-Datenmodell
// =====================================================================
public sealed class ScanNode
{
    /// <summary>
    /// Name and Parent are init-only, so a folder's cached path cannot become stale. Size and the
    /// counts can be set after construction.
    /// </summary>
    public required string Name { get; init; }
    public ScanNode? Parent { get; init; }
    public bool IsDirectory { get; init; }
    public long Size { get; set; }
    public int FileCount { get; set; }
    public int FolderCount { get; set; }
    public List<ScanNode>? Children { get; set; }

    /// <summary>Vollständiger Pfad; bei Ordnern wird er nach dem ersten Abruf zwischengespeichert.</summary>
    public string FullPath
    {
        get
        {
            // A root node returns its Name unchanged, so a root's Name is expected to be a
            // complete path.
            if (Parent is null) return Name;
            if (IsDirectory)
                return _cachedPath ??= Path.Combine(Parent.FullPath, Name);
            // File paths are not cached and are rebuilt through the parent chain on each call,
            // although the parent folders reuse their cached paths.
            return Path.Combine(Parent.FullPath, Name);
        }
    }

    private string? _cachedPath;
}

public sealed class ExtStat
{
    public required string Extension { get; init; }
    public long Count { get; set; }
    public long Size { get; set; }
}

/// <summary>
/// A single progress snapshot: running totals of files, folders and bytes, the path currently being
/// processed, and the time elapsed so far.
/// </summary>
public sealed record ScanProgress(string CurrentPath, long Files, long Folders, long Bytes, TimeSpan Elapsed);

public sealed class ScanResult
{
    public required ScanNode Root { get; init; }
    public required IReadOnlyList<ExtStat> Extensions { get; init; }
    public required IReadOnlyDictionary<string, List<ScanNode>> FilesByExt { get; init; }
    /// <summary>
    /// The number of directories skipped during the scan; SkippedSamples holds example paths of
    /// them.
    /// </summary>
    public required int SkippedDirectories { get; init; }
    public required IReadOnlyList<string> SkippedSamples { get; init; }
    public required TimeSpan Elapsed { get; init; }
}

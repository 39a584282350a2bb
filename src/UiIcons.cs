/*
 * Produces 16×16 toolbar icons by drawing simple shapes in code. Each public method hands a paint
 * callback to Draw, which creates a new antialiased bitmap, runs the callback on it and returns
 * it. Every call therefore yields a separate bitmap for the caller to hold and dispose. The pens,
 * brushes and fonts made inside a callback are disposed when it returns.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DiskSpaceAnalyzer;

/// <summary>
/// Иконки панели инструментов, нарисованные программно (16×16).
/// </summary>
internal static class UiIcons
{
    public static Image Analyze() => Draw(g =>
    {
        // Лупа с сегментом диаграммы внутри.
        using var pen = new Pen(Color.FromArgb(30, 110, 200), 2f);
        // The lens circle spans 2 to 10.5, and the handle runs from its lower-right edge to the
        // corner at 14,14.
        g.DrawEllipse(pen, 2, 2, 8.5f, 8.5f);
        g.DrawLine(pen, 9.5f, 9.5f, 14, 14);
        using var fill = new SolidBrush(Color.FromArgb(120, 180, 235));
        // Starts at the top (-90°) and sweeps 120° clockwise inside the lens.
        g.FillPie(fill, 3, 3, 6.5f, 6.5f, -90, 120);
    });

    public static Image Stop() => Draw(g =>
    {
        using var brush = new SolidBrush(Color.FromArgb(200, 60, 50));
        g.FillRectangle(brush, 3, 3, 10, 10);
    });

    public static Image Back() => Draw(g =>
    {
        // Стрелка влево.
        using var brush = new SolidBrush(Color.FromArgb(30, 110, 200));
        // The triangle's tip sits at x=3, and the shaft from x=8 to 14 overlaps its base at x=9 so
        // the arrow reads as one shape.
        g.FillPolygon(brush, new PointF[] { new(9, 2), new(3, 8), new(9, 14) });
        g.FillRectangle(brush, 8, 6.5f, 6, 3);
    });

    public static Image Folder() => Draw(g =>
    {
        using var brush = new SolidBrush(Color.FromArgb(240, 195, 80));
        using var pen = new Pen(Color.FromArgb(170, 130, 40), 1f);
        g.FillRectangle(brush, 1, 5, 14, 9);
        // The outline uses width and height one less than the fill because a GDI+ rectangle
        // outline reaches one pixel past its width, so both end at the same edge.
        g.DrawRectangle(pen, 1, 5, 13, 8);
        g.FillRectangle(brush, 1, 3, 6, 3);
        g.DrawRectangle(pen, 1, 3, 5, 2);
    });

    public static Image Cmd() => Draw(g =>
    {
        using var bg = new SolidBrush(Color.FromArgb(40, 40, 40));
        g.FillRectangle(bg, 1, 2, 14, 12);
        using var font = new Font("Consolas", 7f, FontStyle.Bold);
        using var fg = new SolidBrush(Color.White);
        g.DrawString(">_", font, fg, 1.5f, 3.5f);
    });

    public static Image Properties() => Draw(g =>
    {
        using var white = new SolidBrush(Color.White);
        using var line = new Pen(Color.FromArgb(30, 110, 200), 1.4f);
        using var border = new Pen(Color.FromArgb(120, 120, 120));
        g.FillRectangle(white, 3, 1, 10, 14);
        g.DrawRectangle(border, 3, 1, 9, 13);
        g.DrawLine(line, 5, 5, 11, 5);
        g.DrawLine(line, 5, 8, 11, 8);
        g.DrawLine(line, 5, 11, 9, 11);
    });

    public static Image Delete() => Draw(g =>
    {
        using var brush = new SolidBrush(Color.FromArgb(200, 60, 50));
        using var pen = new Pen(Color.FromArgb(200, 60, 50), 1.6f);
        g.FillRectangle(brush, 6, 1, 4, 2);
        g.DrawLine(pen, 2, 4, 14, 4);
        g.DrawRectangle(pen, 4, 5, 8, 9);
        g.DrawLine(pen, 6.5f, 7, 6.5f, 12);
        g.DrawLine(pen, 9.5f, 7, 9.5f, 12);
    });

    public static Image Up() => Draw(g =>
    {
        using var brush = new SolidBrush(Color.FromArgb(30, 110, 200));
        // The triangle points up from y=2, and the shaft from y=7 to 14 overlaps its base at y=8.
        g.FillPolygon(brush, new PointF[] { new(8, 2), new(2, 8), new(14, 8) });
        g.FillRectangle(brush, 6.5f, 7, 3, 7);
    });

    public static Image Settings() => Draw(g =>
    {
        using var pen = new Pen(Color.FromArgb(90, 90, 90), 2.2f);
        g.DrawEllipse(pen, 4.5f, 4.5f, 7, 7);
        using var tooth = new SolidBrush(Color.FromArgb(90, 90, 90));
        for (var i = 0; i < 8; i++)
        {
            // Eight teeth, one every 45°, centered on a radius of 6.4 around 8,8: i=0 gives
            // 14.4,8, so that tooth covers x 13 to 15.8.
            var a = i * Math.PI / 4;
            var cx = 8 + (float)Math.Cos(a) * 6.4f;
            var cy = 8 + (float)Math.Sin(a) * 6.4f;
            g.FillRectangle(tooth, cx - 1.4f, cy - 1.4f, 2.8f, 2.8f);
        }
    });

    public static Image Help() => Draw(g =>
    {
        using var brush = new SolidBrush(Color.FromArgb(30, 110, 200));
        g.FillEllipse(brush, 1, 1, 14, 14);
        using var font = new Font("Segoe UI", 9f, FontStyle.Bold);
        using var fg = new SolidBrush(Color.White);
        // The offsets place the glyph by hand inside the 14-pixel circle.
        g.DrawString("?", font, fg, 4.6f, 1.6f);
    });

    private static Bitmap Draw(Action<Graphics> paint)
    {
        // A new bitmap starts fully transparent, so only the painted shapes show on the toolbar.
        var bmp = new Bitmap(16, 16);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        paint(g);
        return bmp;
    }
}

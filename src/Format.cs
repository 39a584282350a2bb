/*
 * Turns byte counts, ratios and counts into display strings.
 */
namespace DiskSpaceAnalyzer;

public static class Format
{
    public static string Size(long bytes)
    {
        if (bytes < 0) bytes = 0;
        const int k = 1024;
        if (bytes < k) return bytes + " B";
        string[] units = ["KB", "MB", "GB", "TB", "PB"];
        double v = bytes;
        int unit = -1;
        // Divides by 1024 until below 1024 or at PB: 1,572,864 gives 1.5, shown "1.50 MB"; 150,000
        // gives 146.48, shown "146 KB".
        while (v >= k && unit < units.Length - 1)
        {
            v /= k;
            unit++;
        }
        return v.ToString(v >= 100 ? "0" : v >= 10 ? "0.0" : "0.00") + " " + units[unit];
    }

    public static string Percent(long part, long total)
    {
        // A zero or negative total yields "0.00%" rather than a division by zero.
        if (total <= 0) return "0.00%";
        var pct = part * 100.0 / total;
        return (pct >= 10 ? pct.ToString("0.0") : pct.ToString("0.00")) + "%";
    }

    public static string Count(long n) => n.ToString("N0");
}

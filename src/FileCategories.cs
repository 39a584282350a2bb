namespace DiskSpaceAnalyzer;

/// <summary>
/// Categories of the File types tab. Extensions are lower case with the dot, as DiskScanner files
/// them; "all" has none, since it takes no filter.
/// </summary>
public static class FileCategories
{
    public static readonly string[] AllKeys = ["all", "video", "music", "docs", "images", "archives"];

    private static readonly Dictionary<string, string[]> Extensions = new()
    {
        ["video"] = [".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".mpg", ".mpeg", ".3gp", ".vob", ".ts"],
        ["music"] = [".mp3", ".wav", ".flac", ".aac", ".ogg", ".oga", ".wma", ".m4a", ".opus", ".aiff", ".mid", ".midi"],
        ["docs"] = [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp", ".rtf", ".txt", ".csv", ".md", ".epub", ".djvu"],
        ["images"] = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".svg", ".ico", ".heic", ".psd", ".raw"],
        ["archives"] = [".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".cab", ".iso", ".zst"],
    };

    // Надпись категории на текущем языке.
    public static string DisplayName(string key) => Loc.T("cat_" + key);

    public static IReadOnlyList<string> ExtensionsOf(string category) =>
        Extensions.TryGetValue(category, out var exts) ? exts : [];
}

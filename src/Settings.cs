/*
 * Keeps window layout, splitter positions, language, the auto-update flag and recent paths as
 * indented JSON in a settings.json under the user's local application data folder. Load falls back
 * to defaults when the file is missing, unreadable or malformed, and Save creates the folder first
 * and drops any failure silently.
 */
using System.Text.Json;

namespace DiskSpaceAnalyzer;

public sealed class SettingsData
{
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; }
    public int H { get; set; }
    public bool Maximized { get; set; }
    /// <summary>
    /// Initial values act as defaults whenever the JSON lacks the property.
    /// </summary>
    public int SplitMain { get; set; } = 260;
    public int SplitRight { get; set; } = 380;
    public string Language { get; set; } = "system";
    public bool AutoUpdate { get; set; } = true;
    public List<string> Recent { get; set; } = [];
}

public static class SettingsStore
{
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskSpaceAnalyzerClone");
            return Path.Combine(dir, "settings.json");
        }
    }

    public static SettingsData Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<SettingsData>(File.ReadAllText(FilePath)) ?? new SettingsData();
        }
        catch { /* повреждённый файл — просто берём дефолты */ }
        return new SettingsData();
    }

    public static void Save(SettingsData data)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* настройки — не критично */ }
    }
}

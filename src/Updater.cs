using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DiskSpaceAnalyzer;

/// <summary>Описание доступного обновления из подписанного манифеста.</summary>
public sealed record ReleaseInfo(string Version, string Url, string Sha256, long Size);

/// <summary>
/// Автообновление по манифесту, подписанному ECDSA P-256.
/// Публичный ключ вшит в код.
/// Скачанный бинарник перед установкой проверяется по SHA-256 из подписанного манифеста.
/// </summary>
/// <remarks>
/// latest.json хранит в Payload байты манифеста (base64), а в Signature — подпись этих байтов
/// в формате DSASignatureFormat.Rfc3279DerSequence. JSON внутри Payload разбирается только
/// после проверки подписи.
/// </remarks>
public static class UpdateService
{
    public const string ManifestUrl = "https://updates.example/ver/diskspaceanalyzer/latest.json";

    private static readonly byte[] PublicKey = Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE5BAGFNoxcp44crVxXdJ3j5Qug5OvtPEfIG+YneWMXmJrn0KSJUp+SlkjgtrTGuS+7jnEw1PDrZgCjnIa0in6nA==");

    public static string CurrentVersion =>
        (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>Скачивает манифест и проверяет подпись. null — подпись не сошлась или URL посторонний.</summary>
    public static async Task<ReleaseInfo?> FetchReleaseAsync(CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoStore = true };
        using var resp = await http.GetAsync(ManifestUrl, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // Payload stays as raw bytes, since the signature covers exactly these bytes and not a
        // re-serialised JSON.
        var payloadBytes = Convert.FromBase64String(doc.RootElement.GetProperty("Payload").GetString()!);
        var signature = Convert.FromBase64String(doc.RootElement.GetProperty("Signature").GetString()!);

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(PublicKey, out _);
        // The DER format must match how the manifest was signed; a raw r||s signature would fail
        // here.
        if (!ecdsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            return null;   // подпись не сошлась — не используем манифест вообще

        // Manifest fields are only trusted after the signature check above.
        using var p = JsonDocument.Parse(payloadBytes);
        var r = p.RootElement;
        var version = r.GetProperty("Version").GetString()!;
        var url = r.GetProperty("URL").GetString()!;
        var sha = r.GetProperty("SHA256").GetString()!;
        var size = r.GetProperty("Size").GetInt64();

        // Even a validly signed manifest must point under the fixed update path, and the file name
        // must match the signed version.
        if (!url.StartsWith("https://updates.example/ver/diskspaceanalyzer/", StringComparison.OrdinalIgnoreCase)
            || !url.EndsWith($"DiskSpaceAnalyzer-{version}.exe", StringComparison.OrdinalIgnoreCase))
            return null;   // подпись есть, но URL посторонний — клиент такой маршрут не принимает

        return new ReleaseInfo(version, url, sha, size);
    }

    public static async Task<string> DownloadAsync(ReleaseInfo rel, IProgress<int> progress, CancellationToken ct)
    {
        var temp = Path.Combine(Path.GetTempPath(), $"DiskSpaceAnalyzer-update-{rel.Version}.exe");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        using var resp = await http.GetAsync(rel.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Falls back to the signed Size when the server sends no Content-Length; with neither, no
        // progress is reported.
        var total = resp.Content.Headers.ContentLength ?? rel.Size;
        using var src = await resp.Content.ReadAsStreamAsync(ct);
        using var dst = System.IO.File.Create(temp);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            read += n;
            // Example: read 40 MB of 80 MB gives 50; the clamp keeps it in 0–100 if more bytes
            // arrive than expected.
            if (total > 0) progress.Report((int)Math.Clamp(read * 100 / total, 0, 100));
        }
        return temp;
    }

    public static bool VerifySha256(string path, string expected)
    {
        using var fs = System.IO.File.OpenRead(path);
        var hash = SHA256.HashData(fs);
        // Hex comparison ignores case, so the manifest may use upper- or lower-case digits.
        return string.Equals(Convert.ToHexString(hash), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Обновляет запущенный exe через переименование (Windows позволяет переименовать файл
    /// работающего процесса), ставит на его место новый и запускает заново.
    /// </summary>
    public static void ApplyAndRestart(string newExe)
    {
        var current = Environment.ProcessPath!;
        var old = current + ".old";
        // A leftover .old from a previous update would make the next Move fail, so it is removed
        // first.
        if (System.IO.File.Exists(old)) System.IO.File.Delete(old);
        System.IO.File.Move(current, old);   // разрешено, даже пока exe запущен
        // If placing the new exe fails, the old one is moved back so the app stays launchable.
        try { System.IO.File.Move(newExe, current); }
        catch { System.IO.File.Move(old, current); throw; }   // откат, если не удалось поставить

        // Starts the new exe; the caller is still responsible for ending the current process.
        Process.Start(new ProcessStartInfo(current) { UseShellExecute = true });
    }
}

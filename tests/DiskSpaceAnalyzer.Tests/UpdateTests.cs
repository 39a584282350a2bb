/*
 * Exercises UpdateService and the form's update flow against the server for the folder named by
 * UPDATE_SITE. Tests write latest.json or a release file there and sign manifests with freshly
 * made P-256 keys through BouncyCastle. They check how bad signatures, malformed manifests,
 * cancelled downloads and digests are handled. Each test replaces the served files, so the tests
 * rely on running one at a time.
 */
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace DiskSpaceAnalyzer.Tests;

/// <summary>
/// Check for updates against the update server stand-in, which serves the folder named by
/// UPDATE_SITE (the test command starts it).
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// It is read when the class is first used, so a missing variable fails every test here with
    /// this message.
    /// </summary>
    private static readonly string Site = Environment.GetEnvironmentVariable("UPDATE_SITE")
        ?? throw new InvalidOperationException("UPDATE_SITE is not set: run the tests through tests/run.sh");

    /// <summary>
    /// The file name at the end of this URL matches the release file that the download tests write
    /// to the served folder.
    /// </summary>
    private const string ReleaseUrl = "https://updates.example/ver/diskspaceanalyzer/DiskSpaceAnalyzer-9.9.9.exe";

    private static AsymmetricCipherKeyPair NewKey()
    {
        IAsymmetricCipherKeyPairGenerator generator = GeneratorUtilities.GetKeyPairGenerator("ECDSA");
        // X9 prime256v1 is the P-256 curve.
        generator.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    private static byte[] Sign(AsymmetricKeyParameter key, byte[] data)
    {
        // Produces the DER sequence form, the one format ECDsa.VerifyData accepts here.
        ISigner signer = SignerUtilities.GetSigner("SHA-256withECDSA");
        signer.Init(true, key);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    private static void Publish(string manifest) => File.WriteAllText(Path.Combine(Site, "latest.json"), manifest);

    /// <summary>
    /// Doubled braces are literal braces of the interpolated string; the digest "00" and size 1
    /// only fill the manifest's fields.
    /// </summary>
    private static byte[] Payload() => Encoding.UTF8.GetBytes(
        $"{{\"Version\":\"9.9.9\",\"URL\":\"{ReleaseUrl}\",\"SHA256\":\"00\",\"Size\":1}}");

    [Fact]
    public void CheckForUpdates_RefusesAManifestSignedByAnotherKey() => Ui.Run(() =>
    {
        byte[] payload = Payload();
        // Signed with a freshly made key that the program does not check against, so the manifest
        // must be refused.
        Publish($"{{\"Payload\":\"{Convert.ToBase64String(payload)}\",\"Signature\":\"{Convert.ToBase64String(Sign(NewKey().Private, payload))}\"}}");
        using App app = new();

        // The check is awaited by pumping messages while its error box is closed.
        string message = App.Answer(() => App.Wait((Task)app.Call("CheckForUpdatesAsync", true)!), App.Close);

        Assert.Contains(Loc.T("upd_bad_manifest"), message);
    });

    [Fact]
    public void DownloadDialog_ClosingItCancelsTheDownloadAndShowsNoFailure() => Ui.Run(() =>
    {
        // SetLength sizes the file to 1 GiB without writing data, so the download cannot finish
        // before the dialog is closed.
        using (FileStream release = File.Create(Path.Combine(Site, "DiskSpaceAnalyzer-9.9.9.exe"))) release.SetLength(1L << 30);
        using App app = new();
        Task<string?>? download = null;

        string shown = App.Answer(() => download = (Task<string?>)app.Call("DownloadWithProgressAsync", new ReleaseInfo("9.9.9", ReleaseUrl, "00", 1L << 30))!, dialog =>
        {
            ProgressBar? bar = dialog.Controls.OfType<ProgressBar>().SingleOrDefault();
            // Waits until the bar moves or the dialog hides, then closes the dialog to cancel.
            App.Wait(() => bar?.Value != 0 || !dialog.Visible);
            dialog.Close();
        });

        Assert.True(download!.IsCompleted);
        // Cancelling yields null instead of a file path, and no failure message appears.
        Assert.Null(download.Result);
        Assert.DoesNotContain(Loc.F("upd_check_fail", ""), shown);
    });

    [Fact]
    public void FetchRelease_ManifestThatIsNotValidFails() => Ui.Run(() =>
    {
        // A manifest without a signature field fails with KeyNotFoundException; text that is not
        // JSON fails in the JSON parser.
        Publish("{\"Payload\":\"e30=\"}");
        Assert.Throws<KeyNotFoundException>(() => App.Wait(UpdateService.FetchReleaseAsync(CancellationToken.None)));

        Publish("<html>not a manifest</html>");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => App.Wait(UpdateService.FetchReleaseAsync(CancellationToken.None)));
    });

    [Fact]
    public void SignatureCheck_PassesOnlyTheSignedBytesUnderTheMatchingKey()
    {
        AsymmetricCipherKeyPair key = NewKey();
        byte[] payload = Payload();
        byte[] signature = Sign(key.Private, payload);
        using ECDsa ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key.Public).GetDerEncoded(), out _);

        Assert.True(ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        // Flipping one bit of the payload makes the same signature fail.
        payload[0] ^= 1;
        Assert.False(ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }

    [Fact]
    public void Download_ReachesFullProgressAndTheDigestIsChecked() => Ui.Run(() =>
    {
        byte[] release = new byte[300_000];
        // Seed 7 keeps the bytes the same from run to run.
        new Random(7).NextBytes(release);
        File.WriteAllBytes(Path.Combine(Site, "DiskSpaceAnalyzer-9.9.9.exe"), release);
        string digest;
        // The digest is upper-case hex without dashes; the check below passes it in lower case, so
        // the comparison ignores case.
        using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(release)).Replace("-", "");
        List<int> progress = [];

        Task<string> download = UpdateService.DownloadAsync(new ReleaseInfo("9.9.9", ReleaseUrl, digest, release.Length), new Recorder<int>(progress), CancellationToken.None);
        App.Wait(download);
        string file = download.Result;

        Assert.Equal(release, File.ReadAllBytes(file));
        // A complete download ends with a progress report of 100.
        Assert.Equal(100, progress.Last());
        Assert.True(UpdateService.VerifySha256(file, digest.ToLowerInvariant()));
        // Sixty-four zeros, a well-formed but wrong digest, fail the check.
        Assert.False(UpdateService.VerifySha256(file, new string('0', 64)));
    });
}

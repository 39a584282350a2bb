using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace DiskSpaceAnalyzer;

/// <summary>
/// What .NET 6+ gives the program and .NET Framework 4.8 lacks, kept beside the program's own files.
/// </summary>
internal static class ApplicationConfiguration
{
    // On .NET 6+ the Windows Forms generator writes this class; on net48 its Initialize() comes down
    // to these two calls.
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class FormsCompat
{
    // .NET Framework has neither a placeholder text nor a dialog title option: both are accepted and ignored.
    extension(TextBox box)
    {
        public string PlaceholderText { set { } }
    }

    extension(FolderBrowserDialog dialog)
    {
        public bool UseDescriptionForTitle { set { } }
    }
}

public enum DSASignatureFormat
{
    Rfc3279DerSequence,
}

/// <summary>
/// ECDSA signature check for the update manifest. Mono has no ECDSA, so the key and the DER signature
/// are handled by BouncyCastle; UpdateService uses this class through its usual names.
/// </summary>
public sealed class ECDsa : IDisposable
{
    private AsymmetricKeyParameter? _key;

    public static ECDsa Create() => new();

    public void ImportSubjectPublicKeyInfo(byte[] source, out int bytesRead)
    {
        _key = PublicKeyFactory.CreateKey(source);
        bytesRead = source.Length;
    }

    // Only the DER sequence form is written by the manifest's signer, so it is the one format here.
    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
    {
        ISigner signer = SignerUtilities.GetSigner(hashAlgorithm.Name + "withECDSA");
        signer.Init(false, _key);
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }

    public void Dispose() { }
}

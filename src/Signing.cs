using System.Security.Cryptography;

namespace SpaceMMO.Launcher;

/// <summary>
/// What has to be true of a manifest before anything is downloaded because
/// of it: it must carry a signature made by one of the embedded keys.
/// </summary>
public static class Signing
{
    /// <summary>
    /// The environment variable the server's private signing key is given in.
    /// </summary>
    public const string KeyVariable = "PRINOZA_SIGNING_KEY";

    /// <summary>
    /// The keys a manifest may be signed with, kept in the launcher rather
    /// than arriving over the network: a compromised server must not be able
    /// to claim a key as one of its own.
    /// </summary>
    public static readonly string[] PublicKeys =
    [
        // The key the server signs with today.
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE+TVjq53RxD0QXm22/qf7A9SXe5SlJBlALsCrgba90cqdlUM5XSNRETrJFHIvylmXVIQjWMiYcfHh5Nh7UypQBg==",
        // The spare, ready for the day the running one has to be replaced.
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEqkLl9UTiYAnytjWX34OVKHHGI3kAAhS1p/leAvQLuvcDrfZdv6EN1Biy5CIAh6QWggs8WJ+MtWgrbNEhrGG6Zw==",
    ];

    /// <summary>What an asset's hash is identified by: its own SHA-256, as
    /// lower-case hex.</summary>
    public static string HashOf(ReadOnlySpan<byte> data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>The path a manifest's signature is fetched from, by the
    /// manifest's own content hash, so a signature can be checked before the
    /// document it signs is parsed.</summary>
    public static string SigPath(ReadOnlySpan<byte> manifest) => "sigs/" + HashOf(manifest) + ".sig";

    /// <summary>
    /// True when <paramref name="data"/> was signed by one of the embedded
    /// keys. A bad key in the list is skipped rather than taken as
    /// unverifiable, so keeping a spare publicly beside the real one is safe.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> data, string signature) =>
        Verify(data, signature, PublicKeys);

    public static bool Verify(ReadOnlySpan<byte> data, string signature, IEnumerable<string> publicKeys)
    {
        byte[] der;
        // A signature that is not Base64 is just not valid, rather than an error.
        try { der = Convert.FromBase64String(signature.Trim()); }
        catch (FormatException) { return false; }

        // Any one key verifying is enough; order only decides which is tried first.
        foreach (var key in publicKeys)
        {
            try
            {
                // The curve comes from the imported key itself, so the default created here does
                // not limit which keys work.
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
                // SignData and VerifyData here both hash with SHA-256, so signatures from Sign
                // verify here unchanged.
                if (ecdsa.VerifyData(data, der, HashAlgorithmName.SHA256))
                    return true;
            }
            catch (Exception e) when (e is CryptographicException or FormatException)
            {
                // This key did not do it, and the next might.
            }
        }
        // Reached when no key verified, including when the key list is empty.
        return false;
    }

    /// <summary>The other half: what signed it. Only a tool has any use for
    /// this, and keeping it here keeps the two ends from ever disagreeing
    /// about what a valid signature looks like.</summary>
    public static string Sign(ReadOnlySpan<byte> data, string privateKey)
    {
        using var ecdsa = ECDsa.Create();
        // The private key is PKCS#8 DER in Base64, the form NewKey exports.
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
        return Convert.ToBase64String(ecdsa.SignData(data, HashAlgorithmName.SHA256));
    }

    /// <summary>A new key: the private half for the server's
    /// <see cref="KeyVariable"/>, the public half for
    /// <see cref="PublicKeys"/>.</summary>
    public static (string Private, string Public) NewKey()
    {
        // P-256 is fixed here so every new key matches the curve the embedded public keys use.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    /// <summary>
    /// Gives the public half to put in PublicKeys for an existing private key, in the same
    /// SubjectPublicKeyInfo Base64 form as NewKey.
    /// </summary>
    public static string PublicOf(string privateKey)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKey), out _);
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }
}

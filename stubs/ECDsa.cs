// Stand-in for System.Security.Cryptography.ECDsa, whose Create() throws NotImplementedException
// under Mono. It sits in the launcher's namespace so that Signing binds to it unchanged, and hands
// on to BouncyCastle: P-256 keys in the SubjectPublicKeyInfo and PKCS#8 forms, and SHA-256
// signatures in the IEEE P1363 form (r then s) that .NET's ECDsa writes.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SpaceMMO.Launcher;

/// <summary>
/// Create(ECCurve) accepts only the P-256 curve here and throws PlatformNotSupportedException for
/// any other, where .NET's ECDsa also makes keys on other named curves.
/// </summary>
sealed class ECDsa : IDisposable
{
    ECPrivateKeyParameters? _private;
    ECPublicKeyParameters? _public;

    public static ECDsa Create() => new();

    public static ECDsa Create(ECCurve curve)
    {
        if (curve.Oid?.Value != "1.2.840.10045.3.1.7")
            throw new PlatformNotSupportedException("Only P-256 keys are made here");
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return new() { _private = (ECPrivateKeyParameters)pair.Private, _public = (ECPublicKeyParameters)pair.Public };
    }

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        _public = Read(PublicKeyFactory.CreateKey, source.ToArray()) as ECPublicKeyParameters
            ?? throw new CryptographicException("Not an EC public key");
        _private = null;
        // bytesRead is always the whole input, even past the end of the key's DER encoding, where
        // .NET counts only the bytes the key took.
        bytesRead = source.Length;
    }

    public void ImportPkcs8PrivateKey(ReadOnlySpan<byte> source, out int bytesRead)
    {
        _private = Read(PrivateKeyFactory.CreateKey, source.ToArray()) as ECPrivateKeyParameters
            ?? throw new CryptographicException("Not an EC private key");
        _public = new ECPublicKeyParameters(_private.AlgorithmName,
            _private.Parameters.G.Multiply(_private.D).Normalize(), _private.PublicKeyParamSet);
        bytesRead = source.Length;
    }

    public byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_public ?? throw new CryptographicException("No key")).GetDerEncoded();

    public byte[] ExportPkcs8PrivateKey() =>
        PrivateKeyInfoFactory.CreatePrivateKeyInfo(_private ?? throw new CryptographicException("No private key")).GetDerEncoded();

    public byte[] SignData(ReadOnlySpan<byte> data, HashAlgorithmName hash)
    {
        var signer = Signer(hash);
        signer.Init(true, _private ?? throw new CryptographicException("No private key"));
        signer.BlockUpdate(data.ToArray(), 0, data.Length);
        return signer.GenerateSignature();
    }

    public bool VerifyData(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature, HashAlgorithmName hash)
    {
        var signer = Signer(hash);
        signer.Init(false, _public ?? throw new CryptographicException("No key"));
        signer.BlockUpdate(data.ToArray(), 0, data.Length);
        try { return signer.VerifySignature(signature.ToArray()); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Only SHA-256 is accepted and any other hash throws, where .NET's ECDsa also signs and
    /// verifies with SHA-384 and SHA-512.
    /// </summary>
    static ISigner Signer(HashAlgorithmName hash) => hash == HashAlgorithmName.SHA256
        ? SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA")
        : throw new CryptographicException("Only SHA-256 is used");

    static AsymmetricKeyParameter Read(Func<byte[], AsymmetricKeyParameter> read, byte[] key)
    {
        try { return read(key); }
        catch (Exception e) when (e is not CryptographicException) { throw new CryptographicException(e.Message); }
    }

    public void Dispose() { }
}

// Stand-in for the .NET 5+ ECDsa members that net48 lacks and Mono does not implement
// (ECDsa.Create throws NotImplementedException there). It verifies P-256 signatures through
// BouncyCastle. UpdateManifest.cs finds this type before System.Security.Cryptography.ECDsa.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace TalneTec.Core;

public enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

public sealed class ECDsa : IDisposable
{
    private AsymmetricKeyParameter? _key;

    public static ECDsa Create() => new();

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        _key = PublicKeyFactory.CreateKey(source.ToArray());
        bytesRead = source.Length;
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
    {
        var signer = SignerUtilities.GetSigner(hashAlgorithm.Name switch { "SHA384" => "SHA-384", "SHA512" => "SHA-512", _ => "SHA-256" }
            + (signatureFormat == DSASignatureFormat.Rfc3279DerSequence ? "withECDSA" : "withPLAIN-ECDSA"));
        signer.Init(false, _key ?? throw new CryptographicException("no key"));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }

    public void Dispose() { }
}

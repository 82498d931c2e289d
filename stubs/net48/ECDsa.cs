// Pengganti untuk net48: DSASignatureFormat dan ECDsa kecil yang memeriksa tandatangan
// P-256/SHA-256 r||s lewat BouncyCastle (Mono tidak punya ECDsa). Karena namespace-nya Sedot.Inti,
// Lisensi.cs memakainya tanpa diubah.
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Sedot.Inti;

internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation }

internal sealed class ECDsa : IDisposable
{
    AsymmetricKeyParameter? _kunci;

    public static ECDsa Create() => new();

    public void ImportSubjectPublicKeyInfo(byte[] spki, out int terbaca)
    {
        _kunci = PublicKeyFactory.CreateKey(spki);
        terbaca = spki.Length;
    }

    public bool VerifyData(byte[] data, byte[] tandatangan, HashAlgorithmName hash, DSASignatureFormat format)
    {
        if (hash != HashAlgorithmName.SHA256) throw new CryptographicException("hanya SHA-256");
        var s = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        s.Init(false, _kunci ?? throw new CryptographicException("kunci belum dimuat"));
        s.BlockUpdate(data, 0, data.Length);
        return s.VerifySignature(tandatangan);
    }

    public void Dispose() { }
}

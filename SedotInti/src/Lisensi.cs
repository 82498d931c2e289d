using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Sedot.Inti;

/// <summary>
/// Pemeriksa token lisensi. Token terdiri dari dua bagian base64url yang dipisah titik:
/// badan JSON dan tandatangan ECDSA P-256 (r||s) atas badan itu.
/// </summary>
public static class Lisensi
{
    /// <summary>SPKI Base64 DER kunci awam P-256.</summary>
    public const string KunciPublik = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEmEZKmHlEgI89jjWu/XtAlmcCWRGzoHcr95VLdFaN4PaYdSb73V5fPLaHA83fC6x9X1AV1d2jG1srGsIqQLoE7A==";

    /// <summary>Nilai "app" yang diharapkan dalam badan token.</summary>
    public const string App = "sedot";

    /// <summary>
    /// Tafsir token yang diserahkan: status lisensi bila sah untuk perangkat ini, atau null.
    /// <paramref name="kunciPublik"/> ialah SPKI Base64 DER kunci awam P-256; bawaannya pemalar di atas.
    /// </summary>
    public static StatusLisensi? Baca(string? token, string idPerangkat, long kini,
        string kunciPublik = KunciPublik)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }

        // Exactly one dot is allowed; a third part or a missing signature is rejected.
        string[] bah = token.Split('.');
        if (bah.Length != 2)
        {
            return null;
        }

        byte[] badan, tandatangan;
        try
        {
            badan = DariB64u(bah[0]);
            tandatangan = DariB64u(bah[1]);
        }
        catch (FormatException)
        {
            return null;
        }

        // tandatangan P-256 (r||s): 64 bait
        if (tandatangan.Length != 64)
        {
            return null;
        }

        // The signature is checked over the raw decoded bytes before any JSON is parsed, so
        // unsigned content never reaches the parser.
        using (ECDsa dak = ECDsa.Create())
        {
            dak.ImportSubjectPublicKeyInfo(Convert.FromBase64String(kunciPublik), out _);
            if (!dak.VerifyData(
                badan,
                tandatangan,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return null;
            }
        }

        // isi badan: v 1, app, id, sampai (0 selamanya), sumber.
        try
        {
            using JsonDocument bed = JsonDocument.Parse(badan);
            JsonElement papan = bed.RootElement;
            // A missing field, a wrong JSON type, or a non-object root throws, and the filter
            // below turns that into null.
            if (papan.GetProperty("v").GetInt32() != 1
                || papan.GetProperty("app").GetString() != App
                || papan.GetProperty("id").GetString() != idPerangkat)
            {
                return null;
            }

            long sampai = papan.GetProperty("sampai").GetInt64();
            // Zero means no expiry; otherwise the licence is already dead at the exact second
            // sampai equals kini.
            if (sampai != 0 && kini >= sampai)
            {
                return null;
            }

            return new StatusLisensi(papan.GetProperty("sumber").GetString() ?? "", sampai);
        }
        catch (Exception sia) when (sia is JsonException
            or KeyNotFoundException
            or InvalidOperationException
            or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Apakah status baru boleh menggantikan yang lama: selamanya mengalahkan yang berhad,
    /// dan yang berhad lebih lama mengalahkan yang lebih singkat.
    /// </summary>
    public static bool LebihKuat(StatusLisensi? baru, StatusLisensi? lama)
    {
        // Forever never yields to anything, even another forever; a timed licence yields to
        // forever or to a strictly later end, so an equal end does not replace it. Null new never
        // wins; null old always loses.
        return baru is not null
            && (lama is null
                || (!lama.Selamanya && (baru.Selamanya || baru.Sampai > lama.Sampai)));
    }

    private static byte[] DariB64u(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Base64url drops padding; a length remainder of 2 needs "==", 3 needs "=", and 1 can
        // never come from whole bytes. Example: "QQ" becomes "QQ==" and decodes to one byte.
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
            case 1:
                throw new FormatException("base64url");
        }
        return Convert.FromBase64String(s);
    }
}

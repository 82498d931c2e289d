using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Sedot.Inti;

namespace Sedot;

/// <summary>
/// Sesi pengguna untuk situs yang membutuhkan masuk (format Netscape).
///
/// Sedot TIDAK menyimpan kata sandi — yang disimpan hanyalah tanda sesi
/// (cookie) yang didapat setelah pengguna masuk di jendela resmi situsnya.
/// Sarankan pengguna memakai akun kedua, bukan akun utamanya.
/// </summary>
internal static class Akun
{
    private static readonly string FolderAkun =
        Path.Combine(Folder.Data, "akun");

    static string Berkas(string situs) => Path.Combine(FolderAkun, situs + ".txt");

    /// <summary>Berkas kuki untuk URL ini, null kalau tak berlaku / belum masuk.</summary>
    public static string? BerkasUntuk(string url)
    {
        // A null site means the URL belongs to no known login site, so no cookie file applies and
        // null is returned without touching the disk.
        var situs = BerkasKuki.SitusUntuk(url);
        return situs != null && File.Exists(Berkas(situs)) ? Berkas(situs) : null;
    }

    public static JsonObject Status()
    {
        var o = new JsonObject();
        foreach (var s in BerkasKuki.Situs)
            o[s] = File.Exists(Berkas(s));
        return o;
    }

    /// <summary>
    /// Overwrites any earlier session file for the site; the current Unix time is handed to the
    /// Netscape writer alongside the cookies.
    /// </summary>
    public static void Simpan(string situs, List<Kuki> daftar)
    {
        Directory.CreateDirectory(FolderAkun);
        File.WriteAllText(Berkas(situs),
            BerkasKuki.Netscape(daftar, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
        Catatan.Tulis($"akun {situs}: masuk ({daftar.Count} cookie)");
    }

    public static async Task KeluarAsync(string situs, CoreWebView2? web)
    {
        // A missing or locked file must not stop the WebView2 cookies from being cleared below; the
        // error of a file that stays is thrown after them.
        ExceptionDispatchInfo? gagal = null;
        try { File.Delete(Berkas(situs)); }
        catch (Exception e) { if (File.Exists(Berkas(situs))) gagal = ExceptionDispatchInfo.Capture(e); }

        // Bersihkan juga tanda sesi di jendela WebView2 supaya benar-benar keluar.
        if (web is not null)
        {
            // Only the cookie URLs listed for this site are cleared; cookies of other sites in the
            // shared profile stay.
            foreach (var url in BerkasKuki.UrlKuki(situs))
                foreach (var c in await web.CookieManager.GetCookiesAsync(url))
                    web.CookieManager.DeleteCookie(c);
        }
        gagal?.Throw();
        Catatan.Tulis("akun " + situs + ": keluar");
    }
}

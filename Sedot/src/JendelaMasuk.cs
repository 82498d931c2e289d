/*
 * Shows the site's own sign-in page in a separate WebView2 window and watches for the session
 * cookies it sets. After every completed navigation, CekAsync collects the cookies for the site's
 * URLs. Once BerkasKuki.SudahMasuk accepts them, they are saved through Akun.Simpan, Berhasil is
 * set and the window closes. The caller reads Berhasil after ShowDialog returns.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Sedot.Inti;

namespace Sedot;

/// <summary>Jendela WebView2 supaya pengguna masuk sendiri di situs resminya.</summary>
internal sealed class JendelaMasuk : Form
{
    readonly string _situs;
    readonly WebView2 _web = new() { Dock = DockStyle.Fill };

    public bool Berhasil { get; private set; }

    public JendelaMasuk(string situs)
    {
        _situs = situs;
        Text = "Masuk ke " + BerkasKuki.Nama(situs) + " — Sedot";
        Icon = Jendela.Ikon();
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 760);
        Controls.Add(_web);

        var info = new Label {
            Dock = DockStyle.Top, Height = 44, Padding = new Padding(10, 6, 10, 6),
            BackColor = Color.FromArgb(23, 26, 31), ForeColor = Color.FromArgb(200, 208, 218),
            Text = "Masuk di halaman resmi. Sedot hanya menyimpan tanda sesi di komputer ini, " +
                   "tidak dikirim ke mana pun. Sarankan pakai akun kedua.",
        };
        Controls.Add(info);
    }

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            // Uses the main window's environment when there is one; otherwise it opens the same
            // data folder itself.
            var env = Jendela.Lingkungan
                ?? await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Folder.Data, "WebView2"), null);
            await _web.EnsureCoreWebView2Async(env);
            var web = _web.CoreWebView2;

            // Jendela baru (pop-up OAuth) tetap di sini, jangan ke browser.
            web.NewWindowRequested += (_, a) => { a.Handled = true; web.Navigate(a.Uri); };
            // Every finished navigation re-checks for session cookies, since a sign-in can end
            // after several redirects; a failed check is logged, not left to end the program.
            web.NavigationCompleted += async (_, _) =>
            {
                try { await CekAsync(); }
                catch (Exception ex) { Catatan.Tulis("jendela masuk: " + ex); }
            };
            web.Navigate(BerkasKuki.UrlMasuk(_situs));
        }
        catch (Exception ex) { Catatan.Tulis("jendela masuk: " + ex); Close(); }
    }

    /// <summary>Setelah navigasi, periksa apakah tanda sesi sudah muncul.</summary>
    async Task CekAsync()
    {
        // Berhasil prevents a second save when more navigations finish after sign-in.
        if (Berhasil || _web.CoreWebView2 is null) return;

        // A cookie with the same name and domain is kept only once, e.g. one returned for two of
        // the site's URLs. Session cookies get expiry 0; the others get their expiry in Unix
        // seconds.
        var daftar = new List<Kuki>();
        foreach (var url in BerkasKuki.UrlKuki(_situs))
            foreach (var c in await _web.CoreWebView2.CookieManager
                                        .GetCookiesAsync(url))
                if (!daftar.Any(x => x.Nama == c.Name && x.Domain == c.Domain))
                    daftar.Add(new Kuki(c.Name, c.Value, c.Domain, c.Path,
                        c.IsSecure, c.IsSession ? 0 : new DateTimeOffset(c.Expires.ToUniversalTime()).ToUnixTimeSeconds()));

        // Until SudahMasuk accepts the list, nothing is stored and the window stays open.
        if (!BerkasKuki.SudahMasuk(_situs, daftar)) return;

        Akun.Simpan(_situs, daftar);
        Berhasil = true;
        Close();
    }
}

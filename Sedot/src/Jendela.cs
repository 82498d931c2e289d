/*
 * Hosts the app's HTML interface in a WebView2 control and connects it to the download engine in
 * _mesin. The page posts JSON messages with a command name, a request id (rid) and data.
 * TerimaAsync parses each message, JalankanAsync runs the command, and Balas sends back the result
 * or error tagged with the same rid. Engine changes, update progress and links from Program go to
 * the page as unrequested event messages through Pancar. Replies and events both pass through
 * Kirim, which holds events back until the page has finished loading. A user close only hides the
 * window; Tutup sets a flag so that Close really closes it.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Sedot.Inti;

namespace Sedot;

/// <summary>
/// Tampilan: HTML di dalam WebView2.
/// </summary>
internal sealed class Jendela : Form
{
    /// <summary>
    /// SiapkanAsync maps this name to the UI folder and also uses it to build the only URL prefix
    /// the navigation guard lets through, so both follow any change here.
    /// </summary>
    const string Host = "sedot.lokal";

    readonly Mesin _mesin;
    readonly WebView2 _web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(14, 16, 19) };
    /// <summary>
    /// Becomes true on the first completed navigation and is never reset; until then Kirim drops
    /// events and KirimTautan parks its link.
    /// </summary>
    bool _siap;
    /// <summary>
    /// Separates a real close through Tutup from the close button, which OnFormClosing turns into
    /// hiding.
    /// </summary>
    bool _benarTutup;
    /// <summary>
    /// Holds one link only, so a second link that arrives before the page is ready replaces the
    /// first.
    /// </summary>
    string? _tautanTertunda;

    // Dinaikkan setelah pemasang pembaruan diluncurkan, supaya Program
    // mengakhiri proses.
    public event Action? MintaKeluar;

    // Kabar versi baru selagi jendelanya tersembunyi di baki; Program yang
    // menampilkannya sebagai gelembung.
    public event Action<string, string>? Kabar;

    public static System.Drawing.Icon Ikon()
    {
        using var s = typeof(Jendela).Assembly.GetManifestResourceStream("sedot.ico")!;
        return new System.Drawing.Icon(s);
    }

    /// <summary>
    /// Set by SiapkanAsync; JendelaMasuk reuses it when it is not null, so the sign-in window
    /// shares this profile and its cookies.
    /// </summary>
    public static CoreWebView2Environment? Lingkungan { get; private set; }

    /// <summary>
    /// The Berubah handler is attached before the page exists; its pushes are dropped until _siap,
    /// and the page then gets the full list through "awal".
    /// </summary>
    public Jendela(Mesin mesin)
    {
        _mesin = mesin;
        Text = "Sedot";
        Icon = Ikon();
        BackColor = Color.FromArgb(14, 16, 19);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(380, 520);
        ClientSize = new Size(820, 720);
        Controls.Add(_web);

        // Kabar dari mesin didorong ke halaman supaya daftar diperbarui sendiri.
        _mesin.Berubah += t => Pancar(new JsonObject {
            ["peristiwa"] = "tugas",
            ["tugas"] = JsonSerializer.SerializeToNode(TanpaArgs(t), Tugas.Json),
        });
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // The task is not awaited; SiapkanAsync catches and logs its own exceptions.
        _ = SiapkanAsync();
    }

    /// <summary>Tugas tanpa baris argumen penuh — yang bisa ratusan, membanjiri kirim ulang.</summary>
    static Tugas TanpaArgs(Tugas t)
    {
        // Only the copy returned by Salin is stripped, so the engine keeps its arguments and
        // Cadangan while the page gets a small object.
        var s = t.Salin();
        s.Args = [];
        s.Cadangan = null;
        return s;
    }

    async Task SiapkanAsync()
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(Folder.Data, "WebView2"));
            Lingkungan = env;
            await _web.EnsureCoreWebView2Async(env);
            var w = _web.CoreWebView2;

            // Developer tools are on only when the process was started with --dev among its
            // arguments.
            w.Settings.AreDevToolsEnabled = Environment.GetCommandLineArgs().Contains("--dev");
            w.Settings.IsStatusBarEnabled = false;
            w.Settings.AreBrowserAcceleratorKeysEnabled = false;
            w.Settings.IsZoomControlEnabled = false;

            // Antarmuka 100% lokal — tanpa server.
            w.SetVirtualHostNameToFolderMapping(Host, Folder.Ui,
                CoreWebView2HostResourceAccessKind.DenyCors);

            // Each message starts its own TerimaAsync without waiting, so commands can overlap and
            // replies can return out of order; the rid lets the page match them.
            w.WebMessageReceived += (_, e) => _ = TerimaAsync(e.TryGetWebMessageAsString());

            // Jangan biarkan halaman ini berubah jadi situs sembarang, dan buka
            // tautan luar di browser bawaan — bukan di dalam jendela Sedot.
            w.NewWindowRequested += (_, e) => { e.Handled = true; Buka(e.Uri); };
            w.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase))
                { e.Cancel = true; Buka(e.Uri); }
            };
            w.NavigationCompleted += (_, e) =>
            {
                Catatan.Tulis($"halaman dimuat: {e.IsSuccess} {e.WebErrorStatus}");
                _siap = true;
                // The pending slot is cleared before sending; because _siap is now true,
                // KirimTautan posts the link instead of parking it again.
                string? t = _tautanTertunda; _tautanTertunda = null;
                if (t != null) KirimTautan(t);
            };
            w.Navigate("https://" + Host + "/index.html");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Catatan.Tulis("WebView2 Runtime tak ada");
            // Only a missing runtime offers the download page; any other failure is just logged,
            // and the window stays empty.
            if (MessageBox.Show(
                "Sedot butuh Microsoft Edge WebView2 Runtime (gratis, dari Microsoft).\n\n" +
                "Buka halaman unduhnya sekarang?",
                "Sedot", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                Buka("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
        }
        catch (Exception ex) { Catatan.Tulis("WebView2 gagal: " + ex); }
    }

    async Task TerimaAsync(string? mentah)
    {
        JsonNode? rid = null;
        try
        {
            var o = JsonNode.Parse(mentah!)!;
            // The rid is copied before the command can fail, so error replies still carry it. It
            // is cloned because a JsonNode can have only one parent, and the reply object adopts
            // it. If parsing fails, the reply has no rid.
            rid = o["rid"]?.DeepClone();
            // Missing or non-object data becomes an empty object, so commands without data still
            // run and Teks reports any missing key.
            var d = o["data"] as JsonObject ?? [];
            string perintah = o["perintah"]?.GetValue<string>() ?? "";
            // Perintah "tempel" (isi clipboard) tidak dicatat.
            if (perintah != "tempel")
                Catatan.Tulis("perintah " + perintah);

            JsonNode hasil = await JalankanAsync(perintah, d);
            Balas(new JsonObject { ["rid"] = rid, ["ok"] = true, ["hasil"] = hasil });
        }
        catch (Exception e)
        {
            // InvalidOperationException carries messages meant for the user, such as the
            // vanished-file message in "buka", so those errors are not logged; every error message
            // still goes back to the page.
            if (e is not InvalidOperationException)
                Catatan.Tulis("perintah gagal: " + e);
            Balas(new JsonObject { ["rid"] = rid, ["ok"] = false, ["galat"] = e.Message });
        }
    }

    /// <summary>
    /// A missing or JSON-null key becomes an ArgumentException that names it, e.g. key "url" in {}
    /// gives "url kosong".
    /// </summary>
    static string Teks(JsonObject d, string k) =>
        d[k]?.GetValue<string>() ?? throw new ArgumentException(k + " kosong");

    /// <summary>
    /// The value returned from each case is placed under "hasil" in the reply; true serves as a
    /// plain acknowledgement.
    /// </summary>
    async Task<JsonNode> JalankanAsync(string perintah, JsonObject d)
    {
        switch (perintah)
        {
            case "awal":
                return new JsonObject {
                    ["versi"] = Catatan.Versi,
                    ["folder"] = _mesin.FolderHasil,
                    ["mesin"] = await _mesin.VersiAsync(),
                    ["clipboard"] = Pengaturan.Isi.Clipboard,
                    ["bisaClipboard"] = true,
                    ["lisensi"] = Pro.Json(),
                    ["akun"] = Akun.Status(),
                    ["tugas"] = JsonSerializer.SerializeToNode(
                        _mesin.Daftar().Select(TanpaArgs).ToList(), Tugas.Json),
                };

            case "info":
                return JsonValue.Create(await _mesin.InfoAsync(Teks(d, "url")));

            case "daftar":
                return JsonValue.Create(await _mesin.DaftarPutarAsync(Teks(d, "url")));

            case "unduh":
            {
                var req = JsonSerializer.Deserialize<PermintaanUnduh>(d, Tugas.Json)
                          ?? throw new ArgumentException("permintaan kosong");
                bool pro = Pro.Aktif;
                // Both argument lists are checked against the current Pro state, so Tambah runs
                // only if neither check throws.
                Gerbang.Periksa(req.Args, pro);
                Gerbang.Periksa(req.Cadangan, pro);
                var t = _mesin.Tambah(req);
                return new JsonObject { ["id"] = t.Id };
            }

            case "lisensi":
                // An absent or empty token leaves the stored licence unchanged; the current
                // licence state is returned either way.
                if (d["token"]?.GetValue<string>() is { Length: > 0 } tok) Pro.Simpan(tok);
                return Pro.Json();

            case "lisensi-cabut":
                Pro.Cabut();
                return Pro.Json();

            // ----- Akun (untuk situs yang membutuhkan masuk) -----
            case "akun":
                return Akun.Status();

            case "akun-masuk":
            {
                var situs = Teks(d, "situs");
                if (!BerkasKuki.Situs.Contains(situs)) throw new ArgumentException("situs tidak dikenal");
                // Task.Yield resumes through a posted callback, so the message handler has
                // returned before the modal dialog starts its own loop.
                await Task.Yield();
                using var p = new JendelaMasuk(situs);
                // ShowDialog blocks this command until the sign-in window closes, either because a
                // session was detected or because the user closed it; Berhasil tells which.
                p.ShowDialog(this);
                return new JsonObject { ["berhasil"] = p.Berhasil, ["akun"] = Akun.Status() };
            }

            case "akun-keluar":
            {
                var situs = Teks(d, "situs");
                if (!BerkasKuki.Situs.Contains(situs)) throw new ArgumentException("situs tidak dikenal");
                await Akun.KeluarAsync(situs, _web.CoreWebView2);
                return Akun.Status();
            }

            // Halaman memberi tahu ada versi baru: dikabarkan sekali per versi,
            // dan hanya kalau jendelanya sedang tersembunyi.
            case "kabar-baru":
            {
                var versi = Teks(d, "versi");
                // A version that was already announced returns at once. The version is saved even
                // while the window is visible, so it is never announced twice.
                if (Pengaturan.Isi.KabarVersi == versi) return true;
                Pengaturan.Isi.KabarVersi = versi;
                Pengaturan.Isi.Simpan();
                if (!Visible) Kabar?.Invoke("Sedot " + versi + " tersedia", "Klik untuk memperbarui — sekali klik, unduhan tetap aman.");
                return true;
            }

            // Unduh pembaruan sampai selesai, baru pasang.
            case "perbarui-app":
            {
                string versi = Teks(d, "versi"), url = Teks(d, "url"), sha = Teks(d, "sha256");
                // The file path is available only after UnduhAsync completes; meanwhile each
                // progress percentage is pushed as a "pembaruan" event.
                var berkas = await Pembaru.UnduhAsync(versi, url, sha,
                    new Progress<int>(p => Pancar(new JsonObject {
                        ["peristiwa"] = "pembaruan", ["persen"] = p })));

                Pancar(new JsonObject { ["peristiwa"] = "pembaruan", ["tahap"] = "pasang" });

                // Mesin ditutup dulu, lalu pemasang diluncurkan dan program diminta keluar.
                _mesin.Dispose();
                Pembaru.Pasang(berkas);
                // The exit is posted to the message loop rather than raised here, so JalankanAsync
                // returns normally first.
                BeginInvoke(new Action(() => MintaKeluar?.Invoke()));
                return true;
            }

            case "buka-tautan":
            {
                // Tautan keluar selalu dibuka di browser bawaan, bukan di dalam
                // jendela ini; hanya tautan https yang diterima.
                string url = Teks(d, "url");
                if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != "https")
                    throw new ArgumentException("tautan tidak sah");
                Buka(url);
                return true;
            }

            case "batal":
                _mesin.Batal(Teks(d, "id"));
                return true;

            case "ulangi":
                _mesin.Ulangi(Teks(d, "id"));
                return true;

            case "hapus":
                // The "berkas" flag is optional and defaults to false.
                _mesin.Hapus(Teks(d, "id"), d["berkas"]?.GetValue<bool>() ?? false);
                return true;

            case "buka":
            {
                // An unknown id and a missing file give the same user-facing message, and
                // TerimaAsync logs neither.
                var t = _mesin.Ambil(Teks(d, "id"))
                        ?? throw new InvalidOperationException("Berkasnya sudah tidak ada (dipindah atau dihapus).");
                // Berkas yang sudah dipindah/dihapus tak bisa dibuka.
                if (t.Berkas == null || !File.Exists(t.Berkas))
                    throw new InvalidOperationException("Berkasnya sudah tidak ada (dipindah atau dihapus).");
                Buka(t.Berkas);
                return true;
            }

            case "folder":
                BukaFolder(d["id"]?.GetValue<string>());
                return true;

            case "tempel":
                // When the clipboard holds no text, this returns an empty string; TerimaAsync does
                // not log this command.
                return new JsonObject { ["teks"] = Clipboard.ContainsText() ? Clipboard.GetText() : "" };

            case "atur":
                // The setting is changed and saved only when the message carries a clipboard key.
                if (d["clipboard"] is JsonNode cb)
                {
                    Pengaturan.Isi.Clipboard = cb.GetValue<bool>();
                    Pengaturan.Isi.Simpan();
                }
                return true;

            case "perbarui":
                // The initializer awaits in order, so the version is read after the update has
                // finished.
                return new JsonObject {
                    ["pesan"] = await _mesin.PerbaruiAsync(),
                    ["mesin"] = await _mesin.VersiAsync(),
                };

            default:
                throw new ArgumentException("perintah tak dikenal: " + perintah);
        }
    }

    void Balas(JsonObject o) => Kirim(o.ToJsonString());
    void Pancar(JsonObject o) => Kirim(o.ToJsonString());

    /// <summary>Kirim tautan dari Program ke halaman; ditunda sampai halamannya siap.</summary>
    public void KirimTautan(string url)
    {
        // A link arriving before the page is ready waits in _tautanTertunda until
        // NavigationCompleted sends it.
        if (!_siap) { _tautanTertunda = url; return; }
        Pancar(new JsonObject { ["peristiwa"] = "tautan", ["url"] = url });
    }

    void Kirim(string json)
    {
        // BeginInvoke needs a live handle, so messages sent before the handle exists or after
        // disposal are dropped silently.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() =>
        {
            // Selama antarmukanya belum siap, kirim hanya jawaban — yang bukan
            // jawaban diatur ulang dari awal lewat "awal".
            if (!_siap && !json.Contains("\"rid\"")) return;
            // A failure to post is ignored, so a push never throws on the UI thread.
            try { _web.CoreWebView2?.PostWebMessageAsString(json); }
            catch { }
        }));
    }

    // ----- Tampilkan / sembunyikan (di-tray) -----

    public void Munculkan()
    {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    // Tombol tutup menyembunyikan, bukan keluar — program tetap jalan di tray.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close becomes hiding; closes from Tutup, a Windows shutdown and other
        // reasons go through normally.
        if (!_benarTutup && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            Disembunyikan?.Invoke();
            return;
        }
        base.OnFormClosing(e);
    }

    public event Action? Disembunyikan;

    public void Tutup() { _benarTutup = true; Close(); }

    // ----- Tindakan sisi Windows -----

    public void BukaFolder(string? id)
    {
        // Kalau berkasnya masih ada, pilih di Explorer. Kalau berkasnya pindah atau
        // hilang, buka foldernya saja.
        string? berkas = id == null ? null : _mesin.Ambil(id)?.Berkas;
        if (berkas != null && File.Exists(berkas))
        {
            // The path is quoted inside the /select switch so that paths with spaces stay one
            // argument.
            Process.Start("explorer.exe", $"/select,\"{berkas}\"");
            return;
        }
        // The folder is created first so it can be opened even before any download.
        Directory.CreateDirectory(_mesin.FolderHasil);
        Buka(_mesin.FolderHasil);
    }

    static void Buka(string jalur)
    {
        // Shell execution opens URLs in the default browser and files with their associated
        // program; failures are logged, not thrown, so the navigation handlers never see them.
        try { Process.Start(new ProcessStartInfo(jalur) { UseShellExecute = true }); }
        catch (Exception e) { Catatan.Tulis($"buka {jalur}: {e.Message}"); }
    }
}

using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace Sedot.Inti;

/// <summary>
/// Mesin unduhan: antrean tugas yang dijalankan lewat yt-dlp, dengan progres, satu kali ulang
/// untuk HTTP 403 dan opsi cadangan. Daftarnya disimpan di tugas.json dalam folder data.
/// </summary>
public sealed class Mesin : IDisposable
{
    /// <summary>Banyaknya unduhan yang berjalan bersamaan; sisanya menunggu sebagai antre.</summary>
    const int Serentak = 2;

    readonly Alat _alat;
    readonly Func<string, string?> _kuki;
    readonly string _folderSementara, _berkasDaftar;
    readonly List<Tugas> _daftar = [];
    readonly Dictionary<string, Process?> _jalan = [];
    readonly object _kunci = new();
    bool _ditutup;

    public event Action<Tugas>? Berubah;

    public string FolderHasil { get; }

    public Mesin(Alat alat, string folderHasil, string folderData, Func<string, string?> kuki)
    {
        _alat = alat;
        _kuki = kuki;
        FolderHasil = folderHasil;
        _folderSementara = Path.Combine(folderData, "sementara");
        _berkasDaftar = Path.Combine(folderData, "tugas.json");
        Directory.CreateDirectory(folderData);
        if (File.Exists(_berkasDaftar))
            _daftar = JsonSerializer.Deserialize<List<Tugas>>(File.ReadAllText(_berkasDaftar), Tugas.Json) ?? [];
        // Tugas yang masih hidup saat program berhenti diantrekan lagi; --continue melanjutkannya.
        foreach (var t in _daftar.Where(t => t.Hidup)) t.Status = "antre";
        Mulai();
    }

    public List<Tugas> Daftar() { lock (_kunci) return _daftar.ToList(); }

    public Tugas? Ambil(string id) { lock (_kunci) return _daftar.Find(t => t.Id == id); }

    public Tugas Tambah(PermintaanUnduh req)
    {
        Terlarang.Periksa(req.Url);
        // Diperiksa sekarang, supaya permintaan yang salah tidak menjadi tugas.
        Susun(req.Args, req.Url);
        if (req.Cadangan != null) Susun(req.Cadangan, req.Url);
        var t = new Tugas
        {
            Id = Guid.NewGuid().ToString("N"), Url = req.Url, Judul = req.Judul, Sampul = req.Sampul,
            Label = req.Label, Audio = req.Audio, Args = req.Args, Cadangan = req.Cadangan,
            Total = req.Ukuran, Dibuat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };
        lock (_kunci) _daftar.Add(t);
        Catatan.Tulis("tugas " + t.Id + ": " + t.Url);
        Ubah(t);
        Mulai();
        return t;
    }

    public void Batal(string id)
    {
        Process? p = null;
        lock (_kunci)
        {
            if (Ambil(id) is not { Hidup: true } t) return;
            t.Status = "batal";
            _jalan.TryGetValue(id, out p);
            Ubah(t);
        }
        try { p?.Kill(); } catch (InvalidOperationException) { }
    }

    public void Ulangi(string id)
    {
        lock (_kunci)
        {
            if (Ambil(id) is not { Status: "gagal" or "batal" } t) return;
            t.Status = "antre";
            t.Persen = t.Kecepatan = t.Eta = 0;
            t.Unduh = t.Bagian = 0;
            t.Galat = null;
            t.DicobaUlang = t.PakaiCadangan = false;
            Ubah(t);
        }
        Mulai();
    }

    public void Hapus(string id, bool berkas)
    {
        Batal(id);
        Tugas? t;
        lock (_kunci)
        {
            t = Ambil(id);
            if (t == null) return;
            _daftar.Remove(t);
            Simpan();
        }
        if (berkas && t.Berkas != null && File.Exists(t.Berkas)) File.Delete(t.Berkas);
    }

    public Task<string> InfoAsync(string url)
    {
        Periksa(url);
        return JsonAsync(Argumen.Info(url, _kuki(url)));
    }

    public Task<string> DaftarPutarAsync(string url)
    {
        Periksa(url);
        return JsonAsync(Argumen.DaftarPutar(url));
    }

    /// <summary>Versi yt-dlp; null kalau yt-dlp tak bisa dijalankan.</summary>
    public async Task<string?> VersiAsync()
    {
        try
        {
            var keluar = new StringBuilder();
            return await ProsesAsync(["--version"], s => keluar.Append(s), _ => { }) == 0 ? keluar.ToString().Trim() : null;
        }
        catch (Exception e) { Catatan.Tulis("yt-dlp --version: " + e.Message); return null; }
    }

    /// <summary>yt-dlp -U; keluarannya menjadi pesan untuk pengguna.</summary>
    public async Task<string> PerbaruiAsync()
    {
        var pesan = new StringBuilder();
        void Baris(string s) { lock (pesan) pesan.AppendLine(s); }
        await ProsesAsync(["-U"], Baris, Baris);
        return pesan.ToString().Trim();
    }

    public void Dispose()
    {
        List<Process?> jalan;
        lock (_kunci)
        {
            if (_ditutup) return;
            // Tugas yang sedang berjalan tetap tersimpan hidup, supaya dilanjutkan saat mulai lagi.
            _ditutup = true;
            Simpan();
            jalan = _jalan.Values.ToList();
        }
        foreach (var p in jalan)
            try { p?.Kill(); } catch (InvalidOperationException) { }
    }

    // ----- Jalannya unduhan -----

    static void Periksa(string url)
    {
        Terlarang.Periksa(url);
        Argumen.Susun([], url, "", "", "", "");
    }

    List<string> Susun(List<string> args, string url)
    {
        var baris = Argumen.Susun(args, url, FolderHasil, _folderSementara, _alat.Aria2c, _alat.FolderFfmpeg, _kuki(url));
        if (_alat.Qjs != null) baris.InsertRange(0, ["--js-runtimes", "quickjs:" + _alat.Qjs]);
        return baris;
    }

    void Mulai()
    {
        lock (_kunci)
        {
            // Tugas yang diulang sebelum proses lamanya berhenti menunggu proses itu selesai dulu.
            while (!_ditutup && _jalan.Count < Serentak && _daftar.Find(t => t.Status == "antre" && !_jalan.ContainsKey(t.Id)) is { } t)
            {
                t.Status = "jalan";
                _jalan[t.Id] = null;
                Ubah(t);
                _ = Task.Run(() => JalanAsync(t));
            }
        }
    }

    async Task JalanAsync(Tugas t)
    {
        try
        {
            while (true)
            {
                t.Galat = null;
                var args = Susun(t.PakaiCadangan ? t.Cadangan! : t.Args, t.Url);
                int kode = await ProsesAsync(args, s => Baca(t, s), s => Baca(t, s), p =>
                {
                    lock (_kunci) _jalan[t.Id] = p;
                    // Dibatalkan sebelum prosesnya sempat tercatat.
                    if (t.Status == "batal") p.Kill();
                });
                lock (_kunci)
                {
                    if (_ditutup || t.Status is "batal" or "antre") return;
                    if (kode == 0)
                    {
                        t.Status = "selesai";
                        t.Persen = 100;
                        t.UkuranAkhir = t.Berkas != null && File.Exists(t.Berkas) ? new FileInfo(t.Berkas).Length : 0;
                        return;
                    }
                    // HTTP 403 sering hanya sesaat: sekali diulang dengan opsi yang sama.
                    if (t.Galat != null && Progres.GagalSesaat(t.Galat) && !t.DicobaUlang)
                        (t.DicobaUlang, t.Status) = (true, "ulang");
                    else if (t.Cadangan != null && !t.PakaiCadangan)
                        (t.PakaiCadangan, t.Status) = (true, "jalan");
                    else
                    {
                        t.Status = "gagal";
                        t.Galat ??= "yt-dlp berhenti dengan kode " + kode;
                        return;
                    }
                    Ubah(t);
                }
            }
        }
        catch (Exception e)
        {
            Catatan.Tulis("tugas " + t.Id + ": " + e);
            lock (_kunci) if (!_ditutup && t.Status is not ("batal" or "antre")) (t.Status, t.Galat) = ("gagal", e.Message);
        }
        finally
        {
            lock (_kunci) _jalan.Remove(t.Id);
            Catatan.Tulis("tugas " + t.Id + ": " + t.Status);
            Ubah(t);
            Mulai();
        }
    }

    void Baca(Tugas t, string baris)
    {
        if (Progres.Urai(baris) is not { } k) return;
        lock (t)
        {
            switch (k.Jenis)
            {
                case Jenis.Progres:
                    t.Unduh = k.Unduh ?? t.Unduh;
                    t.Total = k.Total ?? t.Total;
                    t.Kecepatan = k.Kecepatan ?? 0;
                    t.Eta = k.Eta ?? 0;
                    if (t.Total > 0) t.Persen = Math.Min(100, 100.0 * t.Unduh / t.Total);
                    break;
                case Jenis.Bagian: t.Bagian++; break;
                case Jenis.Gabung: t.Status = "gabung"; break;
                case Jenis.Berkas: t.Berkas = k.Teks; break;
                case Jenis.Galat: t.Galat = k.Teks; break;
            }
        }
        Ubah(t, k.Jenis != Jenis.Progres);
    }

    /// <summary>Kabarkan perubahan; tugas yang sudah dihapus tidak dikabarkan lagi.</summary>
    void Ubah(Tugas t, bool simpan = true)
    {
        lock (_kunci)
        {
            if (_ditutup || !_daftar.Contains(t)) return;
            if (simpan) Simpan();
        }
        Berubah?.Invoke(t);
    }

    void Simpan()
    {
        lock (_kunci) File.WriteAllText(_berkasDaftar, JsonSerializer.Serialize(_daftar, Tugas.Json));
    }

    // ----- Proses yt-dlp -----

    async Task<string> JsonAsync(List<string> args)
    {
        var keluar = new StringBuilder();
        string? galat = null;
        int kode = await ProsesAsync(args, s => keluar.AppendLine(s),
            s => { if (s.StartsWith("ERROR:", StringComparison.Ordinal)) galat = s; });
        if (kode != 0) throw new InvalidOperationException(galat ?? "yt-dlp berhenti dengan kode " + kode);
        return keluar.ToString();
    }

    async Task<int> ProsesAsync(List<string> args, Action<string> keluar, Action<string> galat, Action<Process>? mulai = null)
    {
        using var p = new Process
        {
            StartInfo = new ProcessStartInfo(_alat.YtDlp, string.Join(" ", args.Select(Kutip)))
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            },
        };
        p.Start();
        mulai?.Invoke(p);
        static async Task Baca(StreamReader r, Action<string> f)
        {
            while (await r.ReadLineAsync() is { } s) f(s);
        }
        await Task.WhenAll(Baca(p.StandardOutput, keluar), Baca(p.StandardError, galat));
        p.WaitForExit();
        return p.ExitCode;
    }

    /// <summary>
    /// Kutip satu argumen cara Windows (net48 tak punya ArgumentList): argumen dengan spasi atau
    /// tanda kutip dikutip, garis miring terbalik sebelum kutip digandakan. Apostrof juga dikutip,
    /// karena Mono mengurai baris argumen seperti shell.
    /// </summary>
    static string Kutip(string a)
    {
        if (a.Length > 0 && a.IndexOfAny([' ', '\t', '\n', '\v', '"', '\'']) < 0) return a;
        var sb = new StringBuilder("\"");
        int miring = 0;
        foreach (char c in a)
        {
            if (c == '\\') { miring++; continue; }
            sb.Append('\\', c == '"' ? miring * 2 + 1 : miring).Append(c);
            miring = 0;
        }
        return sb.Append('\\', miring * 2).Append('"').ToString();
    }
}

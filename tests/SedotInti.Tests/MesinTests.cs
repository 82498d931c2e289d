/*
 * Integration tests for the download engine Mesin and the updater Pembaru, running the stub yt-dlp
 * against a per-test loopback Peladen with fresh result and data folders. Tests add a task, poll
 * the engine until a condition holds, then check status strings, flags and files on disk; Dispose
 * stops the server after each test.
 */
using System.Security.Cryptography;

namespace Sedot.Inti.Tests;

public class MesinTests : IDisposable
{
    readonly Peladen _p = new();
    readonly string _hasil = Bantu.Sementara(), _data = Bantu.Sementara();

    /// <summary>
    /// Every engine built here shares this test's folders, so a second engine sees tasks stored by
    /// the first.
    /// </summary>
    Mesin Baru() => new(new Alat(Bantu.YtDlp(), "aria2c", ""), _hasil, _data, _ => null);

    static async Task<Tugas> Tunggu(Mesin m, string id, Func<Tugas, bool> syarat)
    {
        // Polls every 100 ms up to 600 times, about 60 seconds; the timeout message carries the
        // last status, or null if the task is gone.
        for (int i = 0; i < 600; i++, await Task.Delay(100))
            if (m.Ambil(id) is { } t && syarat(t)) return t;
        throw new TimeoutException(m.Ambil(id)?.Status);
    }

    static PermintaanUnduh Minta(string url, List<string>? cadangan = null) =>
        new() { Url = url, Judul = "uji", Args = ["-f", "w"], Cadangan = cadangan };

    [Fact]
    public async Task Unduh_SelesaiDenganBerkasDiFolderHasilLaluDihapus()
    {
        using var m = Baru();
        bool progres = false;
        // Records whether any change event reported bytes while the task was still running.
        m.Berubah += t => progres |= t.Hidup && t.Unduh > 0;
        var t = await Tunggu(m, m.Tambah(Minta(_p.Alamat + "video.mp4")).Id, t => !t.Hidup);
        Assert.Equal("selesai", t.Status);
        Assert.True(progres);
        Assert.Equal(_hasil, Path.GetDirectoryName(t.Berkas));
        Assert.Equal(Peladen.Isi, File.ReadAllBytes(t.Berkas!));
        Assert.Equal(Peladen.Isi.Length, t.UkuranAkhir);
        // Passing true deletes the downloaded file along with the task entry.
        m.Hapus(t.Id, true);
        Assert.False(File.Exists(t.Berkas));
        Assert.Empty(m.Daftar());
    }

    [Fact]
    public async Task Gagal_403DiulangSekaliLaluCadanganLaluGagal()
    {
        using var m = Baru();
        // A 403 is retried once, then the fallback arguments "-f b" are tried, and only then does
        // the task fail with yt-dlp's ERROR text.
        var t = await Tunggu(m, m.Tambah(Minta(_p.Alamat + "403", ["-f", "b"])).Id, t => !t.Hidup);
        Assert.Equal("gagal", t.Status);
        Assert.True(t.DicobaUlang);
        Assert.True(t.PakaiCadangan);
        Assert.StartsWith("ERROR:", t.Galat);
        Assert.Contains("403", t.Galat);
    }

    [Fact]
    public async Task Batal_UlangiLaluHapusTanpaBerkas()
    {
        using var m = Baru();
        var id = m.Tambah(Minta(_p.Alamat + "lambat.mp4")).Id;
        // Waits until bytes are flowing so the cancel interrupts a real transfer.
        await Tunggu(m, id, t => t.Unduh > 0);
        m.Batal(id);
        Assert.Equal("batal", (await Tunggu(m, id, t => !t.Hidup)).Status);
        m.Ulangi(id);
        var t = await Tunggu(m, id, t => t.Status == "jalan");
        // Proses yang dibatalkan, berhenti sesudah Ulangi, tak boleh menggagalkan jalan yang baru.
        await Task.Delay(1000);
        Assert.Equal("jalan", t.Status);
        Assert.Null(t.Galat);
        m.Hapus(id, false);
        Assert.Null(m.Ambil(id));
    }

    [Fact]
    public async Task TugasHidupDilanjutkanSaatMulaiLagi()
    {
        string id;
        // Disposing the first engine mid-download leaves the task stored as running in the shared
        // data folder, and m2 picks it up.
        using (var m = Baru())
        {
            id = m.Tambah(Minta(_p.Alamat + "lambat.mp4")).Id;
            await Tunggu(m, id, t => t.Unduh > 0);
        }
        using var m2 = Baru();
        Assert.Equal("jalan", (await Tunggu(m2, id, t => t.Hidup)).Status);
        // Cancels so the stub does not keep pulling the 30-second download after the test.
        m2.Batal(id);
    }

    [Fact]
    public async Task Info_JsonDanTautanTerlarangDitolak()
    {
        using var m = Baru();
        Assert.Contains("\"title\": \"video\"", await m.InfoAsync(_p.Alamat + "video.mp4"));
        // A missing file makes yt-dlp print ERROR, which surfaces as InvalidOperationException
        // carrying that text.
        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => m.InfoAsync(_p.Alamat + "hilang.mp4"));
        Assert.StartsWith("ERROR:", e.Message);
        Assert.Equal(Terlarang.Pesan, Assert.Throws<InvalidOperationException>(() => m.Tambah(Minta("https://siaranku.example/v"))).Message);
        // A blocked host, a file: URL and a disallowed option are all refused before any task is
        // added.
        await Assert.ThrowsAsync<ArgumentException>(() => m.InfoAsync("file:///etc/passwd"));
        Assert.Throws<ArgumentException>(() => m.Tambah(new() { Url = _p.Alamat + "video.mp4", Args = ["--exec", "x"] }));
        Assert.Empty(m.Daftar());
    }

    [Fact]
    public async Task Pembaru_HashCocokDiterimaYangLainDitolakDanDihapus()
    {
        var url = _p.Alamat + "pasang.exe";
        // The expected hash is the lowercase hex SHA-256 of the served bytes.
        var sha = Convert.ToHexString(SHA256.HashData(Peladen.Isi)).ToLowerInvariant();
        var persen = new List<int>();
        var berkas = await Pembaru.UnduhAsync("9.9.9", url, sha, new Progress<int>(persen.Add));
        Assert.Equal(Peladen.Isi, File.ReadAllBytes(berkas));
        // A hash that does not match the served bytes throws, and afterwards the file from the
        // accepted download no longer exists.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Pembaru.UnduhAsync("9.9.9", url, new string('0', 64), null));
        Assert.False(File.Exists(berkas));
    }

    public void Dispose() => _p.Dispose();
}

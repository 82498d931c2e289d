/*
 * Unit tests for the pure rules of the core library: which yt-dlp options a user may pass and how
 * the full command line is built, the free-tier quality gate, cookie site detection and Netscape
 * export, license token parsing and ranking, progress line parsing, and the blocked-host check.
 * Each test calls static members with literal inputs and checks exact results or the exception
 * type.
 */
using System.Text;

namespace Sedot.Inti.Tests;

public class ArgumenTests
{
    [Fact]
    public void Saring_MenolakOpsiLuarDaftarDanOpsiTanpaNilai()
    {
        // An option outside the allowed list is refused even when a value follows it.
        Assert.Throws<ArgumentException>(() => Argumen.Saring(["--exec", "rm"]));
        // "-f" comes last with nothing after it, so it has no value and the list is refused.
        Assert.Throws<ArgumentException>(() => Argumen.Saring(["-x", "-f"]));
        // --downloader-args is accepted only for aria2c: the ffmpeg form throws, while the aria2c
        // form comes back unchanged.
        Assert.Throws<ArgumentException>(() => Argumen.Saring(["--downloader-args", "ffmpeg:-y"]));
        Assert.Equal(["--downloader-args", "aria2c:-x4"], Argumen.Saring(["--downloader-args", "aria2c:-x4"]));
    }

    [Fact]
    public void Susun_OpsiPenggunaSesudahBawaanDanTautanSesudahPemisah()
    {
        // A file: URL is refused before any argument list is built.
        Assert.Throws<ArgumentException>(() => Argumen.Susun([], "file:///etc/passwd", "h", "s", "a", ""));
        var b = Argumen.Susun(["--downloader", "{ARIA2C}"], "https://x.test/v", "/hasil", "/tmp", "/alat/aria2c", "", "k.txt");
        // The list ends with the substituted downloader option, then "--", then the URL, so yt-dlp
        // reads the URL as a positional argument and not as an option.
        Assert.Equal(["--downloader", "/alat/aria2c", "--", "https://x.test/v"], b.Skip(b.Count - 4));
        // With a cookie file given, --cookies is among the built-in options and lands before the
        // user's --downloader.
        Assert.True(b.IndexOf("--cookies") < b.IndexOf("--downloader"));
        // The result folder reaches yt-dlp as a "home:" path entry.
        Assert.Contains("home:/hasil", b);
        // The {ARIA2C} placeholder is replaced by the aria2c path passed in, and PakaiAria2
        // detects it in the raw user options.
        Assert.DoesNotContain("{ARIA2C}", b);
        Assert.True(Argumen.PakaiAria2(["--downloader", "{ARIA2C}"]));
    }

    [Fact]
    public void DaftarPutar_MixYoutubeDibatasi50()
    {
        // A list id starting with "RD" is capped at items 1 to 50, while an ordinary playlist gets
        // 1 to 1000.
        Assert.Contains("1:50", Argumen.DaftarPutar("https://www.youtube.com/watch?v=a&list=RDa"));
        Assert.Contains("1:1000", Argumen.DaftarPutar("https://www.youtube.com/playlist?list=PLa"));
    }
}

public class GerbangTests
{
    /// <summary>
    /// Checks both the exception type and the exact message a free user sees.
    /// </summary>
    static void Tolak(params string[] a) =>
        Assert.Equal("Kualitas ini khusus Sedot Pro.", Assert.Throws<InvalidOperationException>(() => Gerbang.Periksa(a, false)).Message);

    [Fact]
    public void Video_HanyaSampaiBatasGratis()
    {
        // Free video passes when the height cap is at most 548 with best audio, and a "/w"
        // fallback is allowed.
        Gerbang.Periksa(["-f", "bv[height<=548]+ba/w"], false);
        Gerbang.Periksa(["-f", "wv*+wa"], false);
        // With no -f at all the request is refused, so the format yt-dlp would pick by default
        // never gets past the gate.
        Tolak();
        // 549 is one above the free limit.
        Tolak("-f", "bv[height<=549]+ba");
        Tolak("-f", "bv+ba");
        // Every alternative after "/" must pass the gate too, and "b" has no height cap.
        Tolak("-f", "bv[height<=480]+ba/b");
        // The format must be exactly one video plus one audio: two video streams or three parts
        // fail even when each part is capped.
        Tolak("-f", "bv[height<=480]+bv[height<=480]");
        Tolak("-f", "bv[height<=480]+ba+ba");
    }

    [Fact]
    public void Audio_HanyaMp3128K()
    {
        // Free audio is mp3 at 128K only; another bitrate, another format or a missing quality are
        // all refused.
        Gerbang.Periksa(["-x", "--audio-format", "mp3", "--audio-quality", "128K"], false);
        Tolak("-x", "--audio-format", "mp3", "--audio-quality", "320K");
        Tolak("-x", "--audio-format", "flac", "--audio-quality", "128K");
        Tolak("-x", "--audio-format", "mp3");
    }

    [Fact]
    public void Pro_BebasMemilih()
    {
        // With the Pro flag set, uncapped formats and other audio codecs pass.
        Gerbang.Periksa(["-f", "bv+ba"], true);
        Gerbang.Periksa(["-x", "--audio-format", "flac"], true);
    }
}

public class BerkasKukiTests
{
    [Fact]
    public void SitusUntuk_DomainDanSubdomainSaja()
    {
        // The site comes from the host or a subdomain, and short domains map to the same site name
        // as the main one.
        Assert.Equal("instagram", BerkasKuki.SitusUntuk("https://www.instagram.com/p/1"));
        Assert.Equal("facebook", BerkasKuki.SitusUntuk("https://fb.watch/abc"));
        Assert.Equal("youtube", BerkasKuki.SitusUntuk("https://youtu.be/abc"));
        // A host that only ends with the site's name, without a dot boundary, gives null, as does
        // text that is not a URL.
        Assert.Null(BerkasKuki.SitusUntuk("https://notyoutube.com/watch"));
        Assert.Null(BerkasKuki.SitusUntuk("bukan tautan"));
    }

    [Fact]
    public void SudahMasuk_PerSitusTanpaNilaiKosong()
    {
        // A site counts as logged in only when all its required cookies are present with non-empty
        // values; Facebook needs both c_user and xs.
        Assert.True(BerkasKuki.SudahMasuk("instagram", [new("sessionid", "x", ".instagram.com")]));
        Assert.False(BerkasKuki.SudahMasuk("instagram", [new("sessionid", "", ".instagram.com")]));
        Assert.False(BerkasKuki.SudahMasuk("facebook", [new("c_user", "1", ".facebook.com")]));
        Assert.True(BerkasKuki.SudahMasuk("facebook", [new("c_user", "1", ".facebook.com"), new("xs", "2", ".facebook.com")]));
        Assert.True(BerkasKuki.SudahMasuk("youtube", [new("__Secure-3PSID", "1", ".youtube.com")]));
    }

    [Fact]
    public void Netscape_TitikDomainSesi30HariDanTabDilewati()
    {
        // The clock passed is 1000, so a session cookie with expiry 0 gets 1000 + 30 × 86400 =
        // 2593000; the bare domain gains a leading dot and Aman false gives FALSE.
        var s = BerkasKuki.Netscape([new("a", "1", "instagram.com", Aman: false), new("b\tc", "2", ".x.com"), new("d", "3", ".x.com", "", true, 99)], 1000);
        Assert.Contains(".instagram.com\tTRUE\t/\tFALSE\t2593000\ta\t1\n", s);
        Assert.Contains(".x.com\tTRUE\t/\tTRUE\t99\td\t3\n", s);
        // A name containing a tab would break the tab-separated line, so that cookie is left out.
        Assert.DoesNotContain("b\tc", s);
    }
}

public class LisensiTests
{
    /// <summary>
    /// Base64url without padding, the encoding the token parts use.
    /// </summary>
    static string B64u(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Token berbentuk benar untuk perangkat ini, tetapi tandatangannya bukan dari kunci bawaan.</summary>
    internal static string TokenPalsu(string id) =>
        B64u(Encoding.UTF8.GetBytes($$"""{"v":1,"app":"sedot","id":"{{id}}","sampai":0,"sumber":"uji"}""")) + "." + B64u(new byte[64]);

    [Fact]
    public void Baca_MenolakTokenRusakAtauPalsu()
    {
        // Each input fails a different step: null, empty, no dot, three parts, a too-short
        // signature, a signature one byte short of the 64 that TokenPalsu uses, and a well-formed
        // token whose signature does not verify.
        foreach (var token in new[] { null, "", "tanpatitik", "a.b.c", "QQ.Q", "QQ." + B64u(new byte[63]), TokenPalsu("p1") })
            Assert.Null(Lisensi.Baca(token, "p1", 0));
    }

    [Fact]
    public void LebihKuat_SelamanyaLaluYangLebihLama()
    {
        StatusLisensi selamanya = new("a", 0), lama = new("b", 200), singkat = new("c", 100);
        // A license beats null but null never beats one; a later expiry wins and an equal expiry
        // does not.
        Assert.True(Lisensi.LebihKuat(singkat, null));
        Assert.False(Lisensi.LebihKuat(null, singkat));
        Assert.True(Lisensi.LebihKuat(lama, singkat));
        Assert.False(Lisensi.LebihKuat(singkat, lama));
        Assert.False(Lisensi.LebihKuat(new("d", 100), singkat));
        // Expiry 0 means no end, so it beats any dated license, and a second unlimited one is not
        // stronger.
        Assert.True(Lisensi.LebihKuat(selamanya, lama));
        Assert.False(Lisensi.LebihKuat(lama, selamanya));
        Assert.False(Lisensi.LebihKuat(new("e", 0), selamanya));
    }

    [Fact]
    public void Pro_TokenDitolakTetapGratis()
    {
        // Storing garbage or a forged token for this device throws and leaves Pro off, with Json
        // still reporting the device id.
        foreach (var token in new[] { "sampah", TokenPalsu(Pro.Id) })
            Assert.Throws<InvalidOperationException>(() => Pro.Simpan(token));
        Assert.False(Pro.Aktif);
        Assert.False(Pro.Json()["aktif"]!.GetValue<bool>());
        Assert.Equal(Pro.Id, Pro.Json()["id"]!.GetValue<string>());
    }
}

public class ProgresTests
{
    [Fact]
    public void Templat_NaJadiNullDanTotalDariPerkiraan()
    {
        // NA fields become null, the trailing carriage return is tolerated, and when the third
        // field is NA the total falls back to the fourth.
        var k = Progres.Urai("@@downloading|1024|NA|4096|NA|NA|NA|NA\r")!;
        Assert.Equal(new Kabar(Jenis.Progres, 1024, 4096, null, null), k);
        Assert.Equal(2048, Progres.Urai("@@downloading|1|2048|4096|10.5|3|NA|NA")!.Total);
        // A line with too few fields gives null.
        Assert.Null(Progres.Urai("@@downloading|1|2"));
    }

    [Fact]
    public void Aria2_SatuanDanEta()
    {
        var k = Progres.Urai("  [#2089b0 1.5MiB/10MiB(15%) CN:1 DL:512KiB ETA:1m2s]")!;
        // Binary units: 1.5 × 1048576 = 1572864, 10 MiB = 10485760, 512 KiB = 524288, and ETA 1m2s
        // = 62 seconds.
        Assert.Equal(new Kabar(Jenis.Progres, 1572864, 10485760, 524288, 62), k);
    }

    [Fact]
    public void BarisLain_BerkasGabungGalat()
    {
        // A "##" line carries the final file path, spaces included; the marker must start the
        // line.
        Assert.Equal("/h/a b.mp4", Progres.Urai("##/h/a b.mp4\r\n".TrimEnd('\n'))!.Teks);
        Assert.Null(Progres.Urai(" ##/h/a.mp4"));
        Assert.Equal(Jenis.Bagian, Progres.Urai("[download] Destination: a.mp4")!.Jenis);
        Assert.Equal(Jenis.Gabung, Progres.Urai("[Merger] Merging formats into \"a.mp4\"")!.Jenis);
        var g = Progres.Urai("ERROR: [generic] x: HTTP Error 403: Forbidden")!;
        Assert.Equal(Jenis.Galat, g.Jenis);
        // HTTP 403 counts as a passing failure worth retrying, while 404 does not.
        Assert.True(Progres.GagalSesaat(g.Teks!));
        Assert.False(Progres.GagalSesaat("ERROR: HTTP Error 404: Not Found"));
    }
}

public class TerlarangTests
{
    [Fact]
    public void Cocok_HostSubdomainTitikAkhirTanpaSkema()
    {
        // Matching covers the host, any subdomain, a trailing dot and input without a scheme, but
        // not a longer name that only ends the same way.
        Assert.True(Terlarang.Cocok("https://siaranku.example/v/1"));
        Assert.True(Terlarang.Cocok("https://live.siaranku.example/"));
        Assert.True(Terlarang.Cocok("https://siaranku.example./v"));
        Assert.True(Terlarang.Cocok("siaranku.example/v/1"));
        Assert.False(Terlarang.Cocok("https://bukansiaranku.example/"));
        Assert.Equal(Terlarang.Pesan, Assert.Throws<InvalidOperationException>(() => Terlarang.Periksa("https://siaranku.example/")).Message);
    }
}

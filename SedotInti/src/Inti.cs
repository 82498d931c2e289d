/*
 * Builds argument lists for an external downloader command, checks those lists against the
 * free-tier rules, and handles login cookies. Argumen.Saring accepts only whitelisted user
 * options, and Susun places them after a fixed block of output options and before the URL.
 * Gerbang.Periksa then inspects the finished list, using the values that follow each option, and
 * throws unless the caller is pro. BerkasKuki maps a URL to a login site, decides from its cookies
 * whether the user is signed in, and writes them in the Netscape cookie text format.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Sedot.Inti;

/// <summary>Memisahkan opsi dari URL dan menjaga agar pilihan pengguna tidak menginjak opsi keluaran bawaan.</summary>
public static partial class Argumen
{
    /// <summary>
    /// Maps each accepted option to the number of values that must follow it. Any option not listed
    /// here is rejected by Saring, so users cannot override the fixed output options that Susun
    /// sets.
    /// </summary>
    private static readonly Dictionary<string, int> Boleh = new()
    {
        ["-f"] = 1,
        ["-x"] = 0,
        ["--audio-format"] = 1,
        ["--audio-quality"] = 1,
        ["--merge-output-format"] = 1,
        ["-N"] = 1,
        ["--downloader"] = 1,
        ["--downloader-args"] = 1
    };

    public static List<string> Saring(IEnumerable<string>? args)
    {
        var hasil = new List<string>();
        var daftar = (args ?? []).ToList();
        for (int i = 0; i < daftar.Count; i++)
        {
            var arg = daftar[i];
            if (!Boleh.TryGetValue(arg, out var jumlah))
                throw new ArgumentException($"opsi tak dikenal: {arg}");
            // The last value this option needs sits at index i + jumlah. For example, ["-f"] alone
            // has i = 0 and count 1, and 0 + 1 >= 1 throws.
            if (i + jumlah >= daftar.Count) throw new ArgumentException($"opsi tanpa nilai: {arg}");
            hasil.Add(arg);
            for (int j = 0; j < jumlah; j++)
            {
                // Pre-incrementing i consumes the value, so the outer loop skips it. Values are
                // not checked against Boleh, so in "-f -x" the "-x" is taken as the format.
                var nilai = daftar[++i];
                if (arg == "--downloader-args" && !nilai.StartsWith("aria2c:", StringComparison.Ordinal))
                    throw new ArgumentException("downloader-args hanya untuk aria2c");
                hasil.Add(nilai);
            }
        }
        return hasil;
    }

    /// <summary>
    /// "{ARIA2C}" is a placeholder value, for example after "--downloader", which Susun replaces
    /// with the real aria2c path.
    /// </summary>
    public static bool PakaiAria2(IEnumerable<string> args) => args.Contains("{ARIA2C}");

    public static List<string> Susun(IEnumerable<string> pilihan, string url, string folderHasil, string folderSementara,
        string aria2c, string folderFfmpeg, string? kuki = null)
    {
        // Only absolute http or https URLs are accepted; anything else throws before any list is
        // built.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            throw new ArgumentException("tautan harus http(s)");
        var baris = new List<string>
        {
            "--no-playlist", "--newline", "--no-warnings", "--no-quiet", "--no-colors",
            "--encoding", "utf-8", "--no-mtime", "--windows-filenames", "--continue",
            "--retries", "10", "--fragment-retries", "10",
            "--progress-template", Progres.Templat,
            "--print", "after_move:" + Progres.AwalanBerkas + "%(filepath)s",
            "-P", "home:" + folderHasil, "-P", "temp:" + folderSementara,
            "-o", "%(title).120B [%(id)s]%(height& {}p|)s.%(ext)s"
        };
        // An empty ffmpeg folder or cookie value leaves out its option pair entirely.
        if (!string.IsNullOrEmpty(folderFfmpeg)) { baris.Add("--ffmpeg-location"); baris.Add(folderFfmpeg); }
        if (!string.IsNullOrEmpty(kuki)) { baris.Add("--cookies"); baris.Add(kuki); }
        // Filtering runs before the placeholder swap, so invalid user options still throw here.
        // The aria2c path is never itself checked against Boleh.
        baris.AddRange(Saring(pilihan).Select(x => x == "{ARIA2C}" ? aria2c : x));
        // The "--" ends option parsing, so a URL beginning with "-" cannot be read as an option.
        baris.Add("--"); baris.Add(url);
        return baris;
    }

    /// <summary>
    /// URLs containing list=RD get items 1 to 50; every other playlist gets items 1 to 1000.
    /// </summary>
    public static List<string> DaftarPutar(string url) =>
        ["-J", "--flat-playlist", "--yes-playlist",
         "--playlist-items", MixYt().IsMatch(url) ? "1:50" : "1:1000",
         "--no-warnings", "--encoding", "utf-8", "--", url];

    [GeneratedRegex(@"[?&]list=RD")]
    private static partial Regex MixYt();

    public static List<string> Info(string url, string? kuki = null)
    {
        var daftar = new List<string> { "-J", "--no-playlist", "--no-warnings", "--encoding", "utf-8" };
        if (!string.IsNullOrEmpty(kuki)) { daftar.Add("--cookies"); daftar.Add(kuki); }
        daftar.Add("--"); daftar.Add(url);
        return daftar;
    }
}

/// <summary>Kontrak gratis diterapkan di backend lintas platform. Tampilan pengguna bukan satu-satunya penjaga.</summary>
public static partial class Gerbang
{
    public const int BatasGratis = 548;
    public const string KualitasMp3Gratis = "128K";
    private static readonly HashSet<string> Terkecil = ["w", "wv*", "sd"];

    /// <summary>
    /// Returns silently when allowed and throws InvalidOperationException otherwise. Nilai collects
    /// the value after every occurrence of an option, so a repeated option is checked in each of
    /// its uses.
    /// </summary>
    public static void Periksa(IReadOnlyList<string> args, bool pro)
    {
        List<string> Nilai(string opsi)
        {
            var hasil = new List<string>();
            for (int i = 0; i + 1 < args.Count; i++) if (args[i] == opsi) hasil.Add(args[i + 1]);
            return hasil;
        }
        if (pro || args is null) return;
        // Audio extraction needs at least one format and one quality value. Every format value
        // must be mp3 and every quality value must be 128K.
        if (args.Contains("-x"))
        {
            var formatAudio = Nilai("--audio-format"); var kualitasAudio = Nilai("--audio-quality");
            if (formatAudio.Count == 0 || kualitasAudio.Count == 0 ||
                formatAudio.Any(v => v != "mp3") || kualitasAudio.Any(v => v != KualitasMp3Gratis))
                throw Khusus();
            return;
        }
        // Without -x, at least one -f value is required.
        var pilihanFormat = Nilai("-f");
        if (pilihanFormat.Count == 0) throw Khusus();
        // Each "/" alternative must pass on its own. Each may have at most one "+" part, and that
        // part must start with "ba" or "wa".
        foreach (var pilihan in pilihanFormat.SelectMany(v => v.Split('/')))
        {
            var bagian = pilihan.Split('+');
            if (bagian.Length > 2 || (bagian.Length == 2 && !bagian[1].StartsWith("ba") && !bagian[1].StartsWith("wa")))
                throw Khusus();
            // A video part passes if it is in Terkecil or if its smallest height or width bound is
            // at most 548. "bv*[height<=720][width<=400]" gives min 400 and passes. "bv*" has no
            // bound, so it becomes int.MaxValue and throws.
            if (!Terkecil.Contains(bagian[0]) && Batas().Matches(bagian[0])
                    .Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(int.MaxValue).Min() > BatasGratis)
                throw Khusus();
        }
    }

    [GeneratedRegex(@"\[(?:height|width)<=(\d+)\]")]
    private static partial Regex Batas();
    private static InvalidOperationException Khusus() => new("Kualitas ini khusus Sedot Pro.");
}

public sealed record Kuki(string Nama, string Nilai, string Domain, string Jalur = "/", bool Aman = true, long Kedaluwarsa = 0);

/// <summary>Kuki login untuk video privat.</summary>
public static class BerkasKuki
{
    public static readonly string[] Situs = ["instagram", "facebook", "youtube"];

    /// <summary>
    /// A host matches a domain exactly or as a subdomain. The "." prefix keeps a host like
    /// notyoutube.com from matching.
    /// </summary>
    public static string? SitusUntuk(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var host = uri.Host.ToLowerInvariant();
        bool Cocok(string d) => host == d || host.EndsWith("." + d, StringComparison.Ordinal);
        if (Cocok("instagram.com") || Cocok("instagr.am")) return "instagram";
        if (Cocok("facebook.com") || Cocok("fb.watch") || Cocok("fb.com")) return "facebook";
        if (Cocok("youtube.com") || Cocok("youtu.be")) return "youtube";
        return null;
    }

    /// <summary>
    /// Any site string other than instagram or youtube falls back to Facebook, here and in UrlKuki
    /// and Nama.
    /// </summary>
    public static string UrlMasuk(string situs) => situs switch
    {
        "instagram" => "https://www.instagram.com/accounts/login/",
        "youtube" => "https://accounts.google.com/ServiceLogin?service=youtube&continue=https%3A%2F%2Fwww.youtube.com%2F",
        _ => "https://m.facebook.com/login/"
    };

    public static string[] UrlKuki(string situs) => situs switch
    {
        "instagram" => ["https://www.instagram.com/"],
        "youtube" => ["https://www.youtube.com/", "https://m.youtube.com/"],
        _ => ["https://www.facebook.com/", "https://m.facebook.com/"]
    };

    public static string Nama(string situs) => situs switch { "instagram" => "Instagram", "youtube" => "YouTube", _ => "Facebook" };

    /// <summary>Cookie penentu login.
    /// YouTube memakai SAPISID (login Google lama) dengan 3PSID sebagai penjajaran (Google terkini).</summary>
    public static bool SudahMasuk(string situs, IEnumerable<Kuki> daftar)
    {
        // Cookies with empty values are ignored, so a blanked session cookie does not count as
        // signed in.
        var nama = daftar.Where(k => !string.IsNullOrEmpty(k.Nilai)).Select(k => k.Nama).ToHashSet();
        return situs switch
        {
            "instagram" => nama.Contains("sessionid"),
            "youtube" => nama.Contains("SAPISID") || nama.Contains("__Secure-3PSID"),
            _ => nama.Contains("c_user") && nama.Contains("xs")
        };
    }

    public static string Netscape(IEnumerable<Kuki> daftar, long kini)
    {
        var sb = new StringBuilder("# Netscape HTTP Cookie File\n# Dibuat Sedot dari login di dalam app. Jangan dibagikan: isinya sesi akunmu.\n");
        foreach (var k in daftar)
        {
            // A tab or newline would break the tab-separated line, so such cookies are skipped, as
            // are unnamed ones.
            if (string.IsNullOrEmpty(k.Nama) || k.Nama.Contains('\t') || k.Nilai.Contains('\t') ||
                k.Nama.Contains('\n') || k.Nilai.Contains('\n')) continue;
            // The domain is forced to start with a dot to match the TRUE subdomain flag written
            // next.
            var domain = k.Domain.StartsWith('.') ? k.Domain : "." + k.Domain.TrimStart('.');
            // Kedaluwarsa 0 becomes kini plus 30 days, which is kini + 2,592,000 seconds.
            var exp = k.Kedaluwarsa > 0 ? k.Kedaluwarsa : kini + 30 * 24 * 3600;
            sb.Append(domain).Append("\tTRUE\t").Append(string.IsNullOrEmpty(k.Jalur) ? "/" : k.Jalur)
              .Append('\t').Append(k.Aman ? "TRUE" : "FALSE").Append('\t').Append(exp)
              .Append('\t').Append(k.Nama).Append('\t').Append(k.Nilai).Append('\n');
        }
        return sb.ToString();
    }
}

public sealed record StatusLisensi(string Sumber, long Sampai)
{
    /// <summary>
    /// A Sampai of 0 means the licence never expires.
    /// </summary>
    public bool Selamanya => Sampai == 0;
}

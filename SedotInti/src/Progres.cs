/*
 * Turns single lines of downloader stdout into Kabar messages, or null for lines it does not use.
 * Urai is the only public entry point for parsing: lines starting with @@ go to the template
 * parser, ## lines become a file message, bracketed [# lines go to the regex parser, and known
 * step prefixes become part, merge or error messages. Numbers that are missing or cannot be parsed
 * come back as null rather than zero. GagalSesaat separately classifies an error text as
 * transient.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sedot.Inti;

/// <summary>
/// Pengurai keluaran pengunduh. Dua format masuk:
/// 1. balikan templat "download:@@..." (lihat Templat)
/// 2. keluaran yt-dlp/aria2 biasa
/// Bidang bernilai "NA" jatuh ke null.
/// </summary>
public static partial class Progres
{
    /// <summary>
    /// Field order must match the indices UraiTemplat reads: 1 is downloaded bytes, 2 total, 3
    /// estimated total, 4 speed and 5 ETA; status and the fragment fields are split off but not
    /// read.
    /// </summary>
    public const string Templat =
        "download:@@%(progress.status)s|%(progress.downloaded_bytes)s"
        + "|%(progress.total_bytes)s|%(progress.total_bytes_estimate)s"
        + "|%(progress.speed)s|%(progress.eta)s"
        + "|%(progress.fragment_index)s|%(progress.fragment_count)s";

    public const string AwalanBerkas = "##";

    /// <summary>
    /// Matches a summary such as [#ab12 1.5MiB/10MiB(15%) CN:4 DL:2MiB ETA:4m5s], capturing each
    /// number apart from its unit; speed and ETA are optional groups.
    /// </summary>
    [GeneratedRegex(
        @"^\[#[0-9a-f]+ (?<dl>[\d.]+)(?<sd>[KMGT]?i?B)/(?<tt>[\d.]+)(?<st>[KMGT]?i?B)"
        + @"(?:\(\d+%\))?(?: CN:\d+)?(?: DL:(?<sp>[\d.]+)(?<ss>[KMGT]?i?B))?"
        + @"(?: ETA:(?<eta>[\dhms]+))?\]")]
    private static partial Regex Aria2();

    /// <summary>
    /// Every part is optional, so this always matches, even on an empty string; parts that are
    /// absent count as zero in Detik.
    /// </summary>
    [GeneratedRegex(@"(?:(?<h>\d+)h)?(?:(?<m>\d+)m)?(?:(?<s>\d+)s)?")]
    private static partial Regex Durasi();

    /// <summary>Urai satu baris stdout. null bila bukan yang dipakai.</summary>
    public static Kabar? Urai(string baris)
    {
        if (string.IsNullOrWhiteSpace(baris)) return null;
        // Stripping the carriage return lets lines with CRLF endings match the prefixes and parse
        // their last field.
        baris = baris.TrimEnd('\r');
        if (baris.StartsWith("@@", StringComparison.Ordinal))
            return UraiTemplat(baris[2..]);
        if (baris.StartsWith(AwalanBerkas, StringComparison.Ordinal))
            return new Kabar(Jenis.Berkas, Teks: baris[AwalanBerkas.Length..]);
        // The @@ and ## prefixes are tested before trimming, so they must start the line; the
        // other markers may follow leading spaces.
        var a = baris.TrimStart();
        if (a.StartsWith("[#", StringComparison.Ordinal)) return UraiAria2(a);
        if (a.StartsWith("[download] Destination:", StringComparison.Ordinal))
            return new Kabar(Jenis.Bagian);
        if (a.StartsWith("[Merger]", StringComparison.Ordinal)
            || a.StartsWith("[ExtractAudio]", StringComparison.Ordinal)
            || a.StartsWith("[VideoConvertor]", StringComparison.Ordinal)
            || a.StartsWith("[FixupM3u8]", StringComparison.Ordinal))
            return new Kabar(Jenis.Gabung);
        if (a.StartsWith("ERROR:", StringComparison.Ordinal))
            return new Kabar(Jenis.Galat, Teks: a);
        return null;
    }

    /// <summary>HTTP 403 dianggap galat sesaat.</summary>
    public static bool GagalSesaat(string galat) =>
        galat.Contains("HTTP Error 403", StringComparison.Ordinal);

    private static Kabar? UraiTemplat(string isi)
    {
        var q = isi.Split('|');
        // Index 5 (ETA) is the last field read, so a line cut short before it is ignored.
        if (q.Length < 6) return null;
        var dl = Bil(q[1]);
        // An exact total is preferred; when it is NA, the estimate is used instead.
        var total = Bil(q[2]) ?? Bil(q[3]);
        return new Kabar(Jenis.Progres,
            dl is { } x ? (long)x : null,
            total is { } y ? (long)y : null,
            Bil(q[4]), Bil(q[5]));
    }

    private static Kabar? UraiAria2(string baris)
    {
        var m = Aria2().Match(baris);
        if (!m.Success) return null;
        var dl = Bait(m.Groups["dl"].Value, m.Groups["sd"].Value);
        var tt = Bait(m.Groups["tt"].Value, m.Groups["st"].Value);
        // A total of zero is reported as unknown (null) rather than 0.
        return new Kabar(Jenis.Progres, (long)dl,
            tt > 0 ? (long)tt : null,
            m.Groups["sp"].Success ? Bait(m.Groups["sp"].Value, m.Groups["ss"].Value) : null,
            m.Groups["eta"].Success ? Detik(m.Groups["eta"].Value) : null);
    }

    /// <summary>
    /// NA and other text fail TryParse and give null; the text NaN parses but is rejected
    /// explicitly.
    /// </summary>
    private static double? Bil(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
        && !double.IsNaN(d) ? d : null;

    /// <summary>
    /// Decimal and binary suffixes both use 1024, so 1.5 with MiB gives 1572864; a plain B or an
    /// empty unit returns the number unchanged.
    /// </summary>
    private static double Bait(string angka, string satuan)
    {
        var n = double.Parse(angka, CultureInfo.InvariantCulture);
        return satuan switch
        {
            "KiB" or "KB" => n * 1024,
            "MiB" or "MB" => n * 1024 * 1024,
            "GiB" or "GB" => n * 1024 * 1024 * 1024,
            "TiB" or "TB" => n * 1024 * 1024 * 1024 * 1024,
            _ => n,
        };
    }

    private static double Detik(string s)
    {
        var m = Durasi().Match(s);
        double J(string g) => m.Groups[g].Success
            ? double.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture) : 0;
        // For example, 1h2m5s gives 3600 + 120 + 5 = 3725 seconds.
        return J("h") * 3600 + J("m") * 60 + J("s");
    }
}

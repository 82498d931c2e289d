/*
 * Decides whether a URL points at a blocked host. Cocok reduces the input to a lowercase host and
 * compares it with fixed names and suffixes; Periksa throws with Pesan when it matches.
 */
using System;

namespace Sedot.Inti;

/// <summary>
/// Tautan yang tidak boleh diunduh lewat Sedot.
/// </summary>
public static class Terlarang
{
    public const string Pesan = "Tautan Siaranku tidak bisa diunduh dengan Sedot.";

    public static bool Cocok(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        url = url.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Host.Length == 0)
            if (!Uri.TryCreate("http://" + url, UriKind.Absolute, out u)) return false;
        var h = u.Host.ToLowerInvariant().TrimEnd('.');
        return h == "siaranku.example"
            || h.EndsWith(".siaranku.example", StringComparison.Ordinal)
            || h is "100.81.89.47" or "minipc"
            || h.StartsWith("minipc.", StringComparison.Ordinal)
            && h.EndsWith(".ts.net", StringComparison.Ordinal);
    }

    public static void Periksa(string url)
    {
        if (Cocok(url)) throw new InvalidOperationException(Pesan);
    }
}

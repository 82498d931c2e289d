using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace Sedot.Inti;

/// <summary>Pembaruan program: unduh pemasang, periksa SHA-256, lalu jalankan.</summary>
public static class Pembaru
{
    public static async Task<string> UnduhAsync(string versi, string url, string sha256, IProgress<int>? progres)
    {
        Directory.CreateDirectory(Folder.Data);
        var berkas = Path.Combine(Folder.Data, "Sedot-" + versi + "-pasang.exe");
        using (var http = new HttpClient())
        using (var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            r.EnsureSuccessStatusCode();
            long total = r.Content.Headers.ContentLength ?? 0, dapat = 0;
            using var masuk = await r.Content.ReadAsStreamAsync();
            using var keluar = File.Create(berkas);
            var buf = new byte[81920];
            int n, persen = -1;
            while ((n = await masuk.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                await keluar.WriteAsync(buf, 0, n);
                dapat += n;
                // Persen hanya dilaporkan saat berubah, bukan tiap potongan.
                if (total > 0 && (int)(dapat * 100 / total) is var kini && kini != persen)
                    progres?.Report(persen = kini);
            }
        }

        string hash;
        using (var sha = SHA256.Create())
        using (var f = File.OpenRead(berkas))
            hash = BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
        if (!string.Equals(hash, sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(berkas);
            throw new InvalidOperationException("Berkas pembaruan rusak (SHA-256 tidak cocok). Coba lagi nanti.");
        }
        Catatan.Tulis("pembaruan " + versi + " diunduh");
        return berkas;
    }

    public static void Pasang(string berkas)
    {
        Catatan.Tulis("pasang " + berkas);
        Process.Start(new ProcessStartInfo(berkas) { UseShellExecute = true });
    }
}

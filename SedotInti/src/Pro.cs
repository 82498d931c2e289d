using System.Text.Json.Nodes;

namespace Sedot.Inti;

/// <summary>Status Sedot Pro: hanya token yang diterima Lisensi.Baca dengan kunci bawaan.</summary>
public static class Pro
{
    static string BerkasToken => Path.Combine(Folder.Data, "lisensi.txt");

    /// <summary>Id perangkat ini, dibuat sekali dan disimpan; lisensi dibeli untuk id ini.</summary>
    public static string Id { get; } = BuatId();

    static string BuatId()
    {
        var berkas = Path.Combine(Folder.Data, "perangkat.txt");
        if (File.Exists(berkas) && File.ReadAllText(berkas).Trim() is { Length: > 0 } ada) return ada;
        Directory.CreateDirectory(Folder.Data);
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(berkas, id);
        return id;
    }

    static long Kini => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    static StatusLisensi? Status() =>
        File.Exists(BerkasToken) ? Lisensi.Baca(File.ReadAllText(BerkasToken).Trim(), Id, Kini) : null;

    public static bool Aktif => Status() is not null;

    public static JsonObject Json()
    {
        var s = Status();
        return new JsonObject { ["aktif"] = s is not null, ["id"] = Id, ["sumber"] = s?.Sumber, ["sampai"] = s?.Sampai };
    }

    /// <summary>Token yang ditolak Lisensi.Baca ditolak dengan pesan; yang sah disimpan bila lebih kuat.</summary>
    public static void Simpan(string token)
    {
        token = token.Trim();
        var baru = Lisensi.Baca(token, Id, Kini)
                   ?? throw new InvalidOperationException("Token lisensi tidak sah untuk perangkat ini.");
        if (!Lisensi.LebihKuat(baru, Status())) return;
        Directory.CreateDirectory(Folder.Data);
        File.WriteAllText(BerkasToken, token);
        Catatan.Tulis("lisensi: " + baru.Sumber);
    }

    public static void Cabut()
    {
        File.Delete(BerkasToken);
        Catatan.Tulis("lisensi: dicabut");
    }
}

using System.Text.Json;

namespace Sedot.Inti;

/// <summary>Pengaturan pengguna di pengaturan.json dalam Folder.Data.</summary>
public sealed class Pengaturan
{
    static string Berkas => Path.Combine(Folder.Data, "pengaturan.json");

    /// <summary>Dibaca sekali; bawaan kalau berkasnya belum ada atau rusak.</summary>
    public static Pengaturan Isi { get; } = Baca();

    /// <summary>Halaman mengambil tautan yang disalin sendiri.</summary>
    public bool Clipboard { get; set; }

    /// <summary>Versi baru terakhir yang sudah dikabarkan.</summary>
    public string? KabarVersi { get; set; }

    static Pengaturan Baca()
    {
        try { return JsonSerializer.Deserialize<Pengaturan>(File.ReadAllText(Berkas), Tugas.Json) ?? new(); }
        catch { return new(); }
    }

    public void Simpan()
    {
        Directory.CreateDirectory(Folder.Data);
        File.WriteAllText(Berkas, JsonSerializer.Serialize(this, Tugas.Json));
    }
}

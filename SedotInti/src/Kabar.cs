namespace Sedot.Inti;

/// <summary>
/// Jenis tells which fields of Kabar carry data for a given event.
/// </summary>
public enum Jenis { Progres, Bagian, Gabung, Berkas, Galat }

/// <summary>
/// Pesan terurai dari satu baris keluaran pengunduh.
/// </summary>
public sealed record Kabar(Jenis Jenis, long? Unduh = null, long? Total = null,
    double? Kecepatan = null, double? Eta = null, string? Teks = null);

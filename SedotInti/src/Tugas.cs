/*
 * Holds one download's state, serialized with shared options that write camelCase names and omit
 * nulls. Status is a plain string, and Hidup treats antre, jalan, gabung and ulang as active.
 * Salin makes a shallow copy, so the Args and Cadangan lists are shared with the original.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sedot.Inti;

/// <summary>
/// Sebuah unduhan.
/// </summary>
public sealed class Tugas
{
    /// <summary>
    /// Shared so that every serialization of Tugas uses the same naming; null Sampul, Label,
    /// Berkas, Galat and Cadangan are left out of the output.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public string Judul { get; set; } = "";
    public string? Sampul { get; set; }
    public string? Label { get; set; }
    public string Status { get; set; } = "antre";
    public List<string> Args { get; set; } = [];
    public bool Audio { get; set; }
    public double Persen { get; set; }
    public double Kecepatan { get; set; }
    public double Eta { get; set; }
    public long Unduh { get; set; }
    public long Total { get; set; }

    public int Bagian { get; set; }
    public string? Berkas { get; set; }
    public long UkuranAkhir { get; set; }
    public string? Galat { get; set; }

    /// <summary>
    /// Creation time in Unix seconds.
    /// </summary>
    public long Dibuat { get; set; }

    public List<string>? Cadangan { get; set; }
    public bool PakaiCadangan { get; set; }
    public bool DicobaUlang { get; set; }

    public bool Hidup => Status is "antre" or "jalan" or "gabung" or "ulang";

    public Tugas Salin() => (Tugas)MemberwiseClone();
}

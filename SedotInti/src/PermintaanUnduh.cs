/*
 * Holds the inputs for one download request as a plain mutable object; Url, Judul and Args start
 * non-null, while the nullable fields stay absent unless set.
 */
using System.Collections.Generic;

namespace Sedot.Inti;

/// <summary>
/// Permintaan sebuah unduhan. Medannya sama dengan Tugas.
/// </summary>
public sealed class PermintaanUnduh
{
    public string Url { get; set; } = "";
    public string Judul { get; set; } = "";
    public string? Sampul { get; set; }
    public string? Label { get; set; }
    public bool Audio { get; set; }
    public List<string> Args { get; set; } = [];
    public long Ukuran { get; set; }
    public List<string>? Cadangan { get; set; }
}

using System.Reflection;

namespace Sedot.Inti;

/// <summary>Catatan kejadian di catatan.txt dalam Folder.Data.</summary>
public static class Catatan
{
    static readonly object Kunci = new();

    /// <summary>Versi program (major.minor.build).</summary>
    public static string Versi { get; } =
        (Assembly.GetEntryAssembly() ?? typeof(Catatan).Assembly).GetName().Version!.ToString(3);

    public static void Tulis(string teks)
    {
        // Catatan yang gagal ditulis tidak boleh menghentikan program.
        try
        {
            lock (Kunci)
            {
                Directory.CreateDirectory(Folder.Data);
                File.AppendAllText(Path.Combine(Folder.Data, "catatan.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {teks}{Environment.NewLine}");
            }
        }
        catch { }
    }
}

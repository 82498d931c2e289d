namespace Sedot.Inti;

/// <summary>Letak folder program dan data pengguna.</summary>
public static class Folder
{
    /// <summary>Data pengguna (akun, pengaturan, lisensi, catatan): Local AppData\Sedot.</summary>
    public static string Data { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sedot");

    /// <summary>Halaman antarmuka, di samping program.</summary>
    public static string Ui => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui");

    /// <summary>Folder hasil unduhan bawaan: Downloads\Sedot.</summary>
    public static string Hasil => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Sedot");

    /// <summary>Alat luaran yang ikut dipasang (yt-dlp, aria2c, ffmpeg).</summary>
    public static string Alat => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "alat");
}

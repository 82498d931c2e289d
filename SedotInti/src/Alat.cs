namespace Sedot.Inti;

/// <summary>Lokasi alat luaran: yt-dlp, aria2c, folder ffmpeg, dan qjs bila ada.</summary>
public sealed record Alat(
    string YtDlp,
    string Aria2c,
    string FolderFfmpeg,
    string? Qjs = null);

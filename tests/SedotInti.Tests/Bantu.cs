/*
 * Shared test helpers: a module initializer points the home and data folders at a temp directory
 * before any test runs, helpers give out fresh temp folders and locate the stub yt-dlp script, and
 * Peladen serves fixed bytes over loopback HTTP for the engine and updater tests.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Sedot.Inti.Tests;

static class Bantu
{
    /// <summary>Folder data dan rumah pengguna diarahkan ke folder sementara, jauh dari milik pengguna.</summary>
    [ModuleInitializer]
    internal static void Awal()
    {
        // Runs once when the assembly loads, before any test, so code that reads HOME or
        // XDG_DATA_HOME writes under this temp folder.
        var rumah = Directory.CreateTempSubdirectory("sedot-uji").FullName;
        Environment.SetEnvironmentVariable("HOME", rumah);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(rumah, "data"));
    }

    /// <summary>
    /// Each call makes a new uniquely named folder, so tests never share files.
    /// </summary>
    public static string Sementara() => Directory.CreateTempSubdirectory("sedot-uji").FullName;

    /// <summary>stubs/bin/yt-dlp dari akar repositori.</summary>
    public static string YtDlp()
    {
        // Walks up from the test output folder until it finds the repository root holding
        // stubs/bin/yt-dlp.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "stubs", "bin", "yt-dlp"))) d = d.Parent!;
        return Path.Combine(d.FullName, "stubs", "bin", "yt-dlp");
    }
}

/// <summary>Peladen HTTP di loopback: /video.mp4, /lambat.mp4 (pelan), /403, /pasang.exe.</summary>
sealed class Peladen : IDisposable
{
    /// <summary>
    /// 300,000 bytes where byte i is (i × 7) mod 256, so a truncated or shifted copy fails
    /// comparison.
    /// </summary>
    public static readonly byte[] Isi = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
    readonly HttpListener _l = new();
    public string Alamat { get; }

    public Peladen()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped so HttpListener can bind
        // that port.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        Alamat = $"http://127.0.0.1:{((IPEndPoint)t.LocalEndpoint).Port}/";
        t.Stop();
        _l.Prefixes.Add(Alamat);
        _l.Start();
        // Each request runs on its own task, so the slow download never blocks other requests.
        _ = Task.Run(async () => { while (_l.IsListening) { var c = await _l.GetContextAsync(); _ = Task.Run(() => Layani(c)); } });
    }

    static async Task Layani(HttpListenerContext c)
    {
        var r = c.Response;
        // Failures such as a client dropping the connection mid-stream abort the response instead
        // of escaping the task.
        try
        {
            switch (c.Request.Url!.AbsolutePath)
            {
                case "/video.mp4" or "/pasang.exe":
                    r.ContentType = "video/mp4";
                    r.ContentLength64 = Isi.Length;
                    await r.OutputStream.WriteAsync(Isi);
                    break;
                case "/lambat.mp4":
                    r.ContentType = "video/mp4";
                    // 100 copies of Isi make 30,000,000 bytes with a 300 ms pause per chunk, about
                    // 30 seconds, long enough to cancel or restart mid-download.
                    r.ContentLength64 = 100 * Isi.Length;
                    for (int i = 0; i < 100; i++) { await r.OutputStream.WriteAsync(Isi); await Task.Delay(300); }
                    break;
                default:
                    r.StatusCode = c.Request.Url.AbsolutePath == "/403" ? 403 : 404;
                    break;
            }
            r.Close();
        }
        catch (Exception) { r.Abort(); }
    }

    public void Dispose() => _l.Close();
}

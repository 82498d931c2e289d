// Stand-in for Microsoft Edge WebView2, which does not exist on Linux. It holds only the members that
// Sedot calls. The page of a virtual host is served on a loopback HttpListener for a real browser
// (Chromium), with a script that gives the page window.chrome.webview; other sites are not loaded
// (there is no network), and the cookie store is cookies.txt in the user data folder, written by hand
// to stand for what a sign-in leaves.
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly Label _alamat = new() { Dock = DockStyle.Fill, ForeColor = Color.Silver, TextAlign = ContentAlignment.MiddleCenter };

        public WebView2() => Controls.Add(_alamat);

        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? env)
        {
            CoreWebView2 ??= new CoreWebView2(this, env?.UserDataFolder ?? ".");
            return Task.CompletedTask;
        }

        internal void Tampilkan(string alamat) => _alamat.Text = "Halaman Sedot dilayani di\n" + alamat;
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect }

    public class CoreWebView2Environment
    {
        public string UserDataFolder { get; private set; } = "";

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, object? options = null) =>
            Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder ?? "." });
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs(string pesan) : EventArgs
    {
        public string TryGetWebMessageAsString() => pesan;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs(bool berhasil) : EventArgs
    {
        public bool IsSuccess { get; } = berhasil;
        public CoreWebView2WebErrorStatus WebErrorStatus =>
            IsSuccess ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect;
    }

    public class CoreWebView2Cookie
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
        public string Domain { get; set; } = "";
        public string Path => "/";
        public bool IsSecure => true;
        public bool IsSession => true;
        public DateTime Expires => DateTime.MaxValue;
    }

    /// <summary>Cookies are the lines "domain TAB name TAB value" of cookies.txt.</summary>
    public class CoreWebView2CookieManager(string berkas)
    {
        List<CoreWebView2Cookie> Semua() => !File.Exists(berkas) ? [] :
            File.ReadAllLines(berkas).Select(b => b.Split('\t')).Where(b => b.Length >= 3)
                .Select(b => new CoreWebView2Cookie { Domain = b[0].Trim(), Name = b[1], Value = b[2] }).ToList();

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            var host = new Uri(uri).Host;
            return Task.FromResult(Semua().Where(c =>
            {
                var d = c.Domain.TrimStart('.');
                return host.Equals(d, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase);
            }).ToList());
        }

        public void DeleteCookie(CoreWebView2Cookie c) =>
            File.WriteAllLines(berkas, Semua().Where(x => x.Domain != c.Domain || x.Name != c.Name)
                .Select(x => x.Domain + "\t" + x.Name + "\t" + x.Value));
    }

    public class CoreWebView2
    {
        const string Jembatan = """
<script>(() => {
  const pendengar = []; let sambung;
  const siap = new Promise(r => sambung = r);
  window.chrome = window.chrome || {};
  window.chrome.webview = {
    postMessage: s => siap.then(() => fetch('/__webview2/kirim', { method: 'POST', body: String(s) })),
    addEventListener: (j, f) => { if (j === 'message') pendengar.push(f); },
    removeEventListener: (j, f) => { const i = pendengar.indexOf(f); if (i >= 0) pendengar.splice(i, 1); },
  };
  (async () => {
    for (let n = -1; ;) {
      try {
        const r = await (await fetch('/__webview2/tarik?n=' + n)).json();
        if (n < 0) sambung();
        n = r.n;
        for (const p of r.pesan) { const data = JSON.stringify(p); pendengar.slice().forEach(f => f({ data })); }
      } catch { await new Promise(r => setTimeout(r, 1000)); }
    }
  })();
})();</script>
""";

        readonly Control _kontrol;
        readonly List<string> _pesan = [];
        int _awal;
        TaskCompletionSource<bool> _baru = new();
        string? _host, _folder;
        HttpListener? _peladen;
        string _alamat = "";

        internal CoreWebView2(Control kontrol, string folderData)
        {
            _kontrol = kontrol;
            CookieManager = new CoreWebView2CookieManager(Path.Combine(folderData, "cookies.txt"));
        }

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void SetVirtualHostNameToFolderMapping(string host, string folder, CoreWebView2HostResourceAccessKind kind) =>
            (_host, _folder) = (host, folder);

        void DiUi(Action a) => _kontrol.BeginInvoke(a);

        public void Navigate(string uri)
        {
            var mulai = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, mulai);
            if (mulai.Cancel) return;
            var awalan = "https://" + _host + "/";
            if (_host == null || !uri.StartsWith(awalan, StringComparison.OrdinalIgnoreCase))
            {
                // No network here: another site never loads.
                DiUi(() => NavigationCompleted?.Invoke(this, new(false)));
                return;
            }
            if (_peladen == null)
            {
                var port = Environment.GetEnvironmentVariable("WEBVIEW2_PORT") is { Length: > 0 } p ? int.Parse(p) : PortBebas();
                _alamat = $"http://127.0.0.1:{port}/";
                _peladen = new HttpListener();
                _peladen.Prefixes.Add(_alamat);
                _peladen.Start();
                _ = Task.Run(async () => { while (true) { var c = await _peladen.GetContextAsync(); _ = Task.Run(() => LayaniAsync(c)); } });
            }
            var jalur = _alamat + uri.Substring(awalan.Length);
            Console.WriteLine("WebView2 stand-in: open " + jalur);
            ((WinForms.WebView2)_kontrol).Tampilkan(jalur);
        }

        static int PortBebas()
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return port;
        }

        public void PostWebMessageAsString(string json)
        {
            lock (_pesan)
            {
                _pesan.Add(json);
                _baru.TrySetResult(true);
            }
        }

        async Task LayaniAsync(HttpListenerContext c)
        {
            var r = c.Response;
            try
            {
                var jalur = Uri.UnescapeDataString(c.Request.Url.AbsolutePath);
                byte[] isi;
                if (jalur == "/__webview2/kirim")
                {
                    var pesan = new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    DiUi(() => WebMessageReceived?.Invoke(this, new(pesan)));
                    isi = [];
                }
                else if (jalur == "/__webview2/tarik")
                    isi = Encoding.UTF8.GetBytes(await TarikAsync(int.Parse(c.Request.QueryString["n"] ?? "-1")));
                else
                {
                    var berkas = Path.GetFullPath(Path.Combine(_folder!, jalur.TrimStart('/')));
                    if (!berkas.StartsWith(Path.GetFullPath(_folder!), StringComparison.Ordinal) || !File.Exists(berkas))
                    {
                        r.StatusCode = 404;
                        r.Close();
                        return;
                    }
                    isi = File.ReadAllBytes(berkas);
                    if (berkas.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                    {
                        var html = Encoding.UTF8.GetString(isi);
                        int i = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                        isi = Encoding.UTF8.GetBytes(i < 0 ? Jembatan + html : html.Insert(i + 6, Jembatan));
                        r.ContentType = "text/html; charset=utf-8";
                    }
                }
                r.ContentLength64 = isi.Length;
                r.OutputStream.Write(isi, 0, isi.Length);
                r.Close();
            }
            catch (Exception) { r.Abort(); }
        }

        /// <summary>Long poll: the messages from number n on, waiting up to 25 s for one.</summary>
        async Task<string> TarikAsync(int n)
        {
            if (n < 0)
            {
                // The page has loaded and connected.
                DiUi(() => NavigationCompleted?.Invoke(this, new(true)));
                lock (_pesan) return "{\"n\":" + (_awal + _pesan.Count) + ",\"pesan\":[]}";
            }
            Task tunggu;
            lock (_pesan)
            {
                if (_awal + _pesan.Count <= n)
                {
                    if (_baru.Task.IsCompleted) _baru = new();
                    tunggu = _baru.Task;
                }
                else tunggu = Task.CompletedTask;
            }
            await Task.WhenAny(tunggu, Task.Delay(25000));
            lock (_pesan)
            {
                // Messages the page has read are dropped.
                int buang = Math.Max(0, Math.Min(n - _awal, _pesan.Count));
                _pesan.RemoveRange(0, buang);
                _awal += buang;
                // Each message is JSON itself, so it goes into the array as it is.
                return "{\"n\":" + (_awal + _pesan.Count) + ",\"pesan\":[" + string.Join(",", _pesan) + "]}";
            }
        }
    }
}

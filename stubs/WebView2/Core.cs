// Yedek: WebView2 tarayıcısının yerine geçen sade sürüm (gerçeği yalnız Windows'ta çalışır).
// Sayfayı http/https ile çeker; başlığı ve bağlantıları gösterir. Betik çalıştırmaz, çizim yapmaz.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        // Tek ortam = tek oturum: bütün CoreWebView2'ler aynı HttpClient'ı ve aynı çerez kabını kullanır
        internal readonly HttpClient Istemci = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        /// <summary>
        /// This stub returns a fixed string, whereas the real method reports the installed WebView2
        /// Runtime's version.
        /// </summary>
        public static string GetAvailableBrowserVersionString() => "1.0.0-yedek";
        /// <summary>
        /// This stub ignores both folders; the real method uses them to pick the runtime and the
        /// user data folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
            => Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        /// <summary>
        /// The stub starts from a fixed user-agent string, unlike the real control, whose default
        /// is the browser's own.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 WebView2Yedek/1.0";
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// The real class carries IsSuccess and WebErrorStatus; this stub has neither, so a failed load
    /// looks like a good one.
    /// </summary>
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public sealed class CoreWebView2Deferral
    {
        readonly Action _bitince;
        internal CoreWebView2Deferral(Action bitince) { _bitince = bitince; }
        public void Complete() => _bitince();
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        internal bool Ertelendi;
        public string Uri { get; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { Ertelendi = true; return new CoreWebView2Deferral(Bitir); }
        internal void Bitir() => NewWindow?.Navigate(Uri);
    }

    // Sayfa: başlık, adres ve bağlantılar (adres, metin, yeni pencerede mi)
    internal sealed class Sayfa
    {
        public string Baslik, Adres, Hata;
        public List<(string Adres, string Metin, bool Yeni)> Baglantilar = new List<(string, string, bool)>();
    }

    public sealed class CoreWebView2
    {
        readonly CoreWebView2Environment _ortam;
        readonly Action<Sayfa> _goster;
        string _adres;
        internal CoreWebView2(CoreWebView2Environment ortam, Action<Sayfa> goster) { _ortam = ortam; _goster = goster; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";
        public event EventHandler<object> DocumentTitleChanged, WindowCloseRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void Reload() { if (_adres != null) Navigate(_adres); }

        public async void Navigate(string uri)
        {
            var b = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, b);
            if (b.Cancel) return;
            _adres = uri;
            var s = new Sayfa { Adres = uri };
            try
            {
                var istek = new HttpRequestMessage(HttpMethod.Get, uri);
                istek.Headers.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                using (var yanit = await _ortam.Istemci.SendAsync(istek))
                {
                    string html = await yanit.Content.ReadAsStringAsync();
                    s.Baslik = WebUtility.HtmlDecode(Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim());
                    foreach (Match a in Regex.Matches(html, @"<a\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    {
                        var href = Regex.Match(a.Groups[1].Value, @"href\s*=\s*[""']([^""']*)", RegexOptions.IgnoreCase);
                        if (!href.Success) continue;
                        string h = WebUtility.HtmlDecode(href.Groups[1].Value), metin = WebUtility.HtmlDecode(Regex.Replace(a.Groups[2].Value, "<[^>]*>", "").Trim());
                        s.Baglantilar.Add((System.Uri.TryCreate(new Uri(uri), h, out var u) ? u.OriginalString : h, metin == "" ? h : metin,
                            Regex.IsMatch(a.Groups[1].Value, @"target\s*=\s*[""']?_blank", RegexOptions.IgnoreCase)));
                    }
                }
            }
            catch (Exception ex) { s.Hata = ex.Message; }
            if (DocumentTitle != (s.Baslik ?? "")) { DocumentTitle = s.Baslik ?? ""; DocumentTitleChanged?.Invoke(this, null); }
            _goster(s);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        // Gösterilen sayfada bir bağlantıya tıklandı
        internal void Tiklandi(string adres, bool yeni)
        {
            if (adres.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                if (adres.Contains("window.close()")) WindowCloseRequested?.Invoke(this, null);
                return;
            }
            if (!yeni) { Navigate(adres); return; }
            var e = new CoreWebView2NewWindowRequestedEventArgs(adres);
            NewWindowRequested?.Invoke(this, e);
            if (!e.Ertelendi) e.Bitir();
        }
    }
}

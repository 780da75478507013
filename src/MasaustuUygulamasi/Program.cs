// LordeRia Masaüstü — güvenli, sade Windows sarmalayıcı.
// Yapmaz: çerez/oturum çalmak, ekran görüntüsü, gizli arka plan, ağ taraması, programı tekrar açmak.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PelroZo
{
    static class Program
    {
        // Hiçbir ayar dosyası yoksa açılan adres (ayar: uygulama klasöründeki lorderia-ayar.json)
        public const string VarsayilanAdres = "https://app.cocuk-paneli.example/panel";
        /// <summary>
        /// Per-user data folder under local application data; BaslatAsync creates it and keeps the
        /// browser profile in its "Tarayici" subfolder.
        /// </summary>
        public static readonly string VeriKlasoru = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LordeRia");
        public static readonly string Surum =
            (typeof(Program).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

        // Tüm sekmeler (ve pop-up'lar) tek süreçte aynı tarayıcı ortamını paylaşır — her biri
        // aynı oturumu paylaşır (örn. Veli Kapısı oturumu sekmeler arası geçerli olur).
        public static CoreWebView2Environment? Ortam;

        /// <summary>
        /// WinForms and the WebView2 control both need the main thread to be a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Zaten açıksa yeni pencere açma — var olanı öne getir (WebView2 aynı profili paylaşamaz)
            using var mutex = new System.Threading.Mutex(true, "Fenlevel.LordeRia.Masaustu", out bool yeni);
            // When another instance already owns the named mutex, yeni is false, so this instance
            // exits without opening any UI. The using keeps the mutex held for the whole run of
            // Main.
            if (!yeni)
            {
                // The search excludes the current process by Id and skips processes without a main
                // window handle. If nothing matches, no window is brought forward and this
                // instance still exits.
                var mevcut = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName)
                    .FirstOrDefault(p => p.Id != Process.GetCurrentProcess().Id && p.MainWindowHandle != IntPtr.Zero);
                if (mevcut != null) { Yerel.ShowWindow(mevcut.MainWindowHandle, 9); Yerel.SetForegroundWindow(mevcut.MainWindowHandle); }
                return;
            }

            // This must run before the first form is created.
            ApplicationConfiguration.Initialize();

            string? surum = null;
            // An exception from the version query is treated the same as a missing runtime.
            try { surum = CoreWebView2Environment.GetAvailableBrowserVersionString(); } catch { }
            // With no runtime, the user may open the download page through the shell. Either way
            // Main returns without creating a window.
            if (string.IsNullOrEmpty(surum))
            {
                if (MessageBox.Show("LordeRia'in çalışması için Microsoft Edge WebView2 bileşeni gerekiyor (Windows 10/11'de genellikle yüklüdür).\n\nİndirme sayfası açılsın mı? Kurduktan sonra LordeRia'i yeniden açın.",
                    "LordeRia", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo("https://go.microsoft.com/fwlink/p/?LinkId=2124703") { UseShellExecute = true });
                return;
            }

            Application.Run(new AnaPencere(Adres(args)));
        }

        static string Adres(string[] args)
        {
            string? a = args.FirstOrDefault(a => a.StartsWith("http", StringComparison.OrdinalIgnoreCase));
            if (a == null)
            {
                try
                {
                    string ayar = Path.Combine(AppContext.BaseDirectory, "lorderia-ayar.json");
                    // GetString throws when "adres" is not a string; the catch below swallows that
                    // and a malformed JSON, leaving a null.
                    if (File.Exists(ayar) && JsonDocument.Parse(File.ReadAllText(ayar)).RootElement.TryGetProperty("adres", out var v)) a = v.GetString();
                }
                catch { }
            }
            return Uri.TryCreate(a, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
                ? u.ToString() : VarsayilanAdres;
        }

        /// <summary>
        /// Returns null when the resource is absent. The stream is disposed once the Icon
        /// constructor has returned.
        /// </summary>
        public static Icon? Simge()
        {
            using var s = typeof(Program).Assembly.GetManifestResourceStream("lorderia.ico"); return s == null ? null : new Icon(s);
        }
        /// <summary>
        /// The stream is left open because Image.FromStream needs it for the image's lifetime.
        /// </summary>
        public static Image? Logo()
        {
            var s = typeof(Program).Assembly.GetManifestResourceStream("logo.png"); return s == null ? null : Image.FromStream(s);
        }

        // Her sekme için ortak ayarlar: durum çubuğu ve DevTools kapalı, yakınlaştırma açık, kullanıcı aracısına uygulama eki
        public static void Hazirla(CoreWebView2 c)
        {
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.AreDevToolsEnabled = false;   // Geliştirici araçları kapalı
            c.Settings.IsZoomControlEnabled = true;  // Ctrl + ± yakınlaştırma açık
            // The Contains check stops the suffix, e.g. " PelroZo/2.3.1 (Windows)", from being
            // appended twice to the same settings.
            if (!c.Settings.UserAgent.Contains("PelroZo/"))
                c.Settings.UserAgent = c.Settings.UserAgent + " PelroZo/" + Surum + " (Windows)";
        }

        // Web dışı şemalı bağlantıları (örn. mailto:, tel:) sisteme ver; yerel dosya yolları verilmez. true: engelle
        public static bool SistemeVer(string? adres)
        {
            // Unparseable strings and the http, https, about, blob and data schemes return false,
            // so WebView2 handles them itself. A mailto: link passes through and is handed to the
            // shell.
            if (!Uri.TryCreate(adres, UriKind.Absolute, out var u) || u.Scheme is "http" or "https" or "about" or "blob" or "data") return false;
            // file: URIs are blocked but not launched. A failed launch is swallowed and the method
            // still returns true.
            if (!u.IsFile) try { Process.Start(new ProcessStartInfo(adres!) { UseShellExecute = true }); } catch { }
            return true;
        }
    }

    /// <summary>
    /// Splash screen: a borderless, topmost, centered window that stays out of the taskbar and
    /// shows the logo and version. AnaPencere closes and disposes it.
    /// </summary>
    sealed class AcilisEkrani : Form
    {
        public AcilisEkrani()
        {
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false; TopMost = true; BackColor = Color.White;
            Size = new Size(560, 250); Icon = Program.Simge();
            var logo = new PictureBox { Image = Program.Logo(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(40, 30, 480, 150) };
            var yukl = new Label { Text = "Yükleniyor…   ·   Sürüm " + Program.Surum, ForeColor = Color.FromArgb(110, 110, 130), Font = new Font("Segoe UI", 9.5f), TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(0, 190, 560, 30) };
            Controls.Add(logo); Controls.Add(yukl);
            // Width-1 and Height-1 keep the right and bottom edges of the one-pixel frame inside
            // the client area.
            Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(220, 222, 232)); e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1); };
        }
    }

    sealed class AnaPencere : Form
    {
        readonly WebView2 _web; // ilk (ve sabit) sekme: LordeRia
        readonly string _adres;
        /// <summary>
        /// The 15-second timer closes the splash even if no navigation ever completes. _gecen
        /// counts from construction and sets the minimum splash time used in BaslatAsync.
        /// </summary>
        AcilisEkrani? _acilis; readonly System.Windows.Forms.Timer _acilisSure = new() { Interval = 15000 }; readonly Stopwatch _gecen = Stopwatch.StartNew();
        /// <summary>
        /// F11 restores this state when leaving borderless mode; it starts as Maximized because the
        /// window opens maximized.
        /// </summary>
        FormWindowState _oncekiDurum = FormWindowState.Maximized;
        // Üstteki sekme çubuğu
        readonly FlowLayoutPanel _serit; readonly Panel _icerik;
        /// <summary>
        /// Tab order used by Ctrl+Tab. The fixed main tab is added first and cannot be removed, so
        /// it always sits at index 0.
        /// </summary>
        readonly System.Collections.Generic.List<Sekme> _sekmeler = new();
        Sekme? _aktif;

        public AnaPencere(string adres)
        {
            _web = new WebView2 { Dock = DockStyle.Fill };
            _adres = adres;
            Text = "LordeRia"; Icon = Program.Simge(); MinimumSize = new Size(900, 600);
            BackColor = Color.FromArgb(240, 242, 247);
            StartPosition = FormStartPosition.Manual;
            // Normal boyuta dönüldüğünde ekranı kaplasın — kenarlarda belirgin boşluk
            var ca = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1366, 768);
            // Bounds for the Normal state keep margins of 40/30 px, capped at 1440x900. Example: a
            // 1366x728 working area gives a 1286x668 window.
            Bounds = new Rectangle(ca.X + 40, ca.Y + 30, Math.Min(1440, ca.Width - 80), Math.Min(900, ca.Height - 60));
            // The window opens borderless and maximized, the same state that TamEkran's
            // full-screen branch sets.
            FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized;

            _acilis = new AcilisEkrani();

            // The strip stays hidden until a second tab exists; SekmeSec and SekmeKapat toggle it.
            _serit = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(20, 30, 70), Padding = new Padding(6, 5, 6, 0), WrapContents = false, AutoScroll = false, Visible = false };
            _icerik = new Panel { Dock = DockStyle.Fill };
            _icerik.Controls.Add(_web);
            Controls.Add(_icerik); Controls.Add(_serit);

            // Registering the main tab in the constructor means the list is never empty. The main
            // tab gets no close button.
            SekmeEkle(_web, "LordeRia", kapatilabilir: false);

            // Refresh forces the splash to paint at once. The fallback timer starts before browser
            // initialization begins.
            Load += async (_, _) => { _acilis?.Show(); _acilis?.Refresh();
                _acilisSure.Tick += (_, _) => AcilisiKapat(); _acilisSure.Start();
                await BaslatAsync(); };
            KeyPreview = true;
            KeyDown += (_, e) => {
                // Reloads the active tab, falling back to the main tab. It does nothing while
                // CoreWebView2 is not yet created.
                if (e.KeyCode == Keys.F5) { (_aktif?.Web ?? _web).CoreWebView2?.Reload(); e.Handled = true; }
                else if (e.Control && e.KeyCode == Keys.W && _aktif != null && _aktif.Web != _web) { SekmeKapat(_aktif); e.Handled = true; }
                else if (e.Control && e.KeyCode == Keys.Tab && _sekmeler.Count > 1)
                {
                    // Adding Count-1 modulo Count steps back without a negative index. With 3 tabs
                    // and index 0, Ctrl+Shift+Tab gives (0+2)%3 = 2.
                    int ix = _aktif == null ? 0 : _sekmeler.IndexOf(_aktif);
                    SekmeSec(_sekmeler[(ix + (e.Shift ? _sekmeler.Count - 1 : 1)) % _sekmeler.Count]);
                    e.Handled = true;
                }
                else if (e.KeyCode == Keys.F11) { TamEkran(); e.Handled = true; }
            };
        }

        /// <summary>
        /// On any failure it closes the splash, shows the error and closes the main window, which
        /// ends Application.Run.
        /// </summary>
        async Task BaslatAsync()
        {
            try
            {
                Directory.CreateDirectory(Program.VeriKlasoru);
                // ??= creates the shared environment only once; popup tabs in SekmeHazirlaAsync
                // reuse it.
                Program.Ortam ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.VeriKlasoru, "Tarayici"));
                await _web.EnsureCoreWebView2Async(Program.Ortam);
                var c = _web.CoreWebView2;
                Program.Hazirla(c);
                // Only the main tab's title drives the window title; popup tabs update their own
                // buttons instead.
                c.DocumentTitleChanged += (_, _) => Text = string.IsNullOrWhiteSpace(c.DocumentTitle) ? "LordeRia" : c.DocumentTitle;
                c.NewWindowRequested += YeniPencere; // target="_blank" ve window.open() sekme olarak açılır
                // window.close() on the main page closes the whole application window.
                c.WindowCloseRequested += (_, _) => Close();
                c.NavigationStarting += (_, e) => { if (Program.SistemeVer(e.Uri)) e.Cancel = true; };
                // This keeps the splash up for at least 1200 ms after construction, e.g. a
                // navigation that finishes at 400 ms waits 800 ms. Later navigations find no
                // splash, so AcilisiKapat only stops the timer.
                c.NavigationCompleted += async (_, _) => { var kalan = 1200 - (int)_gecen.ElapsedMilliseconds; if (kalan > 0) await Task.Delay(kalan); AcilisiKapat(); };
                c.Navigate(_adres);
            }
            catch (Exception ex)
            {
                AcilisiKapat();
                MessageBox.Show("LordeRia açılamadı: " + ex.Message, "LordeRia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        /// <summary>
        /// Can be called repeatedly from the timer, navigation and error paths; after the first
        /// call it only stops the timer.
        /// </summary>
        void AcilisiKapat() { _acilisSure.Stop(); if (_acilis == null) return; _acilis.Close(); _acilis.Dispose(); _acilis = null; Activate(); }

        // Sayfadan gelen window.open()/target="_blank" için YENİ BİR SEKME aç
        void YeniPencere(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Popup targets with non-web schemes go to the shell and are marked handled, so no
            // window opens.
            if (Program.SistemeVer(e.Uri)) { e.Handled = true; return; }
            // The deferral makes WebView2 wait for e.NewWindow while the new control initializes
            // asynchronously. It is completed in SekmeHazirlaAsync's finally.
            var erteleme = e.GetDeferral();
            var web = new WebView2 { Dock = DockStyle.Fill };
            _icerik.Controls.Add(web);
            var s = SekmeEkle(web, "Yükleniyor…", kapatilabilir: true);
            // e.NewWindow için Ortam'ın aynı (tek süreç, tek profil) olması şart — bkz. Program.Ortam
            _ = SekmeHazirlaAsync(s, e, erteleme);
        }

        /// <summary>
        /// Assigning this tab's CoreWebView2 to e.NewWindow makes it load the page the opener
        /// requested. On failure the tab is removed, and the deferral is completed in every case.
        /// </summary>
        async Task SekmeHazirlaAsync(Sekme s, CoreWebView2NewWindowRequestedEventArgs e, CoreWebView2Deferral erteleme)
        {
            try
            {
                await s.Web.EnsureCoreWebView2Async(Program.Ortam);
                var c = s.Web.CoreWebView2;
                Program.Hazirla(c);
                c.DocumentTitleChanged += (_, _) => s.Baslik.Text = string.IsNullOrWhiteSpace(c.DocumentTitle) ? "Sayfa" : c.DocumentTitle;
                // window.close() from a popup page closes only its own tab.
                c.WindowCloseRequested += (_, _) => SekmeKapat(s);
                c.NavigationStarting += (_, a) => { if (Program.SistemeVer(a.Uri)) a.Cancel = true; };
                // Bu sekmeden açılan pencereler de yeni sekme olur
                c.NewWindowRequested += YeniPencere;
                e.NewWindow = c;
                e.Handled = true;
            }
            catch { SekmeKapat(s); }
            finally { erteleme.Complete(); }
        }

        /// <summary>
        /// The title button fills the strip entry. Closable tabs are 230 px wide with a ✕ button,
        /// and the fixed tab is 150 px wide in bold. The caller must already have placed the
        /// WebView2 in _icerik; the new tab is selected right away.
        /// </summary>
        Sekme SekmeEkle(WebView2 w, string baslik, bool kapatilabilir)
        {
            var kut = new Panel { Height = 35, Width = kapatilabilir ? 230 : 150, Margin = new Padding(0, 0, 4, 0) };
            var b = new Button { Text = baslik, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true, Font = new Font("Segoe UI", 10f, kapatilabilir ? FontStyle.Regular : FontStyle.Bold), Cursor = Cursors.Hand, Padding = new Padding(6, 0, 0, 0) };
            b.FlatAppearance.BorderSize = 0;
            var s = new Sekme { Web = w, Kutu = kut, Baslik = b };
            b.Click += (_, _) => SekmeSec(s);
            kut.Controls.Add(b);
            if (kapatilabilir)
            {
                var x = new Button { Text = "✕", Dock = DockStyle.Right, Width = 32, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Font = new Font("Segoe UI", 10f), Cursor = Cursors.Hand };
                x.FlatAppearance.BorderSize = 0; x.FlatAppearance.MouseOverBackColor = Color.FromArgb(214, 69, 69);
                x.Click += (_, _) => SekmeKapat(s);
                kut.Controls.Add(x);
                new ToolTip().SetToolTip(x, "Sekmeyi kapat (Ctrl+W)");
            }
            _serit.Controls.Add(kut);
            _sekmeler.Add(s);
            SekmeSec(s);
            return s;
        }

        /// <summary>
        /// Only the selected tab's WebView2 is visible, and the entry colors swap between selected
        /// and unselected. Focus is set only when a handle exists, since a fresh popup tab may not
        /// have one yet.
        /// </summary>
        void SekmeSec(Sekme s)
        {
            _aktif = s;
            foreach (var t in _sekmeler)
            {
                bool a = t == s;
                t.Web.Visible = a;
                t.Kutu.BackColor = a ? Color.FromArgb(240, 242, 247) : Color.FromArgb(44, 58, 110);
                foreach (Control k in t.Kutu.Controls) k.ForeColor = a ? Color.FromArgb(28, 22, 80) : Color.White;
            }
            _serit.Visible = _sekmeler.Count > 1;
            s.Web.BringToFront();
            if (s.Web.IsHandleCreated) s.Web.Focus();
        }

        void SekmeKapat(Sekme s)
        {
            // Ignoring tabs that are no longer listed lets a tab be closed both by its button and
            // by window.close() without error.
            if (s.Web == _web || !_sekmeler.Contains(s)) return; // LordeRia ana sekmesi kapatılamaz
            int ix = _sekmeler.IndexOf(s);
            _sekmeler.Remove(s);
            _serit.Controls.Remove(s.Kutu); _icerik.Controls.Remove(s.Web);
            s.Kutu.Dispose(); s.Web.Dispose();
            // A closed active tab hands focus to its left neighbour: closing index 2 of three
            // selects index 1, and index 0 always remains.
            if (_aktif == s) SekmeSec(_sekmeler[Math.Max(0, ix - 1)]);
            else _serit.Visible = _sekmeler.Count > 1;
        }

        /// <summary>
        /// F11 toggles between borderless maximized and a sizable frame. Passing through Normal
        /// makes the next WindowState assignment a real change even when the target is also
        /// Maximized.
        /// </summary>
        void TamEkran()
        {
            if (FormBorderStyle == FormBorderStyle.None)
            {
                FormBorderStyle = FormBorderStyle.Sizable; WindowState = FormWindowState.Normal; WindowState = _oncekiDurum;
            }
            else { _oncekiDurum = WindowState; WindowState = FormWindowState.Normal; FormBorderStyle = FormBorderStyle.None; WindowState = FormWindowState.Maximized; }
        }

        /// <summary>
        /// required makes every construction set all three members.
        /// </summary>
        sealed class Sekme { public required WebView2 Web; public required Panel Kutu; public required Button Baslik; }
    }

    /// <summary>
    /// Win32 calls that Main uses to bring an already running instance's window forward.
    /// </summary>
    static class Yerel
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr h, int k);
        [System.Runtime.InteropServices.DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
    }
}

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelroZo;
using Xunit;

// İş 3-10: AnaPencere, testin 127.0.0.1'de kendi sunduğu sayfalarla
public sealed class PencereTestleri : IDisposable
{
    readonly HttpListener _sunucu = new HttpListener();
    readonly string _kok;
    readonly ConcurrentQueue<string> _istekler = new ConcurrentQueue<string>(); // "yol çerez"
    readonly AnaPencere _pencere;

    public PencereTestleri()
    {
        // Binding to port 0 lets the system choose a free loopback port; the listener is stopped
        // at once so that HttpListener can claim that port for the root address.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        _kok = $"http://127.0.0.1:{port}/";
        _sunucu.Prefixes.Add(_kok); _sunucu.Start();
        // GetContext blocks until a request arrives, and every failure is swallowed. Once Dispose
        // closes the listener, IsListening turns false and the loop ends.
        Task.Run(() => { while (_sunucu.IsListening) try { Yanitla(_sunucu.GetContext()); } catch { } });
        // Awaits inside the browser's Navigate capture this context, so their continuations run on
        // the test thread whenever Bekle or a test calls Application.DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        _pencere = new AnaPencere(_kok);
        _pencere.Show();
        // The window is ready once the root page's title has been copied into the form's Text.
        Bekle(() => _pencere.Text == "Ana Panel");
    }

    void Yanitla(HttpListenerContext b)
    {
        string yol = b.Request.Url.AbsolutePath;
        // Each entry is the path, a space, then the Cookie header. The first root request logs "/
        // " with nothing after the space, and a tab sharing the session logs "/sekme oturum=42".
        _istekler.Enqueue(yol + " " + b.Request.Headers["Cookie"]);
        string html = yol == "/"
            ? "<title>Ana Panel</title><a href='/sekme' target='_blank'>sekme</a><a href='mailto:a@b.example'>posta</a><a href='javascript:window.close()'>kapat</a>"
            : "<title>Sekme Sayfası</title><a href='javascript:window.close()'>kapat</a>";
        // Only the root page sets the cookie, so it appears on a /sekme request only if popup tabs
        // share the root tab's cookie store.
        if (yol == "/") b.Response.Headers.Add("Set-Cookie", "oturum=42; Path=/");
        var veri = Encoding.UTF8.GetBytes(html);
        b.Response.ContentType = "text/html; charset=utf-8";
        b.Response.OutputStream.Write(veri, 0, veri.Length); b.Response.Close();
    }

    public void Dispose() { _pencere.Dispose(); _sunucu.Close(); }

    static void Bekle(Func<bool> kosul, int ms = 10000)
    {
        var sure = Stopwatch.StartNew();
        // The assert fails the test on timeout. DoEvents lets queued page loads and events run
        // between checks.
        while (!kosul()) { Assert.True(sure.ElapsedMilliseconds < ms, "bekleme süresi doldu"); Application.DoEvents(); Thread.Sleep(10); }
    }

    /// <summary>
    /// Serit is the tab strip (the only FlowLayoutPanel). FlowLayoutPanel is itself a Panel, so
    /// Sekmeler has to exclude it before taking the other panel. Aktif expects exactly one visible
    /// tab. Dugmeler returns each strip item's first button whose text is not ✕, which is the tab's
    /// title.
    /// </summary>
    FlowLayoutPanel Serit => _pencere.Controls.OfType<FlowLayoutPanel>().Single();
    Control[] Sekmeler => _pencere.Controls.OfType<Panel>().Single(p => p != Serit).Controls.Cast<Control>().ToArray();
    Control Aktif => Sekmeler.Single(w => w.Visible);
    string[] Dugmeler => Serit.Controls.Cast<Control>().Select(k => k.Controls.OfType<Button>().First(b => b.Text != "✕").Text).ToArray();

    // Sayfadaki bağlantıya kullanıcı gibi tıkla (yedek tarayıcı bağlantıları etiket olarak gösterir)
    static void Tikla(Control web, string metin)
    {
        var l = web.Controls.OfType<Label>().Single(c => c.Text == metin);
        // OnClick is protected, so it is called through reflection; this raises the label's Click
        // handlers as a real mouse click would.
        typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(l, new object[] { EventArgs.Empty });
    }

    // Gerçek tuş vuruşu (xdotool): pencere yöneticisiz Xvfb'de tuşlar imlecin altındaki pencereye gider,
    // bu yüzden önce üstteki açılış ekranı kapansın
    void Tus(string tus)
    {
        Bekle(() => !Application.OpenForms.OfType<AcilisEkrani>().Any());
        // The centre of the form, in screen coordinates, is where the pointer moves so that the
        // key reaches this window.
        var o = _pencere.PointToScreen(new System.Drawing.Point(_pencere.Width / 2, _pencere.Height / 2));
        Process.Start("xdotool", $"mousemove {o.X} {o.Y} key {tus}").WaitForExit();
    }

    [Fact] // İş 3, 4
    public void Acilis_SayfaYuklenirBaslikGelirAcilisEkraniKapanir()
    {
        // The constructor has already waited for this title. The window starts without a border,
        // which is the non-full-screen state the F11 test toggles.
        Assert.Equal("Ana Panel", _pencere.Text);
        Assert.Equal(FormBorderStyle.None, _pencere.FormBorderStyle);
        Bekle(() => !Application.OpenForms.OfType<AcilisEkrani>().Any(), 5000);
    }

    [Fact] // İş 5, 7
    public void AcilirPencere_SekmeOlurOturumuPaylasirVeKapanir()
    {
        // The link has target _blank, so it must open a second tab and not navigate the current
        // one.
        Tikla(Aktif, "sekme");
        Bekle(() => Dugmeler.Length == 2 && Dugmeler[1] == "Sekme Sayfası");
        Assert.True(Serit.Visible);
        Assert.Contains("/sekme oturum=42", _istekler);
        // Closing the only popup leaves one tab, and the strip is then expected to hide.
        Tikla(Aktif, "kapat");
        Bekle(() => Sekmeler.Length == 1);
        Assert.False(Serit.Visible);
        // Ctrl+W with a single tab must leave it open. Only the page's own window.close closes the
        // window.
        Tus("ctrl+w"); Thread.Sleep(300); Application.DoEvents();
        Assert.Single(Sekmeler);
        Tikla(Aktif, "kapat");
        Assert.True(_pencere.IsDisposed || !_pencere.Visible);
    }

    [Fact] // İş 6, 8, 9 (ve 7: Ctrl+W'de seçim önceki sekmeye geçer)
    public void Tuslar_SekmeGecisiYenilemeTamEkran()
    {
        var ana = Aktif;
        Tikla(ana, "sekme"); var ilk = Aktif;
        Tikla(ana, "sekme"); var son = Aktif;
        // Wait for both /sekme requests. The tabs are ana, ilk and son, and son is active.
        Bekle(() => _istekler.Count(i => i.StartsWith("/sekme")) == 2);
        // Ctrl+Tab from the last tab wraps to the first (ana); Ctrl+Shift+Tab wraps back to son.
        // F5 reloads son, giving the third /sekme request.
        Tus("ctrl+Tab"); Bekle(() => Aktif == ana, 2000);
        Tus("ctrl+shift+Tab"); Bekle(() => Aktif == son, 2000);
        Tus("F5"); Bekle(() => _istekler.Count(i => i.StartsWith("/sekme")) == 3);
        // Mono WindowState'i pencere yöneticisinden okur (burada yok): yalnız kenarlık denetlenir
        Tus("F11"); Bekle(() => _pencere.FormBorderStyle == FormBorderStyle.Sizable, 2000);
        Tus("F11"); Bekle(() => _pencere.FormBorderStyle == FormBorderStyle.None, 2000);
        // Closing son with Ctrl+W selects the tab before it, ilk.
        Tus("ctrl+w"); Bekle(() => Sekmeler.Length == 2 && Aktif == ilk, 2000);
    }

    [Fact] // İş 10
    public void WebDisiBaglanti_SistemeVerilirGezinmeIptalEdilir()
    {
        // A mailto link is handed to the system. The unchanged title shows that navigation did not
        // happen.
        Tikla(Aktif, "posta");
        Thread.Sleep(300); Application.DoEvents();
        Assert.Equal("Ana Panel", _pencere.Text);
        // Web and in-browser schemes return false, so the browser keeps handling them.
        foreach (var a in new[] { "http://a.example/", "https://a.example/", "about:blank", "blob:https://a.example/1", "data:text/plain,x" })
            Assert.False(Program.SistemeVer(a), a);
        // Yerel dosya yolu sisteme verilmez (çalıştırılmaz), gezinme yine engellenir
        string betik = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lorderia-dosya.sh"), isaret = betik + ".calisti";
        System.IO.File.Delete(isaret); System.IO.File.WriteAllText(betik, "#!/bin/sh\ntouch '" + isaret + "'\n");
        Process.Start("chmod", "+x " + betik).WaitForExit();
        // A local file path still returns true (navigation blocked), yet the script must not run.
        // The marker file must be absent after half a second.
        Assert.True(Program.SistemeVer(betik)); Thread.Sleep(500);
        Assert.False(System.IO.File.Exists(isaret));
    }
}

// Yedek: WebView2 tarayıcı denetiminin yerine geçen sade sürüm (gerçeği yalnız Windows'ta çalışır).
// Sayfayı düz gösterir: başlık, adres ve her bağlantı tıklanabilir bir satır.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// This stub completes at once, while WebView2 creates its core asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment ?? new CoreWebView2Environment(), Goster);
            return Task.CompletedTask;
        }

        void Goster(Sayfa s)
        {
            if (IsDisposed) return; // sayfa gelmeden sekme kapatıldı
            while (Controls.Count > 0) Controls[0].Dispose();
            // Dock=Top denetimler ters sırayla eklenir: ilk eklenen en altta durur
            for (int i = s.Baglantilar.Count - 1; i >= 0; i--)
            {
                var (adres, metin, yeni) = s.Baglantilar[i];
                var l = new Label { Text = metin, Dock = DockStyle.Top, Height = 24, ForeColor = Color.Blue, Cursor = Cursors.Hand };
                l.Click += (_, _) => CoreWebView2.Tiklandi(adres, yeni);
                Controls.Add(l);
            }
            Controls.Add(new Label { Text = (s.Hata ?? s.Baslik) + "\n" + s.Adres, Dock = DockStyle.Top, Height = 48, Font = new Font(Font, FontStyle.Bold) });
        }
    }
}

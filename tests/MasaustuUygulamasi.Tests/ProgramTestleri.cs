/*
 * Calls Program's private Adres through reflection, as Main does, to check how the start address
 * is chosen from arguments, the settings file and the default. It also checks the per-tab settings
 * that Hazirla applies to a WebView2 core. The assembly attribute turns off parallel running for
 * every test class, including the window tests.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.WinForms;
using PelroZo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTestleri
{
    // Main'in çağırdığı gibi: Program.Adres(args)
    static string Adres(params string[] args) =>
        (string)typeof(Program).GetMethod("Adres", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args });

    [Fact] // İş 1: adres seçimi
    public void Adres_ArgumanAyarVeVarsayilan()
    {
        // The real settings file next to the tests is saved here and restored in finally.
        string ayar = Path.Combine(AppContext.BaseDirectory, "lorderia-ayar.json"), eski = File.ReadAllText(ayar);
        try
        {
            File.WriteAllText(ayar, "{\"adres\": \"http://ayar.example/p\"}");
            Assert.Equal("https://arguman.example/x", Adres("--bayrak", "https://arguman.example/x"));
            Assert.Equal("http://ayar.example/p", Adres());
            // An invalid argument yields the default, not the file's address.
            Assert.Equal(Program.VarsayilanAdres, Adres("httpx:kotu"));
            File.WriteAllText(ayar, "{\"adres\": \"ftp://ayar.example/p\"}");
            Assert.Equal(Program.VarsayilanAdres, Adres());
            File.WriteAllText(ayar, "{bozuk");
            Assert.Equal(Program.VarsayilanAdres, Adres());
        }
        finally { File.WriteAllText(ayar, eski); }
    }

    [Fact] // İş 11: her sekmenin tarayıcı ayarları
    public async Task Hazirla_AyarlarVeTekKullaniciAracisiEki()
    {
        var web = new WebView2();
        await web.EnsureCoreWebView2Async(null);
        var c = web.CoreWebView2;
        // Calling Hazirla twice checks that the user-agent suffix is added only once.
        Program.Hazirla(c); Program.Hazirla(c);
        Assert.False(c.Settings.IsStatusBarEnabled);
        Assert.False(c.Settings.AreDevToolsEnabled);
        Assert.True(c.Settings.IsZoomControlEnabled);
        Assert.EndsWith(" PelroZo/" + Program.Surum + " (Windows)", c.Settings.UserAgent);
        Assert.Single(Regex.Matches(c.Settings.UserAgent, "PelroZo/"));
    }
}

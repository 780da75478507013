using System.Windows.Forms;

namespace PelroZo
{
    // .NET 6+ bu sınıfı kendisi üretir; net48'de aynı işi gören en küçük karşılığı
    static class ApplicationConfiguration
    {
        /// <summary>
        /// Must run before any window is created, or SetCompatibleTextRenderingDefault throws.
        /// </summary>
        public static void Initialize() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
    }
}

using System.Globalization;
using System.Linq;
using SelveRo.Launcher.Properties;

namespace SelveRo.Launcher.Controllers
{
    /// <summary>
    /// The brand the launcher ships with, from its application settings.
    /// </summary>
    static class BrandingController
    {
        public static string BrandName => Settings.Default.BrandName;

        public static string BrandNameWithCulture => BrandName + "_" + CultureInfo.CurrentUICulture.Name;

        /// <summary>
        /// The investments offered in the trade windows, from a space-separated setting.
        /// </summary>
        public static double[] PredefinedInvestments =>
            Settings.Default.PredefinedInvestments.Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
    }
}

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
        public static string BrandName
        {
            get { return Settings.Default.BrandName; }
        }

        public static string BrandNameWithCulture
        {
            get { return BrandName + "_" + CultureInfo.CurrentUICulture.Name; }
        }

        /// <summary>
        /// The investments offered in the trade windows, from a space-separated setting.
        /// </summary>
        public static double[] PredefinedInvestments
        {
            get
            {
                return Settings.Default.PredefinedInvestments.Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            }
        }
    }
}

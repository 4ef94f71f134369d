using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.ComponentModel;
using Microsoft.Win32;

namespace SelveRo.Launcher
{
	[RunInstaller(true)]
	public class CustomInstaller : Installer
    {
        /// <summary>
        /// Runs the base uninstall first, then removes leftover configuration, log and update data.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            // Exceptions are swallowed so cleanup never fails the uninstall, but the first failure
            // skips the later steps.
            try
            {
                Controllers.ConfigurationController.Instance.Clear();
                // log file

                var logFile = new LogFile();
                if (File.Exists(logFile.FilePath))
                {
                    File.Delete(logFile.FilePath);
                }

                DeleteAppUpdates();
            }
            catch (Exception) { }
        }

        private void DeleteAppUpdates()
		{
            // The profiles root comes from the machine-wide profile list, so every user's folders
            // are reached, not only the current user's.
            RegistryKey oRegistryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            string profilesDirectory = oRegistryKey.GetValue("ProfilesDirectory") as string;
            oRegistryKey.Close();
            string[] profileLst = Directory.GetDirectories(profilesDirectory);
            string profPath;
			foreach (string p in profileLst) 
			{
				// Builds the branded folder under each profile's local AppData; it is deleted
				// recursively when present.
				profPath = Path.Combine(p, ("AppData\\Local\\FX LITE for MetaTrader 5\\" + Controllers.BrandingController.BrandNameWithCulture));
				if (Directory.Exists(profPath))
				{
                    Directory.Delete(profPath, true);
				}
			}
		}
	}
}

/*
 * Gives the log path in local application data, under a BrandName folder; it creates nothing.
 */
using System;
using System.IO;
using SelveRo.Launcher.Controllers;

namespace SelveRo.Launcher
{
    class LogFile
    {
        public string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandingController.BrandName, "SelveRo.Launcher.log"); }
        }
    }
}

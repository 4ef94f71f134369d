using System.Windows;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Proxy;
using SelveRo.Launcher.Windows;
using SelveRo.Proxy;

namespace SelveRo.Launcher
{
    /// <summary>
    /// The launcher's start: connects, lets the user choose the terminal when asked to, then
    /// creates the main window and the operations the terminal's plug-in calls.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Handed to the plug-in's side once the launcher has started.
        /// </summary>
        public static ITradeOperations TradeOperations { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ApplicationController.Instance.Start();
            if (ConfigurationController.Instance.ShowChooseTerminalWindow)
                new SelectInstalledTerminalWindow().ShowDialog();
            MainWindow = new MainWindow();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            TradeOperations = new TradeOperations();
        }
    }
}

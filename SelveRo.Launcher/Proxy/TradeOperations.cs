using System;
using System.Linq;
using System.Threading;
using System.Windows;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Windows;
using SelveRo.Proxy;
using TradePlatformAdapter.Objects;

namespace SelveRo.Launcher.Proxy
{
    /// <summary>
    /// The terminal plug-in's way into the launcher. Window requests run on the thread that created
    /// this object, the UI thread; no window type is held in a field, so the
    /// other calls load without WPF.
    /// </summary>
    public class TradeOperations : ITradeOperations
    {
        readonly SynchronizationContext _uiContext = SynchronizationContext.Current;

        ApplicationController Controller
        {
            get { return ApplicationController.Instance; }
        }

        /// <summary>
        /// Without a UI thread (the terminal stand-in under Mono) no window can be shown.
        /// </summary>
        void OnUiThread(Action action)
        {
            if (_uiContext != null)
                _uiContext.Post(_ => action(), null);
        }

        public void ProcessTicks(TickInfo[] ticks)
        {
            foreach (var tick in ticks)
                Controller.OnTick(tick.Symbol, tick.Bid, tick.Ask, tick.Time);
        }

        public ExpirationData[] GetExpirations(string symbol)
        {
            return Controller.GetExpirations(symbol);
        }

        public BinaryPositionData OpenBinaryPosition(string symbol, double investment, int period, bool up)
        {
            return Controller.OpenBinaryPosition(symbol, investment, period, up ? BinaryPositionType.Up : BinaryPositionType.Down);
        }

        public bool IsExpertStarted()
        {
            return Controller.ConnectionStatus == ServerConnectionStatus.Connected;
        }

        public void OpenHelpWindow()
        {
            OnUiThread(() =>
            {
                var window = Application.Current.MainWindow;
                window.ShowInTaskbar = true;
                window.Show();
                // On the first request Loaded comes after Show and minimizes the window; this handler runs after that one.
                if (window.IsLoaded)
                    window.WindowState = WindowState.Normal;
                else
                    window.Loaded += delegate { window.WindowState = WindowState.Normal; };
                window.Activate();
            });
        }

        public void ShowOpenBinaryPositionWindow(string symbol)
        {
            OnUiThread(() => new OpenBinaryPositionWindow().Show((int)Controller.LoggedAccount, symbol));
        }

        public void ShowViewBinaryPositionWindow(string symbol, ulong positionId)
        {
            OnUiThread(() => new ViewBinaryPositionWindow().Show(Controller.LoggedAccount, symbol, positionId));
        }

        public void ShowMatMasterTransactionWindow(ulong positionId)
        {
            OnUiThread(() => new MatMasterPositionWindow().Show(positionId));
        }

        public void ShowMatAccountManagementWindow()
        {
            OnUiThread(() => new MatAccountManagementWindow().Show());
        }

        public void ShowMatLogWindow()
        {
            OnUiThread(() => new MatActivityLogWindow().Show());
        }

        public string GetMatCurrentAllocation()
        {
            return Controller.GetMatCurrentAllocation();
        }

        public PositionData[] GetMatOpenedPositionsData()
        {
            return Controller.GetMatOpenedPositions()
                .SelectMany(master => new[] { master }.Concat(master.SubTransactions))
                .Select(t => new PositionData { Login = t.MTLogin, OrderId = t.OrderId, Symbol = t.Symbol, Command = t.Command, Volume = t.Volume, OpenPrice = t.OpenPrice, CurrentPrice = t.ClosePrice, Profit = t.Profit })
                .ToArray();
        }

        /// <summary>
        /// Logs the terminal's account in when none is; another account is announced and takes
        /// the place of the old one.
        /// </summary>
        public void VerifyLoggedAccount(ulong login)
        {
            if (Controller.LoggedAccount == login)
                return;
            if (Controller.LoggedAccount != 0)
            {
                Controller.Logout();
                OnUiThread(() => TopMostMessageBox.Show(Controller.GetLocalizedMessage("MSG_AccountChanged")));
            }
            Controller.Login(login);
        }

        public void Logout()
        {
            Controller.Logout();
        }

        public void Shutdown()
        {
            Controller.Shutdown();
            OnUiThread(() =>
            {
                foreach (Window window in Application.Current.Windows)
                    window.Close();
                Application.Current.Shutdown();
            });
        }
    }
}

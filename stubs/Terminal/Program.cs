// Stand-in for the trading terminal and its native plug-in, which cannot be had: it starts the
// launcher in-process as the plug-in's proxy does, then turns typed lines into ITradeOperations
// calls and prints what comes back.
using System;
using System.Globalization;
using System.ServiceModel;
using System.Threading;
using SelveRo.Launcher;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Proxy;
using SelveRo.Proxy;
using TradePlatformAdapter.Objects;

namespace Terminal
{
    static class Program
    {
        const string Usage = "usage: tick SYMBOL BID ASK | expirations SYMBOL | open SYMBOL INVESTMENT PERIOD up|down | positions | allocation | started | verify LOGIN | logout | showopen SYMBOL | showview SYMBOL ID | showmaster ID | showaccounts | showlog | showhelp | shutdown";

        static void Main()
        {
            // Mono has no WPF, so there the launcher starts without its UI thread and no window opens.
            ITradeOperations operations = Type.GetType("Mono.Runtime") == null ? StartWithUi() : StartWithoutUi();
            Console.WriteLine(Usage);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    if (!Run(operations, words))
                        Console.WriteLine(Usage);
                    else if (words[0] == "shutdown")
                        return;
                }
                catch (FaultException<ServiceFaultInfo> ex)
                {
                    Console.WriteLine("refused: " + ApplicationController.Instance.GetLocalizedMessage(ex.Detail.Message));
                }
                catch (FormatException)
                {
                    Console.WriteLine(Usage);
                }
            }
        }

        static bool Run(ITradeOperations operations, string[] words)
        {
            var culture = CultureInfo.InvariantCulture;
            switch (words[0] + " " + words.Length)
            {
                case "tick 4":
                    operations.ProcessTicks(new[] { new TickInfo { Symbol = words[1], Bid = double.Parse(words[2], culture), Ask = double.Parse(words[3], culture), Time = DateTime.Now } });
                    break;
                case "expirations 2":
                    foreach (var expiration in operations.GetExpirations(words[1]))
                        Console.WriteLine("{0} s: profit {1}%, loss {2}%", expiration.Period, expiration.Profit, expiration.Loss);
                    return true;
                case "open 5":
                    if (words[4] != "up" && words[4] != "down")
                        return false;
                    Console.WriteLine("position " + operations.OpenBinaryPosition(words[1], double.Parse(words[2], culture), int.Parse(words[3]), words[4] == "up").Id);
                    return true;
                case "positions 1":
                    foreach (var position in operations.GetMatOpenedPositionsData())
                        Console.WriteLine("{0} #{1} {2} {3} {4} at {5}, now {6}, profit {7:N2}", position.Login, position.OrderId, position.Symbol, position.Command, position.Volume, position.OpenPrice, position.CurrentPrice, position.Profit);
                    return true;
                case "allocation 1":
                    Console.WriteLine(operations.GetMatCurrentAllocation());
                    return true;
                case "started 1":
                    Console.WriteLine(operations.IsExpertStarted());
                    return true;
                case "verify 2":
                    operations.VerifyLoggedAccount(ulong.Parse(words[1]));
                    break;
                case "logout 1":
                    operations.Logout();
                    break;
                case "showopen 2":
                    operations.ShowOpenBinaryPositionWindow(words[1]);
                    break;
                case "showview 3":
                    operations.ShowViewBinaryPositionWindow(words[1], ulong.Parse(words[2]));
                    break;
                case "showmaster 2":
                    operations.ShowMatMasterTransactionWindow(ulong.Parse(words[1]));
                    break;
                case "showaccounts 1":
                    operations.ShowMatAccountManagementWindow();
                    break;
                case "showlog 1":
                    operations.ShowMatLogWindow();
                    break;
                case "showhelp 1":
                    operations.OpenHelpWindow();
                    break;
                case "shutdown 1":
                    operations.Shutdown();
                    break;
                default:
                    return false;
            }
            Console.WriteLine("ok");
            return true;
        }

        static ITradeOperations StartWithoutUi()
        {
            ApplicationController.Instance.Start();
            return new TradeOperations();
        }

        /// <summary>
        /// Runs the launcher's WPF application on its own UI thread and waits for its operations.
        /// </summary>
        static ITradeOperations StartWithUi()
        {
            var thread = new Thread(() =>
            {
                var app = new App();
                app.InitializeComponent();
                app.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            while (App.TradeOperations == null)
                Thread.Sleep(100);
            return App.TradeOperations;
        }
    }
}

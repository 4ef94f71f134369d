/*
 * A modal dialog that closes all or part of one MAT position. ShowDialog fills the fields from the
 * given position, shows its close price as a first quote, subscribes to ticks and then blocks
 * until the window closes. Clicking the close button checks the volume, locks the inputs and calls
 * the controller on a thread-pool thread. The outcome comes back through the dispatcher, which
 * sets _dialogResult and swaps the close button for OK. OnClosing copies _dialogResult into
 * DialogResult, and OnClosed unsubscribes from ticks.
 */
using System;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using TradePlatformAdapter.Objects;
using TradePlatformAdapter.Objects.MAT;
using SelveRo.Launcher.Controllers;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Логика взаимодействия для MatClosePositionWindow.xaml
    /// </summary>
    public partial class MatClosePositionWindow : Window
    {
        public MatClosePositionWindow()
        {
            InitializeComponent();
            // Five decimals is the fallback used when the controller has no symbol info, so 1.2 is
            // shown as "1.20000".
            _priceFormat = "F5";
        }

        TransactionInfoEx _position;
        string _priceFormat;
        /// <summary>
        /// Stays false unless a close succeeds, so a window dismissed before that reports false to
        /// the caller.
        /// </summary>
        bool _dialogResult;

        /// <summary>
        /// The tick handler reads _position, so this overload, not the parameterless ShowDialog,
        /// has to open the window.
        /// </summary>
        public bool? ShowDialog(TransactionInfoEx position)
        {
            _position = position;
            // N2 shows the volume with two decimals, so a volume of 0.1 appears as "0.10".
            Title = string.Format("Position #{0} {1} {2:N2} {3}", position.OrderId, position.Command, position.Volume, position.Symbol);
            buttonClosePosition.Content = "Close position #" + position.OrderId;

            var symbolInfo = ApplicationController.Instance.GetSymbolInfo(position.Symbol);
            if (symbolInfo != null)
            {
                textboxSymbol.Text = symbolInfo.Symbol + (string.IsNullOrEmpty(symbolInfo.Description) ? "" : ", " + symbolInfo.Description);
                // A precision of 3 gives "F3", so a price of 110.5 is shown as "110.500".
                _priceFormat = "F" + symbolInfo.Precision;
            }
            else
            {
                textboxSymbol.Text = position.Symbol;
            }
            // The whole volume is offered by default, and the maximum keeps a partial close from
            // exceeding it.
            updownVolume.Value = position.Volume;
            updownVolume.Maximum = position.Volume;
            updownSL.Value = position.StopLoss;
            updownTP.Value = position.TakeProfit;
            textboxComment.Text = position.Comment;

            // Shows the position's close price as both bid and ask before any live tick arrives;
            // the handler ignores the time.
            ApplicationController_TickReceived(this, new TickEventArgs(position.Symbol, position.ClosePrice, position.ClosePrice, DateTime.MinValue));

            // Subscribed only after the fields are set and before blocking; OnClosed removes the
            // handler.
            ApplicationController.Instance.TickReceived += ApplicationController_TickReceived;
            return base.ShowDialog();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // However the window is closed, the caller receives _dialogResult.
            base.OnClosing(e);
            this.DialogResult = _dialogResult; // assigning dialogresult after OnClosed not working
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Removing the handler stops the controller's event from keeping this window
            // referenced and updating it after close.
            ApplicationController.Instance.TickReceived -= ApplicationController_TickReceived;
        }

        void ApplicationController_TickReceived(object sender, TickEventArgs e)
        {
            // Ticks for other symbols are ignored.
            if (e.Symbol == _position.Symbol)
            {
                textblockTick.Text = string.Format("{0} / {1}", e.Bid.ToString(_priceFormat), e.Ask.ToString(_priceFormat));
            }
        }

        void buttonClosePosition_Click(object sender, RoutedEventArgs e)
        {
            // An empty volume box counts as 0 and is rejected by the next check.
            var volume = updownVolume.Value.HasValue ? updownVolume.Value.Value : 0;
            if (volume <= 0 || volume > _position.Volume)
            {
                MessageBox.Show(this, "Invalid volume", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Locking the inputs keeps a second click from queuing another close while the first
            // is running.
            updownVolume.IsEnabled = false;
            buttonClosePosition.IsEnabled = false;
            SetStatusText("Please wait...");

            // The service call runs off the UI thread so the window stays responsive.
            ThreadPool.QueueUserWorkItem(wi =>
                {
                    string errorMessage = null;
                    PositionInfo result = null;

                    try
                    {
                        // A master position is closed by order id alone; any other position also
                        // needs its MT login.
                        if (_position is MasterTransactionInfo)
                        {
                            result = ApplicationController.Instance.ClosePosition(_position.OrderId, volume);
                        }
                        else
                        {
                            result = ApplicationController.Instance.CloseMatSubPosition(_position.MTLogin, _position.OrderId, volume);
                        }
                    }
                    catch (FaultException<ServiceFaultInfo> ex)
                    {
                        // For service faults, the message in the fault detail is shown rather than
                        // the exception text.
                        errorMessage = ex.Detail.Message;
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                    }

                    // Controls may only be touched on the UI thread; Invoke also holds the worker
                    // until the update is done.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (errorMessage == null)
                        {
                            SetStatusText(string.Format("Position #{0} closed at {1} with profit {2:N2}", result.Id, result.ClosePrice.ToString(_priceFormat), result.Profit));
                            _dialogResult = true;
                        }
                        else
                        {
                            SetStatusText(errorMessage);
                            _dialogResult = false;
                        }
                        // After any attempt, success or not, only OK remains, so a failed close
                        // cannot be retried from this window.
                        buttonOk.Visibility = Visibility.Visible;
                        buttonClosePosition.Visibility = Visibility.Hidden;
                    });
                });
        }

        /// <summary>
        /// The status line replaces the quote for good; later ticks still write to the collapsed
        /// quote text.
        /// </summary>
        void SetStatusText(string message)
        {
            textblockTick.Visibility = Visibility.Collapsed;
            textblockStatus.Visibility = Visibility.Visible;
            textblockStatus.Text = message;
        }

        void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // Closing runs OnClosing, which hands _dialogResult to the caller.
            Close();
        }
    }
}

/*
 * A window that lists opened MAT master positions, each followed by its sub-positions, and keeps
 * their prices and profits live. Show stores an optional order-id filter, where 0 means all, and
 * sets the title. Loaded then subscribes to ticks and starts a background refresh, which fetches
 * positions and their binary counterparts and then rebuilds the grid on the UI thread. The context
 * menu opens either the binary dialog or MatClosePositionWindow, and only a successful ordinary
 * close triggers another refresh. An empty result closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TradePlatformAdapter.Objects;
using TradePlatformAdapter.Objects.MAT;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Model;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Interaction logic for MatMasterPositionWindow.xaml
    /// </summary>
    public partial class MatMasterPositionWindow : Window
    {
        public MatMasterPositionWindow()
        {
            InitializeComponent();

            this.Loaded += MatMasterPositionWindow_Loaded;

            // The grid is bound straight to this list, which raises no change notifications, so
            // every rebuild must refresh the default view.
            _matPositions = new List<MatPositionModel>();
            datagridPositions.ItemsSource = _matPositions;
        }

        /// <summary>
        /// 0 means no filter; otherwise only the master with this order id is shown.
        /// </summary>
        ulong _positionId;
        List<MatPositionModel> _matPositions;
        
        public void Show(ulong positionId)
        {
            // Stored before Show so that the refresh started from Loaded already uses the filter.
            _positionId = positionId;

            if (positionId > 0)
            {
                // The number is appended to the title already set for the window.
                Title += " #" + positionId;
            }
            else
            {
                Title = "All positions";
            }
            Show();
        }

        void MatMasterPositionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Unhooked so that the tick subscription and the first load happen only once.
            this.Loaded -= MatMasterPositionWindow_Loaded;

            ApplicationController.Instance.TickReceived += ApplicationController_TickReceived;

            RefreshMasterPositions();
        }

        void ApplicationController_TickReceived(object sender, TickEventArgs e)
        {
            foreach (var position in _matPositions)
            {
                if (position.Symbol == e.Symbol)
                {
                    // Sell rows are priced at the ask and all others at the bid; with bid 1.1000
                    // and ask 1.1002, a sell row gets 1.1002.
                    position.UpdateCurrentPrice(position.Command == TradeCommand.Sell ? e.Ask : e.Bid);
                    // Profit is recomputed from the price that was just set.
                    position.UpdateProfit(ApplicationController.Instance.ProfitCalculator.Calculate(position));
                }
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            ApplicationController.Instance.TickReceived -= ApplicationController_TickReceived;
        }

        void menuItemClosePosition_Click(object sender, RoutedEventArgs e)
        {
            var position = datagridPositions.CurrentItem as MatPositionModel;
            if (position != null)
            {
                // Rows with order id 0 offer no close action.
                if (position.OrderId == 0)
                {
                    return;
                }

                if (position.IsBinaryPosition)
                {
                    // A binary position can only be acted on while it is open; in any other state
                    // the click does nothing.
                    if (position.PositionType == PositionType.Opened)
                    {
                        var binaryWindow = new BinaryPositionWindow();
                        binaryWindow.Owner = this;
                        binaryWindow.ShowDialog(position.MTLogin, position.Symbol, position.OrderId);
                    }
                }
                else
                {
                    var closePositionWindow = new MatClosePositionWindow();
                    closePositionWindow.Owner = this;
                    // The dialog picks its close call by whether this transaction is a
                    // MasterTransactionInfo.
                    var result = closePositionWindow.ShowDialog(position.Transaction);
                    // The binary branch never refreshes; only a close reported as successful
                    // reloads the list.
                    if (result.HasValue && result.Value)
                    {
                        RefreshMasterPositions();
                    }
                }
            }
        }

        void RefreshMasterPositions()
        {
            ThreadPool.QueueUserWorkItem(wi =>
                {
                    string errorMessage = null;
                    MasterTransactionInfo[] result = null;
                    var binaryPositions = new List<BinaryPositionInfo>();

                    try
                    {
                        // With _positionId 42, only master order 42 is kept; with 0, every opened
                        // position is kept.
                        result = ApplicationController.Instance.GetMatOpenedPositions().Where(mt => _positionId > 0 ? mt.OrderId == _positionId : true).ToArray();
                        foreach (var masterPosition in result)
                        {
                            // One extra service call per master; masters with no binary position
                            // are simply absent from the list.
                            var binaryPosition = ApplicationController.Instance.GetBinaryPosition(masterPosition.OrderId);
                            if (binaryPosition != null)
                            {
                                binaryPositions.Add(binaryPosition);
                            }
                        }
                    }
                    catch (FaultException<ServiceFaultInfo> ex)
                    {
                        errorMessage = ex.Detail.Message;
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                    }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // On failure the current rows are left untouched and only the error is
                        // shown.
                        if (errorMessage == null)
                        {
                            // A master with two sub-positions becomes three rows: the master and
                            // then its subs, all carrying the master's binary flag.
                            _matPositions.Clear();
                            foreach (var masterPosition in result)
                            {
                                // A master counts as binary when any fetched binary position's
                                // MTPositionId equals its order id.
                                var isBinary = binaryPositions.Any(b => b.MTPositionId == masterPosition.OrderId);
                                _matPositions.Add(new MatPositionModel(masterPosition, isBinary));
                                foreach (var subPosition in masterPosition.SubTransactions)
                                {
                                    _matPositions.Add(new MatPositionModel(subPosition, masterPosition, isBinary));
                                }
                            }

                            CollectionViewSource.GetDefaultView(datagridPositions.ItemsSource).Refresh();

                            // An empty result, for example after closing the only filtered
                            // position, closes the window.
                            if (_matPositions.Count == 0)
                            {
                                Close();
                            }
                        }
                        else
                        {
                            MessageBox.Show(this, errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    });
                });
        }
    }
}

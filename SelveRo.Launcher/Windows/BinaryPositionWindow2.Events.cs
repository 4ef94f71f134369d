/*
 * Handles the binary option trading window's events: it opens the withdrawal dialog, fills the
 * asset list when the window loads, and loads expirations when the game type changes. Both async
 * handlers fetch data from ApplicationController on a worker thread. They then check IsLoaded
 * before touching any control, because the window may have closed during the await.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SelveRo.Launcher.Model;
using SelveRo.Launcher.Bindings;
using TradePlatformAdapter.Objects;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Localization;

namespace SelveRo.Launcher.Windows
{
    partial class BinaryPositionWindow2
    {
        private class CustomBinaryExpiration
        {
            public int WinPayoutPercent;
            public int LossPayoutPercent;
            public Guid ExpirationGuid;
            public UInt64 AccountOwner;
            public double MinRate;
            public double MaxRate;

            /// <summary>
            /// Shows the two payouts as percentages, so a win of 80 and a loss of 10 display as
            /// "80% / 10%".
            /// </summary>
            public override string ToString()
            {
                return string.Format("{0}% / {1}%", WinPayoutPercent, LossPayoutPercent);
            }
        }

        private void buttonWithdraw_Click(object sender, RoutedEventArgs e)
        {
            var wnd = new BalanceWithdrawWindow();
            // Setting Owner keeps the modal dialog tied to this window.
            wnd.Owner = this;
            wnd.ShowDialog();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var symbols = await System.Threading.Tasks.Task.Run(() => { return ApplicationController.Instance.GetBinarySymbols(); });
                if (!IsLoaded) return;
                // Drops symbols that have no symbol info, so the combo box lists only assets the
                // window can show.
                string[] items = symbols.Where(s => ApplicationController.Instance.GetSymbolInfo(s.Symbol) != null).Select(s => s.Symbol).ToArray();
                comboboxAsset.ItemsSource = items;
                // Preselects the window's current symbol if it is in the list; otherwise the
                // selection stays unset.
                if (_symbolInfo != null)
                {
                    for (int i = 0; i < items.Length; i++)
                    {
                        if (items[i] == _symbolInfo.Symbol) { comboboxAsset.SelectedIndex = i; break; }
                    }
                }
                else comboboxAsset.SelectedIndex = 0;
            }
            catch
            {
                if (!IsLoaded) return;
                // If loading fails, the current symbol is offered alone, and the error is not
                // shown.
                if (_symbolInfo != null)
                {
                    comboboxAsset.ItemsSource = new string[] { _symbolInfo.Symbol };
                    comboboxAsset.SelectedIndex = 0;
                }
            }
        }
        private async void comboboxBinaryGameType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Without a chosen symbol, the expirations stay as they are and the trade buttons
                // stay disabled.
                if (_symbolInfo == null) return;
                var exps = await System.Threading.Tasks.Task.Run(() => { return ApplicationController.Instance.GetBinaryExpirations(_symbolInfo.Symbol); });
                if (!IsLoaded) return;
                _allSymbolExpirations = exps;
                // The full list is kept, but only entries with an empty ExpirationGuid become
                // selectable expirations.
                _binaryExpirations = new System.Collections.ObjectModel.ObservableCollection<BinaryExpirationModel>(exps.Where(exp => exp.ExpirationGuid == Guid.Empty).Select(exp => new BinaryExpirationModel(exp)));
                comboboxExpiration.ItemsSource = _binaryExpirations;
                comboboxExpiration.SelectedIndex = 0;
                comboboxInvestment.IsEnabled = true;
                EnableTradeButton(buttonUp, true);
                EnableTradeButton(buttonDown, true);
                EnableTradeButton(buttonBuyRange, true);
                // Reselects the expiration whose period matches the last one used for this symbol,
                // if there is one.
                BOLastParams boParams = ApplicationController.Instance.GetBoLastParams(_symbolInfo.Symbol);
                if (boParams != null)
                {
                    BinaryExpirationModel boExp = _binaryExpirations.FirstOrDefault(exp => exp.PeriodSeconds == boParams.Period);
                    if (boExp != null) comboboxExpiration.SelectedItem = boExp;
                }
            }
            catch (Exception ex)
            {
                // Errors are reported only while the window is still open.
                if (IsLoaded)
                    MessageBox.Show(this, ex.Message, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

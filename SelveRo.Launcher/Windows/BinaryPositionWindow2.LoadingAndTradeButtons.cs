/*
 * Loads and refreshes the data behind a binary-option trade window and sends the trade buttons to
 * position opening. Each loader fetches from ApplicationController inside Task.Run, then checks
 * IsLoaded before touching any control, because the window may have closed during the await.
 * Standard and range expirations live in two observable collections, _binaryExpirations and
 * _rangeExpirations. UpdateExpirations merges fresh server data into them in place by
 * PeriodSeconds, so existing model objects and the combobox binding survive a refresh. The trade
 * openers disable the open controls before awaiting OpenPosition and enable them again here only
 * when it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Core.Binary;
using SelveRo.Launcher.Core.Model;
using TradePlatformAdapter.Objects;
using SelveRo.Launcher.Events;
using System.Timers;
using SelveRo.Launcher.Core;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SelveRo.Launcher.Model;
using System.Collections.ObjectModel;
using Xceed.Wpf.Toolkit.Primitives;
using SelveRo.Launcher.Localization;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Interaction logic for BinaryPositionWindow2.xaml
    /// </summary>
    public partial class BinaryPositionWindow2 : Window
    {
        /// <summary>
        /// Replaces the expiration combobox contents with range expirations, trying to keep the
        /// period the user had chosen. For example, with 300 seconds selected and a new list of 60,
        /// 300 and 900, index 0 is selected first and then the 300 item replaces it. With nothing
        /// selected, prevSelectedPeriod stays 0 and only an expiration whose period is 0 would be
        /// restored.
        /// </summary>
        private async void LoadRangeExpirations()
        {
            long prevSelectedPeriod = 0;

            if (comboboxExpiration.SelectedItem != null)
            {
                prevSelectedPeriod = (comboboxExpiration.SelectedItem as BinaryExpirationModel).PeriodSeconds;
            }

            // Cleared before the await, so the combobox is empty while loading and stays empty if
            // the fetch fails.
            comboboxExpiration.SelectedItem = null;
            comboboxExpiration.ItemsSource = null;

            try
            {
                BinaryRangeExpirationInfo[] expirations = null;

                // The fetch runs off the UI thread and writes its result into the captured local,
                // which is read after the await.
                await Task.Run(() => {
                    expirations = ApplicationController.Instance.GetBinaryRangeExpirations(_symbolInfo.Symbol);
                });

                if (!IsLoaded)
                {
                    return;
                }

                // Assumes the fetch returned a non-null array; a null result throws here and is
                // reported by the catch, leaving the combobox empty.
                _rangeExpirations = new ObservableCollection<BinaryExpirationModel>(expirations
                    .Select(exp => new BinaryExpirationModel(exp)));

                comboboxExpiration.ItemsSource = _rangeExpirations;
                // Index 0 is a fallback selection that the restore step below may overwrite.
                comboboxExpiration.SelectedIndex = 0;
                comboboxInvestment.IsEnabled = true;

                // Trade buttons and the investment box are enabled only after a successful load,
                // because these lines are never reached when an exception is caught.
                EnableTradeButton(buttonUp, true);
                EnableTradeButton(buttonDown, true);
                EnableTradeButton(buttonBuyRange, true);

                BinaryExpirationModel prevExpiration = _rangeExpirations
                    .FirstOrDefault(exp => exp.PeriodSeconds == prevSelectedPeriod);

                if (prevExpiration != null)
                {
                    comboboxExpiration.SelectedItem = prevExpiration;
                }
            }
            catch (Exception ex)
            {
                // A closed window gets no message box, so a late failure after the user closed it
                // stays silent.
                if (IsLoaded)
                    MessageBox.Show(this, ex.Message, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sets the balance-stop limits to the account balance plus and minus 1000, rounded and
        /// never below 0.01. For example, a balance of 250.4 gives 1250 for the maximum and
        /// Math.Round(-749.6) = -750 for the minimum, which is raised to 0.01. All exceptions are
        /// swallowed, so a failed fetch leaves the controls unchanged.
        /// </summary>
        private async void UpdateAccountInfo()
        {
            TradePlatformAdapter.Objects.AccountInfo accountInfo = null;

            try
            {
                await Task.Run(() => {
                    accountInfo = ApplicationController.Instance.GetAccountInfo();
                });

                if (IsLoaded && accountInfo != null)
                {
                    updownMaxBalanceStop.Value = Math.Max(0.01d, Math.Round(accountInfo.Balance + 1000d));
                    updownMinBalanceStop.Value = Math.Max(0.01d, Math.Round(accountInfo.Balance - 1000d));

                    // Deposit and withdraw stay hidden unless the account has a wallet address and
                    // its group name contains no "demo" in any letter case. They are only ever
                    // made visible here, never hidden again.
                    if (!string.IsNullOrEmpty(accountInfo.WalletAddress) && !accountInfo.GroupName.ToLower().Contains("demo"))
                    {
                        buttonDeposit.Visibility = Visibility.Visible;
                        buttonWithdraw.Visibility = Visibility.Visible;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Merges fresh server data into the existing expiration collections instead of replacing
        /// them. It does nothing until _binaryExpirations exists. Range expirations are refetched
        /// only when _rangeExpirations has already been built by LoadRangeExpirations.
        /// </summary>
        private async Task UpdateExpirations()
        {
            try
            {
                if (_binaryExpirations == null)
                {
                    return;
                }

                BinaryExpirationInfo[] binaryExpirations = null;
                BinaryRangeExpirationInfo[] rangeExpirations = null;

                await Task.Run(() => {
                    binaryExpirations = ApplicationController.Instance.GetBinaryExpirations(_symbolInfo.Symbol);

                    if (_rangeExpirations != null)
                    {
                        rangeExpirations = ApplicationController.Instance.GetBinaryRangeExpirations(_symbolInfo.Symbol);
                    }
                });

                if (!IsLoaded)
                {
                    return;
                }

                // Keeps the full server list, including entries with a non-empty ExpirationGuid
                // that the merge below leaves out.
                _allSymbolExpirations = binaryExpirations;

                // The custom expiration is saved here and written back after the selection handler
                // below runs, so whatever that handler does to it, the refresh ends with the value
                // it started with.
                CustomBinaryExpiration customBO = _customBinaryExpiration;

                if (binaryExpirations != null)
                {
                    // Only entries with an empty ExpirationGuid count as standard expirations for
                    // the combobox.
                    List<BinaryExpirationInfo> newExpirations = binaryExpirations
                        .Where(exp => exp.ExpirationGuid == Guid.Empty)
                        .ToList();

                    // The loop iterates over a snapshot because it removes items from the
                    // observable collection, and changing a collection during its own enumeration
                    // would throw.
                    BinaryExpirationModel[] existExpirations = _binaryExpirations.ToArray();

                    foreach (BinaryExpirationModel expirationModel in existExpirations)
                    {
                        // Matching is by PeriodSeconds. A matched server entry is taken out of
                        // newExpirations, so after the loop that list holds only periods the
                        // collection does not have yet.
                        BinaryExpirationInfo exp = newExpirations
                        .FirstOrDefault(e => {
                            return e.PeriodSeconds == expirationModel.PeriodSeconds;
                        });

                        if (exp != null)
                        {
                            // Updating in place keeps the same object, so a selected item stays
                            // selected.
                            expirationModel.Update(exp);
                            newExpirations.Remove(exp);
                        }
                        else
                        {
                            _binaryExpirations.Remove(expirationModel);

                            // Removing the selected item leaves no selection, so the first entry
                            // is selected instead.
                            if (comboboxExpiration.SelectedItem == null)
                            {
                                comboboxExpiration.SelectedIndex = 0;
                            }
                        }
                    }

                    if (newExpirations.Count > 0)
                    {
                        // Reversing before inserting each item at position 0 keeps the server's
                        // order at the front. For new entries A and B, inserting B and then A
                        // gives A, B, followed by the existing items.
                        newExpirations.Reverse();

                        foreach (BinaryExpirationInfo exp in newExpirations)
                        {
                            _binaryExpirations.Insert(0, new BinaryExpirationModel(exp));
                        }
                    }
                }

                // The same merge runs for range expirations, without the Guid filter.
                if(rangeExpirations != null)
                {
                    List<BinaryRangeExpirationInfo> newRangeExpirations = rangeExpirations.ToList();

                    BinaryExpirationModel[] existRangesExpirations = _rangeExpirations.ToArray();

                    foreach (BinaryExpirationModel expirationModel in existRangesExpirations)
                    {
                        BinaryRangeExpirationInfo exp = newRangeExpirations
                        .FirstOrDefault(e => {
                            return e.PeriodSeconds == expirationModel.PeriodSeconds;
                        });

                        if (exp != null)
                        {
                            expirationModel.Update(exp);
                            newRangeExpirations.Remove(exp);
                        }
                        else
                        {
                            _rangeExpirations.Remove(expirationModel);

                            if (comboboxExpiration.SelectedItem == null)
                            {
                                comboboxExpiration.SelectedIndex = 0;
                            }
                        }
                    }

                    if (newRangeExpirations.Count > 0)
                    {
                        newRangeExpirations.Reverse();

                        foreach (BinaryRangeExpirationInfo exp in newRangeExpirations)
                        {
                            _rangeExpirations.Insert(0, new BinaryExpirationModel(exp));
                        }
                    }
                }

                // Calling the selection handler with null arguments reruns its update logic for
                // the current selection, and then the payout is refreshed.
                comboboxExpiration_SelectionChanged(null, null);
                _customBinaryExpiration = customBO;
                UpdatePayout();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fills the game-type combobox from the position types the server allows for the symbol.
        /// The order is up/down, big/small, even/odd, range. Each game is detected from a single
        /// position type: Up, Big, Odd or Range.
        /// </summary>
        private async void UpdateGameTypes()
        {
            try
            {
                BinaryPositionType[] positionTypes = null;

                await Task.Run(() => {
                    positionTypes = ApplicationController.Instance.GetBinaryPositionTypes(_symbolInfo.Symbol);
                });

                if (!IsLoaded)
                {
                    return;
                }

                if (positionTypes != null)
                {
                    comboboxBinaryGameType.Items.Clear();

                    if(positionTypes.Contains(BinaryPositionType.Up))
                    {
                        comboboxBinaryGameType.Items.Add(BinaryGameType.UpDown);
                    }

                    if (positionTypes.Contains(BinaryPositionType.Big))
                    {
                        comboboxBinaryGameType.Items.Add(BinaryGameType.BigSmall);
                    }

                    if (positionTypes.Contains(BinaryPositionType.Odd))
                    {
                        comboboxBinaryGameType.Items.Add(BinaryGameType.EvenOdd);
                    }

                    if (positionTypes.Contains(BinaryPositionType.Range))
                    {
                        comboboxBinaryGameType.Items.Add(BinaryGameType.Range);
                    }

                    // The first game is selected by default and then replaced by the game type
                    // saved in the last parameters for this symbol, when any were saved.
                    if(comboboxBinaryGameType.Items.Count > 0)
                    {
                        comboboxBinaryGameType.SelectedIndex = 0;                        

                        var boParams = ApplicationController.Instance.GetBoLastParams(_symbolInfo.Symbol);

                        if(boParams != null)
                        {
                            comboboxBinaryGameType.SelectedItem = boParams.GameType;
                        }
                    }

                    // The selector is shown only when there is a real choice; with one or zero
                    // games it is collapsed.
                    if (comboboxBinaryGameType.Items.Count > 1)
                    {
                        comboboxBinaryGameType.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        comboboxBinaryGameType.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // The asset combobox is enabled again whether the fetch succeeded, failed or
                // returned null, as long as the window is still open.
                if (IsLoaded)
                {
                    comboboxAsset.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Maps the current game to the first side of its pair: Up, Odd or Big. For Range or any
        /// other game it returns without opening anything.
        /// </summary>
        private async void OpenUpDown()
        {
            BinaryPositionType positionType;

            switch (GetCurrentBinaryGameType())
            {
                case BinaryGameType.UpDown:
                    positionType = BinaryPositionType.Up;
                    break;

                case BinaryGameType.EvenOdd:
                    positionType = BinaryPositionType.Odd;
                    break;

                case BinaryGameType.BigSmall:
                    positionType = BinaryPositionType.Big;
                    break;

                default:
                    return;
            }

            try
            {
                // Controls are disabled before the await to block repeated clicks while the order
                // is being placed.
                EnableTradeOpenControls(false);
                await OpenPosition(positionType);
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    MessageBox.Show(ex.Message, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    // Controls are enabled again only on failure; after a successful open this
                    // method leaves them disabled.
                    EnableTradeOpenControls(true);
                }
            }
        }

        /// <summary>
        /// Mirrors OpenUpDown for the opposite side of each pair: Down, Even or Small.
        /// </summary>
        private async void OpenDownEven()
        {
            BinaryPositionType positionType;

            switch (GetCurrentBinaryGameType())
            {
                case BinaryGameType.UpDown:
                    positionType = BinaryPositionType.Down;
                    break;

                case BinaryGameType.EvenOdd:
                    positionType = BinaryPositionType.Even;
                    break;

                case BinaryGameType.BigSmall:
                    positionType = BinaryPositionType.Small;
                    break;

                default:
                    return;
            }

            try
            {
                EnableTradeOpenControls(false);
                await OpenPosition(positionType);
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    MessageBox.Show(ex.Message, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    EnableTradeOpenControls(true);
                }
            }
        }

        /// <summary>
        /// Opens a Range position directly, without checking the current game type, and uses the
        /// same disable-and-restore handling as the other openers.
        /// </summary>
        private async void BuyRangeBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnableTradeOpenControls(false);
                await OpenPosition(BinaryPositionType.Range);
            }
            catch (Exception ex)
            {
                if (IsLoaded)
                {
                    MessageBox.Show(ex.Message, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    EnableTradeOpenControls(true);
                }
            }
        }
    }
}

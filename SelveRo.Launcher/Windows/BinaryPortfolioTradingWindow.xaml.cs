/*
 * A modal dialog that creates or edits a binary-option portfolio: a name, one expiration period
 * and a list of positions. On load, it fetches every symbol-and-period expiration pair from
 * ApplicationController and offers the distinct periods. When editing, it copies the existing
 * portfolio's name, period and items into an observable collection shown in the grid. The add and
 * edit menu items open BinaryPortfolioTradingItemWindow with the symbols of the selected period.
 * OK validates the positions and sends them to the controller as a new or updated portfolio.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ServiceModel;

using TradePlatformAdapter.Objects;

using SelveRo.Launcher.Controllers;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Interaction logic for BinaryPortfolioTradingWindow.xaml
    /// </summary>
    public partial class BinaryPortfolioTradingWindow : Window
    {
        /// <summary>
        /// Every expiration pairs a symbol with a period. OK validation and the add and edit menus
        /// use this list to find which symbols a period offers.
        /// </summary>
        private BinaryExpirationInfo[] _allExpirations;
        /// <summary>
        /// Portfolio being edited, or null for a new one; it decides both the prefill on load and
        /// whether OK adds or updates.
        /// </summary>
        private BinaryPortfolioTradingInfo _portfolioTrading = null;
        /// <summary>
        /// Grid source; being an ObservableCollection, it shows added and removed positions without
        /// a manual refresh.
        /// </summary>
        private ObservableCollection<BinaryPortfolioTradingItem> _portfolioTradingItems;

        public BinaryPortfolioTradingWindow()
        {
            InitializeComponent();
            _portfolioTradingItems = new ObservableCollection<BinaryPortfolioTradingItem>();
            this.datagridPortfolioTradingItems.ItemsSource = _portfolioTradingItems;
            this.Loaded += new RoutedEventHandler(BinaryPortfolioTradingWindow_Loaded);
        }

        void BinaryPortfolioTradingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= new RoutedEventHandler(BinaryPortfolioTradingWindow_Loaded);
            _allExpirations = ApplicationController.Instance.GetAllBinaryOptionsExpirations();
            // Several symbols can share a period, so Distinct keeps one entry per period; pairs
            // (A,60), (B,60), (A,300) give 60 and 300.
            this.comboboxExpiration.ItemsSource = _allExpirations
                .Select((exp) => { return exp.PeriodSeconds; })
                .Distinct()
                .ToArray();
            // The first period is the default; for an edited portfolio, its own period replaces it
            // below.
            this.comboboxExpiration.SelectedIndex = 0;

            if (_portfolioTrading != null)
            {
                this.textboxName.Text = _portfolioTrading.Name;
                this.comboboxExpiration.SelectedItem = _portfolioTrading.PeriodSeconds;
                // The same item objects are added, not copies, so the edit menu's in-place changes
                // act on the objects this portfolio holds.
                _portfolioTrading.Items
                    .ToList()
                    .ForEach(pti =>
                                 {
                                     _portfolioTradingItems.Add(pti);
                                 });
            }
        }

        public bool? ShowDialog(Window owner)
        {
            this.Owner = owner;
            this.Title = Localization.Strings.GEN_NewPortfolio;
            return base.ShowDialog();
        }

        /// <summary>
        /// The title tells editing apart from the new-portfolio overload; only this overload sets
        /// _portfolioTrading.
        /// </summary>
        public bool? ShowDialog(Window owner, BinaryPortfolioTradingInfo portfolioTrading)
        {
            this.Owner = owner;
            this.Title = Localization.Strings.GEN_Portfolio;
            _portfolioTrading = portfolioTrading;
            return base.ShowDialog();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // Each validation failure throws and is caught below as a message box, so the dialog
            // stays open for corrections.
            try
            {
                if (String.IsNullOrEmpty(this.textboxName.Text))
                {
                    throw new Exception(Localization.Strings.MSG_EnterTheName);
                }
                if (_portfolioTradingItems.Count == 0)
                {
                    throw new Exception(Localization.Strings.MSG_InvalidPortfolioPositions);
                }
                var name = this.textboxName.Text;
                // The period is read when OK is clicked; positions added earlier under another
                // period must have symbols that this one offers too.
                var periodSeconds = (int)this.comboboxExpiration.SelectedItem;
                // Fails if any position's symbol has no expiration at the chosen period; a
                // position on A with period 300 needs an (A,300) pair in _allExpirations.
                if (_portfolioTradingItems.Any(item => !_allExpirations.Any(exp => exp.PeriodSeconds == periodSeconds && exp.Symbol == item.Symbol)))
                {
                    throw new Exception(Localization.Strings.MSG_InvalidPortfolioPositions);
                }
                if (_portfolioTrading == null)
                {
                    ApplicationController.Instance.AddBinaryPortfolioTrading(name, periodSeconds, _portfolioTradingItems.ToArray());
                }
                else
                {
                    // A new object carries the original Id and AccountId with the edited name,
                    // period and items, so the passed-in portfolio's fields are not assigned here.
                    var portfolioTrading = new BinaryPortfolioTradingInfo();
                    portfolioTrading.Id = _portfolioTrading.Id;
                    portfolioTrading.AccountId = _portfolioTrading.AccountId;
                    portfolioTrading.Name = name;
                    portfolioTrading.PeriodSeconds = periodSeconds;
                    portfolioTrading.Items = _portfolioTradingItems.ToArray();
                    ApplicationController.Instance.UpdateBinaryPortfolioTrading(portfolioTrading);
                }
                // Reached only when the controller call returns without throwing, so failures keep
                // the dialog open.
                this.DialogResult = true;
            }
            catch (FaultException<ServiceFaultInfo> ex)
            {
                // Service faults have their detail message passed through the controller's
                // localization; other exceptions, including the validation ones above, show their
                // text as is.
                string localizedMessage = ApplicationController.Instance.GetLocalizedMessage(ex.Detail.Message);
                MessageBox.Show(this, localizedMessage, Localization.Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Localization.Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void comboboxExpiration_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void menuItemTradingItemAdd_Click(object sender, RoutedEventArgs e)
        {
            // The choices are narrowed to the distinct symbols that have an expiration at the
            // selected period.
            var periodSeconds = (int)this.comboboxExpiration.SelectedItem;
            var symbols = _allExpirations
                .Where((exp) => { return exp.PeriodSeconds == periodSeconds; })
                .Select((exp) => { return exp.Symbol; })
                .Distinct().ToArray();
            var window = new BinaryPortfolioTradingItemWindow();
            var res = window.ShowDialog(this, symbols);
            if ((res == true) && (res.HasValue == true))
            {
                // The getter builds a new item from the closed dialog's controls, and it is
                // appended to the grid's collection.
                _portfolioTradingItems.Add(window.PortfolioTradingItem);
            }
        }

        private void menuItemTradingItemEdit_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no row is selected.
            var portfolioTradingItem = (datagridPortfolioTradingItems.SelectedItem as BinaryPortfolioTradingItem);
            if (portfolioTradingItem != null)
            {
                var periodSeconds = (int)this.comboboxExpiration.SelectedItem;
                var symbols = _allExpirations
                    .Where((exp) => { return exp.PeriodSeconds == periodSeconds; })
                    .Select((exp) => { return exp.Symbol; })
                    .Distinct().ToArray();
                var window = new BinaryPortfolioTradingItemWindow();
                var res = window.ShowDialog(this, symbols, portfolioTradingItem);
                if ((res == true) && (res.HasValue == true))
                {
                    // The selected object is changed in place, so it keeps its position in the
                    // list. Each getter read builds a fresh item, but every read sees the same
                    // closed dialog's controls.
                    portfolioTradingItem.Symbol = window.PortfolioTradingItem.Symbol;
                    portfolioTradingItem.PositionType = window.PortfolioTradingItem.PositionType;
                    portfolioTradingItem.Investment = window.PortfolioTradingItem.Investment;
                    // Assigning item properties raises no collection change, so the default view
                    // is refreshed to redraw the grid.
                    CollectionViewSource.GetDefaultView(datagridPortfolioTradingItems.ItemsSource).Refresh();
                }
            }
        }

        private void menuItemTradingItemDelete_Click(object sender, RoutedEventArgs e)
        {
            var portfolioTradingItem = (datagridPortfolioTradingItems.SelectedItem as BinaryPortfolioTradingItem);
            if (portfolioTradingItem != null)
            {
                // Removing it from the observable collection updates the grid directly; this
                // dialog does not ask for confirmation.
                _portfolioTradingItems.Remove(portfolioTradingItem);
            }
        }
    }
}

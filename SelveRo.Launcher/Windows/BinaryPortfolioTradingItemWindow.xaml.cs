/*
 * A modal dialog for one binary-option portfolio position: a symbol, an Up or Down direction and
 * an investment amount. The caller passes the symbol list, and for editing an existing item,
 * through one of the two ShowDialog overloads. The Loaded handler fills the controls from these
 * values once the window is shown. After a true result, the caller reads PortfolioTradingItem,
 * which builds a new item from the controls.
 */
using System.Windows;
using System.Windows.Controls;
using SelveRo.Launcher.Controllers;
using TradePlatformAdapter.Objects;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Interaction logic for BinaryPortfolioTradingItemWindow.xaml
    /// </summary>
    public partial class BinaryPortfolioTradingItemWindow : Window
    {
        /// <summary>
        /// Symbols offered in the symbol combo box; ShowDialog must set it before the window loads,
        /// because the Loaded handler binds it.
        /// </summary>
        private string[] _symbols;
        /// <summary>
        /// Item whose values prefill the controls; null for a new position, which selects the
        /// defaults instead.
        /// </summary>
        private BinaryPortfolioTradingItem _portfolioTradingItem;

        public BinaryPortfolioTradingItemWindow()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(BinaryPortfolioTradingItemWindow_Loaded);
        }

        void BinaryPortfolioTradingItemWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing makes the fill run once, so the type entries are not added again if
            // Loaded is raised a second time.
            this.Loaded -= new RoutedEventHandler(BinaryPortfolioTradingItemWindow_Loaded);
            this.comboboxSymbol.ItemsSource = _symbols;
            // Index 0 stands for Up and index 1 for Down; this order must match the mappings in
            // the Loaded handler and the PortfolioTradingItem getter.
            this.comboboxType.Items.Add(Localization.Strings.GEN_Up);
            this.comboboxType.Items.Add(Localization.Strings.GEN_Down);
            if (_portfolioTradingItem != null)
            {
                this.comboboxSymbol.SelectedItem = _portfolioTradingItem.Symbol;
                // Any position type other than Up selects index 1.
                this.comboboxType.SelectedIndex = (_portfolioTradingItem.PositionType == BinaryPositionType.Up) ? 0 : 1;
                this.updownInvestment.Value = _portfolioTradingItem.Investment;
            }
            else
            {
                // New position: the first offered symbol, Up, and an investment of 1.
                this.comboboxSymbol.SelectedIndex = 0;
                this.comboboxType.SelectedIndex = 0;
                this.updownInvestment.Value = 1;
            }
        }

        public BinaryPortfolioTradingItem PortfolioTradingItem
        {
            get
            {
                // Each read builds a new item from the current controls rather than returning the
                // item passed in. Investment reads the nullable value directly, so callers read
                // this only after a true result, which OK sets only when a value is present.
                return new BinaryPortfolioTradingItem()
                {
                    Symbol = (string)this.comboboxSymbol.SelectedItem,
                    PositionType =
                        (this.comboboxType.SelectedIndex == 0) ? BinaryPositionType.Up : BinaryPositionType.Down,
                    Investment = this.updownInvestment.Value.Value
                };
            }
        }

        public bool? ShowDialog(Window owner, string[] symbols)
        {
            this.Owner = owner;
            _symbols = symbols;
            return base.ShowDialog();
        }

        /// <summary>
        /// Same as the other overload, plus the item to prefill; this window never assigns to that
        /// item.
        /// </summary>
        public bool? ShowDialog(Window owner, string[] symbols, BinaryPortfolioTradingItem portfolioTradingItem)
        {
            this.Owner = owner;
            _symbols = symbols;
            _portfolioTradingItem = portfolioTradingItem;
            return base.ShowDialog();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // An emptied investment field has no value to read.
            if (this.updownInvestment.Value == null)
            {
                return;
            }
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            this.DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes the dialog with a false result, so the caller ignores the controls.
            this.DialogResult = false;
        }

        private void comboboxSymbol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
    }
}

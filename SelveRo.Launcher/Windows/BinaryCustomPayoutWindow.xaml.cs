/*
 * Modal dialog for choosing a win payout on a slider, with the loss payout derived as the slider
 * maximum minus the value, capped at 100. Callers use the ShowDialog overload, which sets the
 * range and starting value and fills both labels before showing.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace SelveRo.Launcher.Windows
{
    public partial class BinaryCustomPayoutWindow
    {
        public BinaryCustomPayoutWindow()
        {
            InitializeComponent();
        }

        public int WinPayout { get { return (int) sliderWinPayout.Value; } }
        /// <summary>
        /// With maximum 190 and value 120 this gives 70, while value 50 gives 140, which is capped
        /// to 100.
        /// </summary>
        public int LossPayout { get { return System.Math.Min(100, (int) (sliderWinPayout.Maximum - sliderWinPayout.Value)); } }

        public bool? ShowDialog(Window owner, int winPayoutMax, int winPayout, int lossPayout)
        {
            Owner = owner;
            sliderWinPayout.Maximum = winPayoutMax;
            sliderWinPayout.Minimum = lossPayout;
            // The value is set after both bounds so the slider clamps it against the new range.
            sliderWinPayout.Value = winPayout;

            textblockWinPayoutValue.Text = winPayout.ToString();
            textblockLossPayoutValue.Text = LossPayout.ToString();

            return ShowDialog();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void sliderWinPayout_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Before load, the labels are filled directly by ShowDialog, so early value changes
            // are ignored.
            if (IsLoaded)
            {
                textblockWinPayoutValue.Text = WinPayout.ToString();
                textblockLossPayoutValue.Text = LossPayout.ToString();
            }
        }
    }
}

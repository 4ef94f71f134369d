using System.Linq;
using System.Windows;
using SelveRo.Launcher.Windows;

namespace SelveRo.Launcher.Controllers
{
    /// <summary>
    /// The windows the controller opens, kept apart so its other members load without WPF.
    /// </summary>
    public partial class ApplicationController
    {
        /// <summary>
        /// Selects the position in the open positions list, opening the list when it is not open.
        /// </summary>
        public void ShowPositionsCompactWindow(Window owner, ulong positionId)
        {
            var window = Application.Current.Windows.OfType<BinaryPositionsCompactWindow>().FirstOrDefault();
            if (window != null)
            {
                window.RefreshOpenedPositions(positionId);
                window.Activate();
                return;
            }
            window = new BinaryPositionsCompactWindow { Owner = owner };
            window.Show(LoggedAccount, positionId);
        }

        /// <summary>
        /// Replaces the compact trade window with the full one on the same symbol.
        /// </summary>
        public void SwitchCompactBinaryPositionWindow(Window compactWindow, string symbol)
        {
            var window = new BinaryPositionWindow { Owner = compactWindow.Owner };
            window.Show((int)LoggedAccount, symbol);
            compactWindow.Close();
        }
    }
}

/*
 * On load, fills the allocation text and a sorted list of sub-account logins from two server
 * calls, and shows any failure in a localized message box.
 */
using System;
using System.Linq;
using System.Windows;
using SelveRo.Launcher.Controllers;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Shows, read-only, the MAT account's current allocation and its sub-accounts.
    /// </summary>
    public partial class MatAccountManagementWindow : Window
    {
        public MatAccountManagementWindow()
        {
            InitializeComponent();
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                textblockAllocation.Text = ApplicationController.Instance.GetMatCurrentAllocation();
                // Collects the MTLogin of every sub-transaction across all masters, without
                // repeats, in ascending order: logins 7, 3, 7 give 3, 7.
                listboxSubAccounts.ItemsSource = ApplicationController.Instance.GetMatOpenedPositions()
                    .SelectMany(master => master.SubTransactions).Select(sub => sub.MTLogin).Distinct().OrderBy(login => login).ToList();
            }
            catch (Exception ex)
            {
                // The exception message serves as the resource key, so an untranslated message
                // shows as it is.
                MessageBox.Show(this, ApplicationController.Instance.GetLocalizedMessage(ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}

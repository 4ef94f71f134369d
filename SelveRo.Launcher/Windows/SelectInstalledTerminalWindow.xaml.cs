/*
 * A dialog for choosing an installed MT5 terminal executable. On load it scans the direct
 * subfolders of Program Files for terminal*.exe files whose file major version is 5 and lists
 * them. It preselects the saved path, or else the first entry, and enables OK only if something
 * was found. Browse adds the first matching executable from a folder the user picks. OK stores the
 * chosen path, the whole found list and the remember flag in ConfigurationController and ends the
 * dialog with true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Data;
using SelveRo.Launcher.Controllers;
using SelveRo.Launcher.Localization;

namespace SelveRo.Launcher.Windows
{
    /// <summary>
    /// Логика взаимодействия для SelectInstalledTerminalWindow.xaml
    /// </summary>
    public partial class SelectInstalledTerminalWindow : Window
    {
        public SelectInstalledTerminalWindow()
        {
            InitializeComponent();
            _terminalsFound = new List<string>();

            Background = SystemColors.ControlBrush;
            // The title reuses the MT4 string with "MT4" replaced by "MT5".
            Title = Strings.WINDOW_InstalledTerminals.Replace("MT4", "MT5");
        }

        /// <summary>
        /// Serves as the list box's ItemsSource, so anything added later needs a view refresh to
        /// appear.
        /// </summary>
        List<string> _terminalsFound;

        public string SelectedTerminalPath
        {
            // Null while nothing is selected.
            get { return listboxPaths.SelectedItem as string; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            FindTerminal(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            listboxPaths.ItemsSource = _terminalsFound;
            if (listboxPaths.Items.Count > 0)
            {
                // A saved path that is not exactly one of the found entries leaves the selection
                // empty, and the next check then falls back to the first entry.
                listboxPaths.SelectedItem = string.IsNullOrEmpty(ConfigurationController.Instance.TerminalFilePath) ? null : ConfigurationController.Instance.TerminalFilePath;
                if (listboxPaths.SelectedIndex < 0)
                {
                    listboxPaths.SelectedIndex = 0;
                }
                // OK is enabled only here and after a successful browse.
                buttonOk.IsEnabled = true;
            }
            listboxPaths.Focus();
        }

        void FindTerminal(string rootPath)
        {
            try
            {
                // Only direct children of the root are searched, not the root itself and not
                // deeper levels.
                var directories = System.IO.Directory.GetDirectories(rootPath);
                foreach (var directory in directories)
                {
                    // A folder that cannot be read or has vanished is skipped; any other exception
                    // reaches the outer catch, which ends the scan and shows the message.
                    try
                    {
                        var files = System.IO.Directory.GetFiles(directory, "terminal*.exe");
                        foreach (var file in files)
                        {
                            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                            // Version 5.x files are kept and 4.x files skipped; every match in a
                            // folder is added.
                            if (versionInfo.FileMajorPart == 5)
                            {
                                _terminalsFound.Add(file);
                            }
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (DirectoryNotFoundException) { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void buttonBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (var folderDialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                folderDialog.Description = Strings.MSG_ChooseFolderWhereMT5TerminalInstalled;
                folderDialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                folderDialog.ShowNewFolderButton = false;
                var result = folderDialog.ShowDialog() ;
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    string mt5TerminalFilePath = null;
                    string[] files;
                    try
                    {
                        // Only the chosen folder itself is searched, not its subfolders.
                        files = System.IO.Directory.GetFiles(folderDialog.SelectedPath, "terminal*.exe");
                    }
                    catch (Exception ex)
                    {
                        // A folder that cannot be read is reported, as in the automatic scan.
                        MessageBox.Show(this, ex.Message, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // The first version-5 file found wins, and any later matches are ignored.
                    foreach (var file in files)
                    {
                        var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
                        if (versionInfo.FileMajorPart == 5)
                        {
                            mt5TerminalFilePath = file;
                            break;
                        }
                    }
                    if (mt5TerminalFilePath != null)
                    {
                        _terminalsFound.Add(mt5TerminalFilePath);
                        // Required because the plain list raises no change notification.
                        CollectionViewSource.GetDefaultView(listboxPaths.ItemsSource).Refresh();
                        listboxPaths.SelectedItem = mt5TerminalFilePath;
                        buttonOk.IsEnabled = true;
                    }
                    else
                    {
                        MessageBox.Show(this, Strings.MSG_MetaTraderTerminalNotFound, Strings.GEN_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            ConfigurationController.Instance.TerminalFilePath = (string)listboxPaths.SelectedItem;
            ConfigurationController.Instance.TerminalsFound = _terminalsFound.ToArray();
            // Because ! binds before ??, a checked box stores false, an unchecked box stores true,
            // and an indeterminate box stores false.
            ConfigurationController.Instance.ShowChooseTerminalWindow = !checkboxRememberChoice.IsChecked ?? false;
            // Setting DialogResult on a dialog window also closes it.
            this.DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}

/*
 * Shows a standard MessageBox owned by a hidden topmost window, so the box comes up above other
 * applications' windows; the shorter overloads pass an empty title, an OK button and no icon.
 */
using System.Windows;

namespace SelveRo.Launcher
{
    class TopMostMessageBox
    {
        public static MessageBoxResult Show(string message)
        {
            return Show(message, string.Empty, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string message, string title)
        {
            return Show(message, title, MessageBoxButton.OK, MessageBoxImage.None);
        }

        public static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
        {
            Window w = new Window();
            w.Topmost = true;
            w.ShowInTaskbar = false;
            w.Visibility = Visibility.Hidden;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // The owner is hidden, kept out of the taskbar and placed far off screen, so it is
            // never seen; it is shown and activated only so it can own the box.
            w.Left = -10000;
            w.Show();
            w.Activate();

            var res = MessageBox.Show(w, message, title, buttons, icon);

            // MessageBox.Show blocks until the user answers, so the owner is closed afterwards.
            w.Close();
            return res;
        }

    }
}

// Small stand-in for the Xceed WPF toolkit controls the launcher uses: BusyIndicator shows
// a progress bar over its Content while IsBusy is true (template in Themes/Generic.xaml).
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class BusyIndicator : ContentControl
    {
        static BusyIndicator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BusyIndicator), new FrameworkPropertyMetadata(typeof(BusyIndicator)));
        }

        /// <summary>
        /// Whether the progress bar is shown over the content.
        /// </summary>
        [Category("Behavior")]
        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        /// <summary>Identifies the <see cref="IsBusy"/> dependency property.</summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(BusyIndicator),
            new PropertyMetadata(false));
    }
}

/*
 * Value converter that maps Visible to Collapsed and any other Visibility, Hidden included, to
 * Visible. ConvertBack applies the same mapping, so a Hidden source comes back as Visible.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AlvaTro.Windows.Stock.Util
{
    /// <summary>
    /// Represents a converter that converts Visibility.Visible to Visibility.Collapsed and vice-versa.
    /// </summary>
    public class ReverseVisibilityValueConverter:IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// The value must be a Visibility; any other type throws on the cast.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (Visibility)value == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (Visibility)value == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion
    }
}

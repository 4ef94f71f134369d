/*
 * Formats a bound DateTime as a string, using the converter parameter as the format string or the
 * default ToString when the parameter is null, and parses strings back, returning null when
 * parsing fails.
 */
using System;
using System.Windows.Data;
using System.Globalization;
namespace AlvaTro.Windows.Stock.Util
{

    public class DateTimeToFormattedStringValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter == null)
            {
                return ((DateTime)value).ToString();
            }
            return ((DateTime)value).ToString((string)parameter);

        }


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DateTime d;
            if (DateTime.TryParse((string)value, out d))
            { return d; }
            return null;
        }
    }

}

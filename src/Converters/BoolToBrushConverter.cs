/*
 * Turns a bool, or a string that parses as one, into a WPF brush: true gives green and anything
 * else gives red. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace TorleVex.Converters
{
    public class BoolToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Accept bool or "True"/"False" strings
            bool isValid = value is bool b ? b :
                           value is string s && bool.TryParse(s, out var p) ? p :
                           false;

            // Null, other types and strings that fail bool.TryParse (such as "yes") all count as
            // false, so they show red.
            return isValid ? Brushes.Green : Brushes.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}

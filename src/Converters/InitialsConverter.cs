/*
 * Binding converter that reduces a name-like string to one or two uppercase initials. Null, blank
 * or non-string input gives "U", and ConvertBack returns the value unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace TorleVex.Converters
{
    public class InitialsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = (value as string)?.Trim();
            if (string.IsNullOrWhiteSpace(s)) return "U";

            // Underscores, hyphens, spaces and dots all split the name, so "jane_doe" and
            // "jane.doe" both give "JD". Only the first two parts count.
            var parts = s.Replace('_', ' ').Replace('-', ' ')
                         .Split(new[] { ' ', '.' }, StringSplitOptions.RemoveEmptyEntries)
                         .Where(t => t.Length > 0)
                         .ToArray();
            // A value made only of separators, such as "._-", leaves no parts.
            if (parts.Length == 0) return "U";

            char c1 = char.ToUpperInvariant(parts[0][0]);
            char c2 = parts.Length > 1 ? char.ToUpperInvariant(parts[1][0]) : '\0';
            return c2 == '\0' ? c1.ToString() : $"{c1}{c2}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => value;
    }
}

/*
 * Shows the fallback globe icon only when both bound values are null, meaning no matched icon and
 * no favicon. The conversion is one-way, and ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BankingBrowser.View.Converters
{
    public sealed class GlobeIconVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            bool iconNotMatched = values.Length > 0 && values[0] == null;
            bool noFavicon = values.Length > 1 && values[1] == null;

            // With fewer than two values the missing one is not treated as null, so the result is
            // Collapsed.
            return (iconNotMatched && noFavicon) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}

/*
 * Three one-way WPF converters for tab headers. One picks the icon DataTemplate for a tab's view,
 * one shows an element only while its bound value is null, and one turns an active flag into one
 * of two brushes. None of them supports ConvertBack.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

using BankingBrowser.Model.Enums;

namespace BankingBrowser.View.Converters
{
    /// <summary>
    /// Maps a view to its tab icon DataTemplate resource.
    /// Fallback to MBB.Tab.Globe when no specific icon applies.
    /// </summary>
    [ValueConversion(typeof(MainWindowView?), typeof(DataTemplate))]
    public sealed class TabIconConverter : IValueConverter
    {
        /// <summary>
        /// Picks a resource key first and resolves it once at the end, so every path goes through
        /// the same lookup.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string resourceKey;

            // UnsetValue arrives when the binding has no value yet, and it falls back to the globe
            // just like null does.
            if (value == null || value == DependencyProperty.UnsetValue)
            {
                resourceKey = "MBB.Tab.Globe";
            }
            else
            {
                // Any other non-null value must be a MainWindowView or the cast throws. Views
                // without a case of their own reach the default and also get the globe.
                var view = (MainWindowView)value;
                switch (view)
                {
                    case MainWindowView.Favorites:
                        resourceKey = "MBB.Tab.Star"; break;
                    case MainWindowView.History:
                        resourceKey = "MBB.Tab.History"; break;
                    case MainWindowView.Downloads:
                        resourceKey = "MBB.Tab.Download"; break;
                    case MainWindowView.PasswordGenerator:
                        resourceKey = "MBB.Tab.Password"; break;
                    case MainWindowView.BreachCheck:
                        resourceKey = "MBB.Tab.BreachCheck"; break;
                    case MainWindowView.Whitelist:
                        resourceKey = "MBB.Tab.TrustedSite"; break;
                    case MainWindowView.Settings:
                        resourceKey = "MBB.Tab.Settings"; break;
                    default:
                        resourceKey = "MBB.Tab.Globe"; break;
                }
            }

            // When the key is missing from application resources or is not a DataTemplate, the
            // result is null rather than an exception.
            return Application.Current.TryFindResource(resourceKey) as DataTemplate;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Returns Visibility.Visible when the bound value is null; Visibility.Collapsed otherwise.
    /// </summary>
    public sealed class NullToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value == null ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    [ValueConversion(typeof(bool), typeof(SolidColorBrush))]
    public sealed class BooleanToTabIconBrushConverter : IValueConverter
    {
        /// <summary>
        /// Two static brushes shared by every instance, one for each state.
        /// </summary>
        private static readonly SolidColorBrush Active = new SolidColorBrush(Color.FromRgb(0x02, 0x9D, 0xC0));
        private static readonly SolidColorBrush Inactive = new SolidColorBrush(Color.FromRgb(0xCF, 0xE2, 0xF7));

        /// <summary>
        /// Freezing makes the shared brushes read-only, so every binding can reuse them, including
        /// bindings on other threads.
        /// </summary>
        static BooleanToTabIconBrushConverter()
        {
            Active.Freeze();
            Inactive.Freeze();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, a non-bool value and false all give Inactive.
            bool active = value is bool && (bool)value;
            return active ? Active : Inactive;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}

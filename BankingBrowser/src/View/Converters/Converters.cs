/*
 * WPF binding helpers that turn view values into resources looked up in the running application. A
 * template selector picks a tab icon from the current view. One converter matches button text
 * against localized labels to choose glyphs, flags and panel styles. Two more turn favicon URLs
 * into images and category names into icon templates. Lookups go through TryFindResource, so
 * results depend on which resource dictionaries are loaded, and the URL and category converters
 * keep static caches shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Collections.Concurrent;
using BankingBrowser.Model.Enums;

namespace BankingBrowser.View.Converters
{
    /// <summary>
    /// Selects the toolbar icon DataTemplate based on the current tab type.
    /// </summary>
    public sealed class TabIconTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Any item that is not a MainWindowView, including null, and any view not listed gets the
        /// globe key; a key with no loaded DataTemplate resource yields null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            string key = (item as MainWindowView?) switch
            {
                MainWindowView.Favorites => "MBB.Tab.Star",
                MainWindowView.History => "MBB.Tab.History",
                MainWindowView.Downloads => "MBB.Tab.Download",
                MainWindowView.PasswordGenerator => "MBB.Tab.Password",
                MainWindowView.BreachCheck => "MBB.Tab.BreachCheck",
                MainWindowView.Whitelist => "MBB.Tab.TrustedSite",
                MainWindowView.Settings => "MBB.Tab.Settings",
                _ => "MBB.Tab.Globe"
            };
            return Application.Current.TryFindResource(key) as DataTemplate;
        }
    }

    /// <summary>
    /// Only a button's displayed text reaches the binding, so this converter compares that text
    /// with the localized strings stored under its label keys; the converter parameter chooses what
    /// it returns.
    /// </summary>
    public sealed class SubscriptionButtonConverter : IValueConverter
    {
        public const string PrimaryStyleKey = "Settings2.Button.Subscription.Primary.Style";
        public const string SecondaryStyleKey = "Settings2.Button.Subscription.Secondary.Style";

        private const string BuyKey = "MinoDor.SubscriptionSettings.Button.Buy";
        private const string LoginKey = "MinoDor.SubscriptionSettings.Button.Login";
        private const string LogoutKey = "MinoDor.SubscriptionSettings.Button.Logout";
        private const string OpenAccountKey = "MinoDor.SubscriptionSettings.Button.OpenAccount";
        private const string ContactSupportKey = "MinoDor.SupportSettings.ContactSupportButton";
        private const string SearchForUpdateKey = "MinoDor.UpdateSettings.UpdateCheck.SearchForUpdate";

        // Map each known button label to its shared geometry resource.
        private static readonly (string LangKey, string GeometryKey)[] GlyphMappings =
        {
            (LoginKey,       "MBB.Icon.Subscription.Login"),
            (LogoutKey,      "MBB.Icon.Subscription.Logout"),
            (OpenAccountKey, "MBB.Icon.Subscription.Manage"),
            (BuyKey,         "MBB.Icon.Subscription.Upgrade"),
        };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string content = GetContentString(value);
            // A missing or non-string parameter means Glyph mode; an unknown mode string returns
            // UnsetValue, so the binding falls back to its fallback value.
            string mode = (parameter as string) ?? "Glyph";

            switch (mode)
            {
                case "Glyph":
                    return ResolveGlyph(content);
                case "Logout":
                    return MatchesLangKey(content, LogoutKey);
                case "SimpleSettings":
                    {
                        return MatchesLangKey(content, ContactSupportKey) || MatchesLangKey(content, SearchForUpdateKey);
                    }
                default:
                    return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// For callers outside bindings: login and logout buttons get the secondary style key,
        /// open-account and buy buttons the primary one, and empty or unmatched text gets null.
        /// </summary>
        public static string? GetPanelStyleResourceKey(object? content)
        {
            string? buttonContent = GetContentString(content);
            if (string.IsNullOrEmpty(buttonContent))
                return null;

            if (MatchesLangKey(buttonContent, LoginKey) || MatchesLangKey(buttonContent, LogoutKey))
                return SecondaryStyleKey;

            if (MatchesLangKey(buttonContent, OpenAccountKey) || MatchesLangKey(buttonContent, BuyKey))
                return PrimaryStyleKey;

            return null;
        }

        private static object? ResolveGlyph(string content)
        {
            if (string.IsNullOrEmpty(content))
                return null;

            // Mappings are checked in array order and the first matching label wins; a match whose
            // geometry resource is missing still ends the search and returns null.
            foreach (var (langKey, geometryKey) in GlyphMappings)
            {
                if (!MatchesLangKey(content, langKey))
                    continue;

                return Application.Current?.TryFindResource(geometryKey);
            }

            return null;
        }

        /// <summary>
        /// Non-string values are compared by their ToString text.
        /// </summary>
        private static string? GetContentString(object? value)
        {
            if (value is string directString)
                return directString;

            if (value is null)
                return null;

            return value.ToString();
        }

        /// <summary>
        /// Labels are read on every call, so replacing the string resources changes what matches.
        /// The comparison is ordinal and case-sensitive, and a key with no string resource never
        /// matches. For example, if the Logout resource holds exactly the text a button shows,
        /// Logout mode returns true, but text differing only in case returns false.
        /// </summary>
        private static bool MatchesLangKey(string? content, string langKey)
        {
            if (string.IsNullOrEmpty(content))
                return false;

            var label = Application.Current?.TryFindResource(langKey) as string;
            return label is not null && string.Equals(content, label, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Converts a URL string to a BitmapImage for favicon display.
    /// Returns null if the URL is invalid or the image cannot be created.
    /// Uses a simple cache to avoid re-creating images for the same URL.
    /// </summary>
    [ValueConversion(typeof(string), typeof(BitmapImage))]
    public sealed class UrlToImageSourceConverter : IValueConverter
    {
        /// <summary>
        /// Keys ignore case, so URLs that differ only in letter case share one cached image.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> _cache = new(StringComparer.OrdinalIgnoreCase);

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not string url || string.IsNullOrWhiteSpace(url))
                return null;

            // Check cache first
            if (_cache.TryGetValue(url, out var cached))
                return cached;

            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // UriKind.Absolute makes relative or malformed text throw, and the catch below
                // turns that into null.
                image.UriSource = new Uri(url, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.None; // Manual caching via _cache
                image.CreateOptions = BitmapCreateOptions.None;
                image.EndInit();

                // Subscribe to download completed to add to cache
                image.DownloadCompleted += (s, e) =>
                {
                    // Only completed downloads are cached, so until one finishes, every call for
                    // that URL builds a new BitmapImage; the ContainsKey check keeps the first
                    // image to finish when several requests for the same URL complete.
                    if (s is BitmapImage loadedImage && !_cache.ContainsKey(url))
                    {
                        _cache[url] = loadedImage;
                    }
                };

                image.DownloadFailed += (s, e) =>
                {
                };

                // The image is returned at once and may still be downloading when the binding
                // receives it.
                return image;
            }
            catch
            {
                // Invalid URI or image creation failed
                return null;
            }
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    /// <summary>
    /// Converts a URL category to its corresponding icon DataTemplate.
    /// Returns the appropriate XAML icon for the category, or null if category not found.
    /// </summary>
    [ValueConversion(typeof(string), typeof(DataTemplate))]
    public sealed class CategoryToIconDataTemplateConverter : IValueConverter
    {
        private static readonly Dictionary<string, DataTemplate?> _cache = new(StringComparer.OrdinalIgnoreCase);

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null, non-string and empty values return null without using the cache;
            // whitespace-only names are still looked up.
            if (value is not string category || string.IsNullOrEmpty(category))
                return null;

            // Check cache first
            if (_cache.TryGetValue(category, out var cached))
                return cached;

            // Map category name to DataTemplate resource key, with spaces removed
            var templateKey = $"MBB.Category.{category.Replace(" ", "")}";
            // A category such as "Online Banking" is looked up as MBB.Category.OnlineBanking. The
            // cache ignores case, so the spelling seen first decides the resource key, and later
            // names that differ only in case get that first result.
            var template = Application.Current?.TryFindResource(templateKey) as DataTemplate;
            
            // Cache the result (even null, to avoid repeated lookups)
            _cache[category] = template;
            
            return template;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}

/*
 * Defines an attached boolean flag, IsPremiumFeature, that XAML can set on any element and code
 * can read back through the static Get and Set methods.
 */
using System.Windows;

namespace BankingBrowser.View.AttachedProperties
{
    /// <summary>
    /// Attached property for elements representing premium-only features.
    /// </summary>
    public static class ProBadgeProperties
    {
        /// <summary>
        /// The default is false, so elements that never set the flag read as not premium; the
        /// Get/Set pair named after the registered name is what lets XAML write
        /// ProBadgeProperties.IsPremiumFeature on an element.
        /// </summary>
        public static readonly DependencyProperty IsPremiumFeatureProperty =
            DependencyProperty.RegisterAttached(
                "IsPremiumFeature",
                typeof(bool),
                typeof(ProBadgeProperties),
                new PropertyMetadata(false));

        public static bool GetIsPremiumFeature(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsPremiumFeatureProperty);
        }

        public static void SetIsPremiumFeature(DependencyObject obj, bool value)
        {
            obj.SetValue(IsPremiumFeatureProperty, value);
        }
    }
}

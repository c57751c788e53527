using System;

namespace BankingBrowser.Helpers
{
    /// <summary>
    /// Sizes the tabs of the tab bar: all tabs share the width while each can still show its
    /// title; below that the active tab keeps a readable width and the others shrink to icons.
    /// The number of tabs that fit at icon width caps how many can be open.
    /// </summary>
    public static class TabBarLayoutHelper
    {
        public sealed class Metrics
        {
            public static Metrics Default { get; } = new Metrics();

            public double PreferredWidth { get; init; } = 220;
            /// <summary>Below this width a tab shows no title.</summary>
            public double MinTitleWidth { get; init; } = 100;
            /// <summary>Below this width a tab shows no close button beside its title.</summary>
            public double MinCloseWidth { get; init; } = 72;
            public double ActiveMinWidth { get; init; } = 140;
            public double IconOnlyWidth { get; init; } = 40;
            public double NewTabButtonWidth { get; init; } = 36;
        }

        public sealed class Layout
        {
            public Metrics Metrics { get; init; }
            public double UniformWidth { get; init; }
            public double ActiveWidth { get; init; }
            public double InactiveWidth { get; init; }
            public bool UseSplitLayout { get; init; }
            public int MaxTabCount { get; init; }
        }

        /// <summary>
        /// Lays out <paramref name="tabCount"/> tabs in <paramref name="availableWidth"/>. A width
        /// of 0 (not measured yet) gives preferred widths and no cap.
        /// </summary>
        public static Layout Compute(double availableWidth, int tabCount, Metrics metrics)
        {
            metrics ??= Metrics.Default;
            if (availableWidth <= 0 || double.IsNaN(availableWidth) || tabCount <= 0)
            {
                return new Layout
                {
                    Metrics = metrics,
                    UniformWidth = metrics.PreferredWidth,
                    ActiveWidth = metrics.PreferredWidth,
                    InactiveWidth = metrics.PreferredWidth,
                    MaxTabCount = int.MaxValue
                };
            }

            int maxTabCount = 1 + (int)Math.Max(0, Math.Floor((availableWidth - metrics.ActiveMinWidth) / metrics.IconOnlyWidth));
            double uniform = Math.Min(metrics.PreferredWidth, availableWidth / tabCount);
            if (uniform >= metrics.MinTitleWidth || tabCount == 1)
            {
                return new Layout
                {
                    Metrics = metrics,
                    UniformWidth = uniform,
                    ActiveWidth = uniform,
                    InactiveWidth = uniform,
                    MaxTabCount = maxTabCount
                };
            }

            double active = Math.Max(metrics.ActiveMinWidth,
                Math.Min(metrics.PreferredWidth, availableWidth - (tabCount - 1) * metrics.IconOnlyWidth));
            double inactive = Math.Max(metrics.IconOnlyWidth,
                Math.Min(metrics.MinTitleWidth, (availableWidth - active) / (tabCount - 1)));
            return new Layout
            {
                Metrics = metrics,
                UniformWidth = uniform,
                ActiveWidth = active,
                InactiveWidth = inactive,
                UseSplitLayout = true,
                MaxTabCount = maxTabCount
            };
        }

        /// <summary>What each kind of tab shows at the widths of <paramref name="layout"/>.</summary>
        public static void ApplyContentFlags(
            Layout layout,
            out bool inactiveShowsTitle,
            out bool inactiveShowsClose,
            out bool inactiveUsesIconOverlay,
            out bool inactiveCentersIcon,
            out bool activeShowsTitle,
            out bool activeShowsClose,
            out bool activeShowsIcon,
            out bool activeUsesCloseInsteadOfIcon)
        {
            Metrics metrics = layout.Metrics ?? Metrics.Default;

            inactiveShowsTitle = layout.InactiveWidth >= metrics.MinTitleWidth;
            inactiveShowsClose = inactiveShowsTitle;
            // An icon-only tab shows its close button over the icon.
            inactiveUsesIconOverlay = !inactiveShowsTitle;
            inactiveCentersIcon = !inactiveShowsTitle;

            activeShowsTitle = layout.ActiveWidth >= metrics.MinTitleWidth;
            // Too narrow for icon and close side by side: the close button takes the icon's place.
            activeUsesCloseInsteadOfIcon = layout.ActiveWidth < metrics.MinCloseWidth;
            activeShowsClose = true;
            activeShowsIcon = !activeUsesCloseInsteadOfIcon;
        }
    }
}

/*
 * Tests the tab bar layout arithmetic, passing null as the third argument and comparing against
 * Metrics.Default. Compute either splits the bar width evenly or, when tabs get too narrow,
 * switches to a split layout. The split layout has one readable active tab and icon-only inactive
 * tabs. ApplyContentFlags turns a layout into the eight content flags the tabs use.
 */
using BankingBrowser.Helpers;
using Xunit;

namespace BankingBrowser.Tests
{
    public class TabBarLayoutHelperTests
    {
        private static readonly TabBarLayoutHelper.Metrics Metrics = TabBarLayoutHelper.Metrics.Default;

        [Fact]
        public void Tabs_share_the_width_while_titles_fit()
        {
            // 600 split over 4 tabs gives 150 each, wide enough for titles and close buttons.
            var layout = TabBarLayoutHelper.Compute(600, 4, null);

            Assert.False(layout.UseSplitLayout);
            Assert.Equal(150, layout.UniformWidth);
            Assert.Equal(150, layout.InactiveWidth);
            TabBarLayoutHelper.ApplyContentFlags(layout, out bool inactiveTitle, out bool inactiveClose, out bool overlay,
                out bool centers, out bool activeTitle, out _, out bool activeIcon, out bool activeUsesClose);
            Assert.True(inactiveTitle && inactiveClose && activeTitle && activeIcon);
            Assert.False(overlay || centers || activeUsesClose);

            // A wide bar doesn't stretch tabs past the preferred width.
            Assert.Equal(Metrics.PreferredWidth, TabBarLayoutHelper.Compute(2000, 2, null).UniformWidth);
        }

        [Fact]
        public void Crowded_tabs_turn_to_icons_beside_a_readable_active_tab()
        {
            var layout = TabBarLayoutHelper.Compute(400, 8, null);

            Assert.True(layout.UseSplitLayout);
            Assert.Equal(Metrics.ActiveMinWidth, layout.ActiveWidth);
            Assert.Equal(Metrics.IconOnlyWidth, layout.InactiveWidth);
            // The cap is one active tab plus as many icon-only tabs as fit in the width left after
            // it, rounded down.
            Assert.Equal(1 + (int)((400 - Metrics.ActiveMinWidth) / Metrics.IconOnlyWidth), layout.MaxTabCount);
            TabBarLayoutHelper.ApplyContentFlags(layout, out bool inactiveTitle, out bool inactiveClose, out bool overlay,
                out bool centers, out bool activeTitle, out _, out _, out _);
            Assert.False(inactiveTitle || inactiveClose);
            Assert.True(overlay && centers && activeTitle);
        }

        [Fact]
        public void An_unmeasured_bar_sets_no_cap()
        {
            // A width of 0 means the bar has not been measured yet, so no cap is set.
            var layout = TabBarLayoutHelper.Compute(0, 3, null);

            Assert.Equal(int.MaxValue, layout.MaxTabCount);
            Assert.False(layout.UseSplitLayout);
        }
    }
}

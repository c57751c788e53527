/*
 * Sizes the tabs of a browser tab strip and sets how their content is shown, recomputing whenever
 * the tab collection, the active tab or any relevant size changes. Size changes of the control,
 * its viewport, its scroll viewer and the host window, window state changes, collection changes
 * and the active tab's IsActiveTab notifications all lead to RecalculateTabLayout, either directly
 * or through a three-pass dispatcher chain. RecalculateTabLayout measures the width left after the
 * logo area and new-tab button, passes it to TabBarLayoutHelper.Compute, and copies the widths and
 * content flags into dependency properties. Flags keep one layout chain and one scroll chain
 * queued at a time, and the strip is then scrolled to its right end.
 */
using System;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BankingBrowser.Helpers;
using BankingBrowser.ViewModel.ViewModels;

namespace BankingBrowser.View.Controls
{
    public partial class TabBarControl : UserControl
    {
        /// <summary>
        /// Fallback width for the logo area, used only when LogoArea is null; otherwise LogoArea's
        /// measured or declared width is used.
        /// </summary>
        private const double LogoAreaWidth = 140;
        /// <summary>
        /// True while a scroll-refresh chain is queued; further requests in that time are dropped
        /// rather than queued, because the queued passes read the layout when they run.
        /// </summary>
        private bool _scrollRefreshScheduled;
        /// <summary>
        /// True from the moment a three-pass layout chain is queued until its ApplicationIdle pass
        /// finishes.
        /// </summary>
        private bool _layoutRecalcScheduled;
        /// <summary>
        /// Set when a layout request arrives while a chain is running; any number of such requests
        /// cause just one more chain once the current one ends.
        /// </summary>
        private bool _layoutRecalcPending;
        /// <summary>
        /// Window whose StateChanged and SizeChanged events are subscribed; remembered so they can
        /// be unsubscribed if the control ends up in a different window.
        /// </summary>
        private Window _hostWindow;

        /// <summary>
        /// Replacing the collection moves the CollectionChanged subscription from the old
        /// collection to the new one and recomputes the layout.
        /// </summary>
        public static readonly DependencyProperty TabsProperty =
            DependencyProperty.Register(nameof(Tabs), typeof(ObservableCollection<BrowserViewModel>), typeof(TabBarControl),
                new PropertyMetadata(null, OnTabsChanged));

        /// <summary>
        /// Binds two-way by default; each change moves the PropertyChanged subscription to the new
        /// tab so only the current active tab is observed.
        /// </summary>
        public static readonly DependencyProperty ActiveTabProperty =
            DependencyProperty.Register(nameof(ActiveTab), typeof(BrowserViewModel), typeof(TabBarControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnActiveTabChanged));

        /// <summary>
        /// The command properties have no change callbacks, and none is invoked anywhere in this
        /// code-behind.
        /// </summary>
        public static readonly DependencyProperty NewTabCommandProperty =
            DependencyProperty.Register(nameof(NewTabCommand), typeof(ICommand), typeof(TabBarControl));

        public static readonly DependencyProperty CloseTabCommandProperty =
            DependencyProperty.Register(nameof(CloseTabCommand), typeof(ICommand), typeof(TabBarControl));

        public static readonly DependencyProperty SelectTabCommandProperty =
            DependencyProperty.Register(nameof(SelectTabCommand), typeof(ICommand), typeof(TabBarControl));

        public static readonly DependencyProperty DuplicateTabCommandProperty =
            DependencyProperty.Register(nameof(DuplicateTabCommand), typeof(ICommand), typeof(TabBarControl));

        public static readonly DependencyProperty CloseOtherTabsCommandProperty =
            DependencyProperty.Register(nameof(CloseOtherTabsCommand), typeof(ICommand), typeof(TabBarControl));

        public static readonly DependencyProperty CloseTabsToRightCommandProperty =
            DependencyProperty.Register(nameof(CloseTabsToRightCommand), typeof(ICommand), typeof(TabBarControl));

        /// <summary>
        /// The width and split-layout values start at the helper's default metrics until the first
        /// layout runs; any change schedules a scroll refresh because the strip's scrollable width
        /// changes with them.
        /// </summary>
        public static readonly DependencyProperty TabWidthProperty =
            DependencyProperty.Register(nameof(TabWidth), typeof(double), typeof(TabBarControl),
                new PropertyMetadata(TabBarLayoutHelper.Metrics.Default.PreferredWidth, OnTabLayoutDimensionChanged));

        public static readonly DependencyProperty ActiveTabWidthProperty =
            DependencyProperty.Register(nameof(ActiveTabWidth), typeof(double), typeof(TabBarControl),
                new PropertyMetadata(TabBarLayoutHelper.Metrics.Default.PreferredWidth, OnTabLayoutDimensionChanged));

        public static readonly DependencyProperty InactiveTabWidthProperty =
            DependencyProperty.Register(nameof(InactiveTabWidth), typeof(double), typeof(TabBarControl),
                new PropertyMetadata(TabBarLayoutHelper.Metrics.Default.IconOnlyWidth, OnTabLayoutDimensionChanged));

        public static readonly DependencyProperty UseSplitLayoutProperty =
            DependencyProperty.Register(nameof(UseSplitLayout), typeof(bool), typeof(TabBarControl),
                new PropertyMetadata(false, OnTabLayoutDimensionChanged));

        /// <summary>
        /// The content flags have no callbacks; their values are written by RecalculateTabLayout
        /// from TabBarLayoutHelper.ApplyContentFlags.
        /// </summary>
        public static readonly DependencyProperty InactiveShowsTitleProperty =
            DependencyProperty.Register(nameof(InactiveShowsTitle), typeof(bool), typeof(TabBarControl),
                new PropertyMetadata(true));

        public static readonly DependencyProperty InactiveShowsCloseProperty =
            DependencyProperty.Register(nameof(InactiveShowsClose), typeof(bool), typeof(TabBarControl),
                new PropertyMetadata(true));

        public static readonly DependencyProperty InactiveUsesIconOverlayProperty =
            DependencyProperty.Register(nameof(InactiveUsesIconOverlay), typeof(bool), typeof(TabBarControl),
                new PropertyMetadata(false));

        public static readonly DependencyProperty ActiveShowsTitleProperty =
            DependencyProperty.Register(nameof(ActiveShowsTitle), typeof(bool), typeof(TabBarControl),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ActiveShowsCloseProperty =
            DependencyProperty.Register(nameof(ActiveShowsClose), typeof(bool), typeof(TabBarControl),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ActiveShowsIconProperty =
            DependencyProperty.Register(nameof(ActiveShowsIcon), typeof(bool), typeof(TabBarControl),
                new PropertyMetadata(true));

        public static readonly DependencyProperty ActiveUsesCloseInsteadOfIconProperty =
            DependencyProperty.Register(nameof(ActiveUsesCloseInsteadOfIcon), typeof(bool), typeof(TabBarControl),
                new PropertyMetadata(false));

        public static readonly DependencyProperty InactiveCentersIconProperty =
            DependencyProperty.Register(nameof(InactiveCentersIcon), typeof(bool), typeof(TabBarControl),
                new PropertyMetadata(false));

        /// <summary>
        /// Defaults to int.MaxValue, so CanAddTab stays true until a layout has been computed; each
        /// change recomputes CanAddTab.
        /// </summary>
        public static readonly DependencyProperty MaxTabCountProperty =
            DependencyProperty.Register(nameof(MaxTabCount), typeof(int), typeof(TabBarControl),
                new PropertyMetadata(int.MaxValue, OnMaxTabCountChanged));

        public static readonly DependencyProperty CanAddTabProperty =
            DependencyProperty.Register(nameof(CanAddTab), typeof(bool), typeof(TabBarControl), new PropertyMetadata(true));

        /// <summary>
        /// Computed values are written only through these private setters, from
        /// RecalculateTabLayout.
        /// </summary>
        public double TabWidth
        {
            get => (double)GetValue(TabWidthProperty);
            private set => SetValue(TabWidthProperty, value);
        }

        public double ActiveTabWidth
        {
            get => (double)GetValue(ActiveTabWidthProperty);
            private set => SetValue(ActiveTabWidthProperty, value);
        }

        public double InactiveTabWidth
        {
            get => (double)GetValue(InactiveTabWidthProperty);
            private set => SetValue(InactiveTabWidthProperty, value);
        }

        public bool UseSplitLayout
        {
            get => (bool)GetValue(UseSplitLayoutProperty);
            private set => SetValue(UseSplitLayoutProperty, value);
        }

        public bool InactiveShowsTitle
        {
            get => (bool)GetValue(InactiveShowsTitleProperty);
            private set => SetValue(InactiveShowsTitleProperty, value);
        }

        public bool InactiveShowsClose
        {
            get => (bool)GetValue(InactiveShowsCloseProperty);
            private set => SetValue(InactiveShowsCloseProperty, value);
        }

        public bool InactiveUsesIconOverlay
        {
            get => (bool)GetValue(InactiveUsesIconOverlayProperty);
            private set => SetValue(InactiveUsesIconOverlayProperty, value);
        }

        public bool ActiveShowsTitle
        {
            get => (bool)GetValue(ActiveShowsTitleProperty);
            private set => SetValue(ActiveShowsTitleProperty, value);
        }

        public bool ActiveShowsClose
        {
            get => (bool)GetValue(ActiveShowsCloseProperty);
            private set => SetValue(ActiveShowsCloseProperty, value);
        }

        public bool ActiveShowsIcon
        {
            get => (bool)GetValue(ActiveShowsIconProperty);
            private set => SetValue(ActiveShowsIconProperty, value);
        }

        public bool ActiveUsesCloseInsteadOfIcon
        {
            get => (bool)GetValue(ActiveUsesCloseInsteadOfIconProperty);
            private set => SetValue(ActiveUsesCloseInsteadOfIconProperty, value);
        }

        public bool InactiveCentersIcon
        {
            get => (bool)GetValue(InactiveCentersIconProperty);
            private set => SetValue(InactiveCentersIconProperty, value);
        }

        /// <summary>
        /// Has a public setter, but RecalculateTabLayout overwrites it with the computed limit
        /// whenever there is at least one tab.
        /// </summary>
        public int MaxTabCount
        {
            get => (int)GetValue(MaxTabCountProperty);
            set => SetValue(MaxTabCountProperty, value);
        }

        public bool CanAddTab
        {
            get => (bool)GetValue(CanAddTabProperty);
            private set => SetValue(CanAddTabProperty, value);
        }

        public ObservableCollection<BrowserViewModel> Tabs
        {
            get => (ObservableCollection<BrowserViewModel>)GetValue(TabsProperty);
            set => SetValue(TabsProperty, value);
        }

        public BrowserViewModel ActiveTab
        {
            get => (BrowserViewModel)GetValue(ActiveTabProperty);
            set => SetValue(ActiveTabProperty, value);
        }

        public ICommand NewTabCommand
        {
            get => (ICommand)GetValue(NewTabCommandProperty);
            set => SetValue(NewTabCommandProperty, value);
        }

        public ICommand CloseTabCommand
        {
            get => (ICommand)GetValue(CloseTabCommandProperty);
            set => SetValue(CloseTabCommandProperty, value);
        }

        public ICommand SelectTabCommand
        {
            get => (ICommand)GetValue(SelectTabCommandProperty);
            set => SetValue(SelectTabCommandProperty, value);
        }

        public ICommand DuplicateTabCommand
        {
            get => (ICommand)GetValue(DuplicateTabCommandProperty);
            set => SetValue(DuplicateTabCommandProperty, value);
        }

        public ICommand CloseOtherTabsCommand
        {
            get => (ICommand)GetValue(CloseOtherTabsCommandProperty);
            set => SetValue(CloseOtherTabsCommandProperty, value);
        }

        public ICommand CloseTabsToRightCommand
        {
            get => (ICommand)GetValue(CloseTabsToRightCommandProperty);
            set => SetValue(CloseTabsToRightCommandProperty, value);
        }

        /// <summary>
        /// Three size sources schedule a layout: the control itself, the TabStripViewport element
        /// and the scroll viewer, each of which can change size independently.
        /// </summary>
        public TabBarControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            SizeChanged += (_, __) => ScheduleTabLayoutRecalc();
            TabStripViewport.SizeChanged += (_, __) => ScheduleTabLayoutRecalc();
            if (TabStripScrollViewer != null)
            {
                TabStripScrollViewer.SizeChanged += (_, __) => ScheduleTabLayoutRecalc();
            }
        }

        /// <summary>
        /// The host window is hooked here because Window.GetWindow returns null until the control
        /// sits in a window; the immediate pass updates the bindings now, and the deferred passes
        /// repeat it once measured sizes settle.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            HookHostWindow();
            RecalculateTabLayout();
            ScheduleTabLayoutRecalc();
        }

        /// <summary>
        /// Safe to call repeatedly: if the window has not changed it returns at once, so calling it
        /// on every recalculation keeps the subscription following the control between windows
        /// without stacking handlers.
        /// </summary>
        private void HookHostWindow()
        {
            var window = Window.GetWindow(this);
            if (window == _hostWindow)
            {
                return;
            }

            // Unsubscribing from the previous window keeps the old window from calling back into
            // this control.
            if (_hostWindow != null)
            {
                _hostWindow.StateChanged -= OnHostWindowStateChanged;
                _hostWindow.SizeChanged -= OnHostWindowSizeChanged;
            }

            _hostWindow = window;
            if (_hostWindow != null)
            {
                _hostWindow.StateChanged += OnHostWindowStateChanged;
                _hostWindow.SizeChanged += OnHostWindowSizeChanged;
            }
        }

        private void OnHostWindowStateChanged(object sender, EventArgs e)
        {
            ScheduleTabLayoutRecalc();
        }

        private void OnHostWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ScheduleTabLayoutRecalc();
        }

        /// <summary>
        /// Shared callback for the width and split-layout properties; only the scroll position
        /// needs refreshing, since these values are themselves outputs of the layout.
        /// </summary>
        private static void OnTabLayoutDimensionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TabBarControl)d).ScheduleTabStripScrollRefresh();
        }

        /// <summary>
        /// Changing the collection can change the tab count, so both the subscriptions and the
        /// layout are refreshed.
        /// </summary>
        private static void OnTabsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (TabBarControl)d;

            if (e.OldValue is ObservableCollection<BrowserViewModel> oldTabs)
            {
                oldTabs.CollectionChanged -= control.OnTabsCollectionChanged;
            }

            if (e.NewValue is ObservableCollection<BrowserViewModel> newTabs)
            {
                newTabs.CollectionChanged += control.OnTabsCollectionChanged;
            }

            // The old and new values here are collections, so both casts yield null; in effect
            // this hooks the current ActiveTab again, once.
            control.UnhookActiveTab(e.OldValue as BrowserViewModel ?? control.ActiveTab);
            control.HookActiveTab(e.NewValue as BrowserViewModel ?? control.ActiveTab);
            control.UpdateTabLayout();
        }

        /// <summary>
        /// Unhooking before hooking keeps exactly one handler on the active tab; a null old or new
        /// value is skipped by the helpers.
        /// </summary>
        private static void OnActiveTabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (TabBarControl)d;
            control.UnhookActiveTab(e.OldValue as BrowserViewModel);
            control.HookActiveTab(e.NewValue as BrowserViewModel);
            control.UpdateTabLayout();
        }

        private static void OnMaxTabCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TabBarControl)d).UpdateCanAddTab();
        }

        /// <summary>
        /// Any add, remove, move, replace or reset changes the count or order, so the whole layout
        /// is recomputed.
        /// </summary>
        private void OnTabsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateTabLayout();
        }

        /// <summary>
        /// Other property changes on the active tab, such as a title change, do not affect sizing
        /// and are ignored.
        /// </summary>
        private void OnActiveTabIsActiveChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BrowserViewModel.IsActiveTab))
            {
                UpdateTabLayout();
            }
        }

        /// <summary>
        /// Null is allowed and ignored, which covers having no active tab.
        /// </summary>
        private void HookActiveTab(BrowserViewModel tab)
        {
            if (tab != null)
            {
                tab.PropertyChanged += OnActiveTabIsActiveChanged;
            }
        }

        private void UnhookActiveTab(BrowserViewModel tab)
        {
            if (tab != null)
            {
                tab.PropertyChanged -= OnActiveTabIsActiveChanged;
            }
        }

        /// <summary>
        /// Recomputes at once so bound properties reflect the change in the current pass, then
        /// queues deferred passes for when the new tab elements have been measured.
        /// </summary>
        private void UpdateTabLayout()
        {
            RecalculateTabLayout();
            ScheduleTabLayoutRecalc();
        }

        /// <summary>
        /// Example: if three requests arrive while a chain runs, the first two return early after
        /// setting the pending flag and the third does the same, so only one extra chain runs
        /// afterwards.
        /// </summary>
        private void ScheduleTabLayoutRecalc()
        {
            if (_layoutRecalcScheduled)
            {
                _layoutRecalcPending = true;
                return;
            }

            RunDeferredTabLayoutRecalc();
        }

        /// <summary>
        /// Each pass runs at a later dispatcher priority (Loaded, then Render, then
        /// ApplicationIdle), because viewport and element widths can still change after each layout
        /// round. The scheduled flag is cleared only in the last pass, and a rerun is queued
        /// through the dispatcher rather than run inline.
        /// </summary>
        private void RunDeferredTabLayoutRecalc()
        {
            _layoutRecalcScheduled = true;
            _layoutRecalcPending = false;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                RecalculateTabLayout();
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    RecalculateTabLayout();
                    Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                    {
                        RecalculateTabLayout();
                        _layoutRecalcScheduled = false;

                        if (_layoutRecalcPending)
                        {
                            RunDeferredTabLayoutRecalc();
                        }
                    }));
                }));
            }));
        }

        private void RecalculateTabLayout()
        {
            // Re-checked on every pass so that a window change after loading is picked up.
            HookHostWindow();

            // With no tabs there is nothing to size: adding is allowed and the strip is reset to
            // offset 0.
            var tabCount = Tabs?.Count ?? 0;
            if (tabCount == 0)
            {
                CanAddTab = true;
                ScrollTabStripToEnd(forceZero: true);
                return;
            }

            // Available width and tab count drive the computed layout; the third argument is
            // passed as null.
            var layout = TabBarLayoutHelper.Compute(
                GetAvailableTabWidth(),
                tabCount,
                null);

            TabWidth = layout.UniformWidth;
            ActiveTabWidth = layout.ActiveWidth;
            InactiveTabWidth = layout.InactiveWidth;
            UseSplitLayout = layout.UseSplitLayout;

            // The content flags are derived from the computed layout, so they always match the
            // widths written just above.
            TabBarLayoutHelper.ApplyContentFlags(
                layout,
                out var inactiveShowsTitle,
                out var inactiveShowsClose,
                out var inactiveUsesIconOverlay,
                out var inactiveCentersIcon,
                out var activeShowsTitle,
                out var activeShowsClose,
                out var activeShowsIcon,
                out var activeUsesClose);

            InactiveShowsTitle = inactiveShowsTitle;
            InactiveShowsClose = inactiveShowsClose;
            InactiveUsesIconOverlay = inactiveUsesIconOverlay;
            InactiveCentersIcon = inactiveCentersIcon;
            ActiveShowsTitle = activeShowsTitle;
            ActiveShowsClose = activeShowsClose;
            ActiveShowsIcon = activeShowsIcon;
            ActiveUsesCloseInsteadOfIcon = activeUsesClose;
            // Writing MaxTabCount fires its change callback only when the value actually differs.
            MaxTabCount = layout.MaxTabCount;

            // Called explicitly because the tab count may have changed while MaxTabCount stayed
            // the same, in which case the MaxTabCount callback would not run.
            UpdateCanAddTab();
            ScheduleTabStripScrollRefresh();
        }

        /// <summary>
        /// Two passes, at Loaded and then Render priority, scroll to the end so the offset follows
        /// the strip after each layout round.
        /// </summary>
        private void ScheduleTabStripScrollRefresh()
        {
            if (_scrollRefreshScheduled)
            {
                return;
            }

            _scrollRefreshScheduled = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                ScrollTabStripToEnd();
                Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
                {
                    ScrollTabStripToEnd();
                    _scrollRefreshScheduled = false;
                }));
            }));
        }

        /// <summary>
        /// Keeps the rightmost tabs in view; forceZero or an empty collection resets the offset to
        /// 0 without measuring.
        /// </summary>
        private void ScrollTabStripToEnd(bool forceZero = false)
        {
            if (TabStripScrollViewer == null)
            {
                return;
            }

            if (forceZero || (Tabs?.Count ?? 0) == 0)
            {
                TabStripScrollViewer.ScrollToHorizontalOffset(0);
                return;
            }

            // Forces layout of the panel, items and scroll viewer so that ScrollableWidth reflects
            // the newly written tab widths rather than stale values.
            TabStripPanel?.UpdateLayout();
            TabsItemsControl?.UpdateLayout();
            TabStripScrollViewer.UpdateLayout();

            // ScrollableWidth is the extent minus the viewport; for example, an 1100-wide strip in
            // a 900-wide viewport gives 200, so the strip scrolls to 200.
            var max = TabStripScrollViewer.ScrollableWidth;
            if (max > 0)
            {
                TabStripScrollViewer.ScrollToHorizontalOffset(max);
                return;
            }

            // When everything fits, the offset goes back to 0 so no leftover scroll remains.
            TabStripScrollViewer.ScrollToHorizontalOffset(0);
        }

        /// <summary>
        /// Uses the measured button width plus its horizontal margins, for example 32 + 4 + 4 = 40.
        /// Before the button is measured (ActualWidth 0) or when it is null, the default metric is
        /// returned on its own, without margins.
        /// </summary>
        private double GetNewTabButtonWidth()
        {
            var metrics = TabBarLayoutHelper.Metrics.Default;
            var buttonWidth = NewTabButton?.ActualWidth ?? 0;
            if (buttonWidth <= 0)
            {
                return metrics.NewTabButtonWidth;
            }

            if (NewTabButton != null)
            {
                buttonWidth += NewTabButton.Margin.Left + NewTabButton.Margin.Right;
            }

            return buttonWidth;
        }

        /// <summary>
        /// Usable width for the tab strip (row minus drag zone).
        /// </summary>
        private double GetViewportWidth()
        {
            // Fallback order: the scroll viewer's ViewportWidth, then TabStripViewport's
            // ActualWidth, then the control's own width minus the drag zone. The first positive
            // value wins.
            var viewport = TabStripScrollViewer?.ViewportWidth ?? 0;
            if (viewport <= 0)
            {
                viewport = TabStripViewport?.ActualWidth ?? 0;
            }

            if (viewport > 0)
            {
                return viewport;
            }

            var rowWidth = ActualWidth;
            if (DragZone != null && DragZone.ActualWidth > 0)
            {
                rowWidth -= DragZone.ActualWidth;
            }
            else
            {
                // Before the drag zone is measured its declared Width is used; an unset Width is
                // NaN and counts as 0.
                var dragZoneWidth = DragZone?.Width ?? 0;
                rowWidth -= double.IsNaN(dragZoneWidth) ? 0 : dragZoneWidth;
            }

            // Clamped so that a drag zone wider than the control yields 0 rather than a negative
            // width.
            return Math.Max(0, rowWidth);
        }

        /// <summary>
        /// Example: a viewport of 1000, a logo area of 140 and a new-tab button of 40 leave 820 for
        /// the tabs; a result below zero is clamped to 0.
        /// </summary>
        private double GetAvailableTabWidth()
        {
            var rowWidth = GetViewportWidth();
            // Prefers the logo area's measured width, then its declared Width, and falls back to
            // the constant only when LogoArea is null.
            var logoAreaWidth = LogoArea?.ActualWidth > 0 ? LogoArea.ActualWidth : (LogoArea?.Width ?? LogoAreaWidth);
            var newTabButtonWidth = GetNewTabButtonWidth();

            return Math.Max(0, rowWidth - logoAreaWidth - newTabButtonWidth);
        }

        /// <summary>
        /// Example: with 10 tabs and MaxTabCount 10, 10 &lt; 10 is false, so adding is disabled; a
        /// null collection counts as 0 tabs.
        /// </summary>
        private void UpdateCanAddTab()
        {
            CanAddTab = (Tabs?.Count ?? 0) < MaxTabCount;
        }
    }
}

/*
 * Code-behind for the main browser window, wiring view-model events to UI work that bindings
 * cannot do. It places the two toast popups and the hamburger menu through custom placement
 * callbacks. It also positions the guided-tour highlight over a named element and moves focus to
 * the address bar on request. View-model subscriptions are made in the Loaded handler, once
 * DataContext is a MainWindowViewModel. Closing runs twice: the first attempt is cancelled while
 * browsing data is cleared behind an overlay, and then the window closes itself.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

using BankingBrowser.Model;
using BankingBrowser.View.Controls;
using BankingBrowser.View.Views;
using BankingBrowser.ViewModel.ViewModels;

namespace BankingBrowser.View.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set on the first close attempt. It tells OnClosing that cleanup has already run and that
        /// the next close must proceed.
        /// </summary>
        private bool _closingInProgress;

        public MainWindow()
        {
            this.InitializeComponent();
            BankingModeOffToastPopup.CustomPopupPlacementCallback = OnBankingModeOffToastPopupPlacement;
            // Pins the download toast to the target's bottom-right corner with a 16-unit margin. A
            // target of 1200x800 and a popup of 300x80 give (884, 704).
            DownloadToastPopup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) => new[]
            {
                new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width - 16.0, targetSize.Height - popupSize.Height - 16.0), PopupPrimaryAxis.None)
            };
            this.BankingModeOffToast.DismissAnimationCompleted += OnBankingModeOffToastDismissAnimationCompleted;
            // Runs before Loaded. The Loaded handler repeats the check and also skips when the
            // welcome is already active, so it does not call ShowWelcome a second time.
            MainWindow.TryShowFirstLaunchWelcome(this);
            this.Loaded += this.OnMainWindowLoaded;
        }

        private static void TryShowFirstLaunchWelcome(MainWindow window)
        {
            var settings = App.Settings;
            if (settings == null || settings.HasShownGuidedTour)
            {
                return;
            }

            var viewModel = window.DataContext as MainWindowViewModel;
            viewModel?.GuidedTour?.ShowWelcome();
        }

        private void OnMainWindowLoaded(object sender, RoutedEventArgs e)
        {
            var viewModel = this.DataContext as MainWindowViewModel;
            if (viewModel == null)
            {
                return;
            }

            viewModel.FocusAddressBarRequested += this.OnFocusAddressBarRequested;
            viewModel.PropertyChanged += this.OnViewModelPropertyChanged;

            if (viewModel.GuidedTour != null)
            {
                viewModel.GuidedTour.PropertyChanged += this.OnTourPropertyChanged;
                var settings = App.Settings;
                if (settings != null
                    && !settings.HasShownGuidedTour
                    && !viewModel.GuidedTour.IsWelcomeActive)
                {
                    viewModel.GuidedTour.ShowWelcome();
                }
            }
        }

        private void OnTourPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentStep" || e.PropertyName == "IsActive")
            {
                // Deferred to Loaded priority so pending layout finishes before the highlight is
                // measured against the new step's element.
                this.Dispatcher.BeginInvoke((Action)UpdateTourHighlight, DispatcherPriority.Loaded);
            }
        }

        private void UpdateTourHighlight()
        {
            var viewModel = this.DataContext as MainWindowViewModel;
            var tour = viewModel?.GuidedTour;
            // A zero rectangle is used in every case where there is nothing to highlight.
            if (tour == null || !tour.IsActive || tour.CurrentStep == null)
            {
                tour?.SetHighlightPosition(0, 0, 0, 0);
                return;
            }

            string elementName = tour.CurrentStep.HighlightTarget;
            if (string.IsNullOrEmpty(elementName))
            {
                tour.SetHighlightPosition(0, 0, 0, 0);
                return;
            }

            // FindName resolves names in this window's XAML namescope. An element that is missing
            // or not visible cannot be measured.
            var element = this.FindName(elementName) as UIElement;
            if (element == null || !element.IsVisible)
            {
                tour.SetHighlightPosition(0, 0, 0, 0);
                return;
            }

            try
            {
                var contentElement = (UIElement)this.Content;
                // TransformToAncestor throws InvalidOperationException when the element is not a
                // descendant of the window content, and the catch below handles that case.
                Point pos = element.TransformToAncestor(contentElement)
                    .Transform(new Point(0, 0));
                Size size = element.RenderSize;
                // Pads the box by 8 on every side. An element at (100, 50) sized 40x20 gives (92,
                // 42, 56, 36).
                tour.SetHighlightPosition(
                    pos.X - 8, pos.Y - 8,
                    size.Width + 16, size.Height + 16);
            }
            catch (System.InvalidOperationException)
            {
                tour.SetHighlightPosition(0, 0, 0, 0);
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainWindowViewModel.ActiveTab))
            {
                this.MainAddressBar?.ResetEditingState();
            }

            if (e.PropertyName == nameof(MainWindowViewModel.IsBankingModeOffToastVisible))
            {
                var viewModel = sender as MainWindowViewModel;
                // Only the change to visible opens the popup. Closing it is left to the dismiss
                // animation handler.
                if (viewModel != null && viewModel.IsBankingModeOffToastVisible)
                {
                    this.OpenBankingModeOffToastPopup();
                }
            }
        }

        private void OpenBankingModeOffToastPopup()
        {
            this.BankingModeOffToastPopup.IsOpen = true;
            // The reopen is queued after layout so that the placement callback runs again with the
            // popup's measured size.
            this.Dispatcher.BeginInvoke((Action)RefreshBankingModeOffToastPopupPlacement, DispatcherPriority.Loaded);
        }

        private void RefreshBankingModeOffToastPopupPlacement()
        {
            var viewModel = this.DataContext as MainWindowViewModel;
            if (viewModel == null || !viewModel.IsBankingModeOffToastVisible)
            {
                return;
            }

            // Closing and reopening makes the popup compute its placement again. This is skipped
            // if the toast was hidden in the meantime.
            this.BankingModeOffToastPopup.IsOpen = false;
            this.BankingModeOffToastPopup.IsOpen = true;
        }

        private void OnBankingModeOffToastDismissAnimationCompleted(object sender, EventArgs e)
        {
            this.BankingModeOffToastPopup.IsOpen = false;
        }

        private CustomPopupPlacement[] OnBankingModeOffToastPopupPlacement(Size popupSize, Size targetSize, Point offset)
        {
            double horizontalOffset = targetSize.Width - popupSize.Width - 16.0;
            // Top-right corner, 16 units in from the target's right and top edges.
            double verticalOffset = 16.0;
            return new[]
            {
                new CustomPopupPlacement(new Point(horizontalOffset, verticalOffset), PopupPrimaryAxis.Horizontal)
            };
        }

        private void OnFocusAddressBarRequested(object sender, EventArgs e)
        {
            // Queued at Input priority instead of run inline, so focus moves after the event that
            // requested it has returned.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
            {
                this.MainAddressBar?.FocusUrlBox();
            }));
        }

        private void OnHamburgerClick(object sender, RoutedEventArgs e)
        {
            var button = sender as FrameworkElement;
            if (button == null || button.ContextMenu == null)
            {
                return;
            }

            button.ContextMenu.PlacementTarget = button;
            // A ContextMenu does not inherit DataContext from its placement target, so the
            // window's DataContext is copied over for the menu's bindings.
            button.ContextMenu.DataContext = this.DataContext;
            button.ContextMenu.Placement = PlacementMode.Custom;
            button.ContextMenu.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            {
                // Aligns the menu's right edge with the button's right edge, directly below the
                // button.
                double horizontalOffset = targetSize.Width - popupSize.Width;
                double verticalOffset = targetSize.Height;
                return new[]
                {
                    new CustomPopupPlacement(new Point(horizontalOffset, verticalOffset), PopupPrimaryAxis.Vertical)
                };
            };
            button.ContextMenu.IsOpen = true;
        }

        protected async override void OnClosing(CancelEventArgs e)
        {
            if (!this._closingInProgress)
            {
                // First attempt: cancel the close, run cleanup, then call Close again once the
                // cleanup is done.
                e.Cancel = true;
                this._closingInProgress = true;
                (this.DataContext as MainWindowViewModel)?.NotifyAppClosing();
                this.ClosingOverlay.Visibility = Visibility.Visible;
                // Awaiting a Render-priority no-op lets the overlay be drawn before the clearing
                // work starts.
                await this.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                await BrowserView.ClearBrowsingDataAsync();
                await System.Threading.Tasks.Task.Delay(400);
                // This re-enters OnClosing with the flag set, so the else branch lets the close go
                // through.
                this.Close();
            }
            else
            {
                base.OnClosing(e);
            }
        }
    }
}

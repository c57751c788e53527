using BankingBrowser.ViewModel.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace BankingBrowser.View.Controls
{
    /// <summary>
    /// Toast that follows MainWindowViewModel.IsBankingModeOffToastVisible
    /// via INPC, fading in and out.
    /// </summary>
    public partial class BankingModeOffToastControl : UserControl
    {
        /// <summary>
        /// Fires once the toast has been hidden: after the fade-out animation completes,
        /// or immediately when it is hidden without animation. Not raised when a
        /// fade-out is already in progress or when a re-show cancels it.
        /// </summary>
        public event EventHandler DismissAnimationCompleted;

        /// <summary>
        /// The fade out runs longer than the fade in.
        /// </summary>
        private static readonly Duration FadeInDuration = TimeSpan.FromMilliseconds(250);
        private static readonly Duration FadeOutDuration = TimeSpan.FromMilliseconds(350);

        private MainWindowViewModel _viewModel;
        private bool _isAnimatingOut;

        public BankingModeOffToastControl()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaches from the old ViewModel first so a replaced DataContext stops driving this
            // toast.
            UnsubscribeFromViewModel();

            _viewModel = e.NewValue as MainWindowViewModel;
            SubscribeToViewModel();

            if (_viewModel != null)
            {
                // The initial state is applied without animation, so a toast that is already
                // visible shows at once. A hidden one raises DismissAnimationCompleted here.
                ApplyVisibility(_viewModel.IsBankingModeOffToastVisible, animate: false);
            }
        }

        private void SubscribeToViewModel()
        {
            if (_viewModel == null) return;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void UnsubscribeFromViewModel()
        {
            if (_viewModel == null) return;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel = null;
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(MainWindowViewModel.IsBankingModeOffToastVisible)) return;
            // Reads from _viewModel, not from sender, so only the current ViewModel counts.
            ApplyVisibility(_viewModel.IsBankingModeOffToastVisible, animate: true);
        }

        private void ApplyVisibility(bool visible, bool animate)
        {
            // A repeated hide during a fade-out keeps the running animation.
            if (!visible && animate && _isAnimatingOut) return;

            // Read before the animation is removed, so it is the Opacity shown now.
            double shownOpacity = Opacity;
            // Removes any running animation so the local Opacity values set below take effect. A
            // fade-out stopped this way never raises Completed.
            BeginAnimation(UIElement.OpacityProperty, null);

            if (visible)
            {
                // A re-show during a fade-out must cancel it.
                _isAnimatingOut = false;
                Visibility = Visibility.Visible;

                if (!animate)
                {
                    Opacity = 1;
                    return;
                }

                DoubleAnimation fadeIn = new DoubleAnimation(0, 1, FadeInDuration)
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                BeginAnimation(UIElement.OpacityProperty, fadeIn);
                return;
            }

            // Without animation, or when already hidden, it hides at once and raises the event
            // directly.
            if (!animate || Visibility != Visibility.Visible)
            {
                _isAnimatingOut = false;
                Opacity = 0;
                Visibility = Visibility.Hidden;
                // visible is always false here, so the check never filters anything out.
                if (!visible) DismissAnimationCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            _isAnimatingOut = true;

            // Starts from the current Opacity, so hiding part-way through a fade in continues
            // smoothly.
            DoubleAnimation fadeOut = new DoubleAnimation(shownOpacity, 0, FadeOutDuration)
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += OnFadeOutCompleted;
            BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            _isAnimatingOut = false;
            // Hidden, not Collapsed, so the toast keeps its layout space.
            Visibility = Visibility.Hidden;
            Opacity = 0;
            DismissAnimationCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}

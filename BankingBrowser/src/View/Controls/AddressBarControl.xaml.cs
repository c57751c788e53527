using BankingBrowser.Model.Enums;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BankingBrowser.View.Controls
{
    /// <summary>
    /// The address bar. The owning ViewModel keeps the bar in sync with the active
    /// tab's URL via <see cref="CurrentUrl"/>; it also drives <see cref="IsLoading"/> and
    /// <see cref="SecurityState"/>.
    /// </summary>
    public partial class AddressBarControl : UserControl
    {
        /// <summary>
        /// Two-way by default, so edits pushed back through CurrentUrl reach the bound source
        /// without Mode=TwoWay in XAML. The change callback never writes while the user is editing,
        /// so typed text is not clobbered.
        /// </summary>
        public static readonly DependencyProperty CurrentUrlProperty =
            DependencyProperty.Register(nameof(CurrentUrl), typeof(string), typeof(AddressBarControl),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCurrentUrlChanged));

        /// <summary>
        /// Default false; the callback only toggles the progress bar's visibility, so the bar
        /// starts in whatever state the XAML gives it until the first change.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(AddressBarControl),
                new PropertyMetadata(false, OnIsLoadingChanged));

        /// <summary>
        /// Default Internal. The callback does not run for the default value, which is why the
        /// constructor also applies the icon on Loaded.
        /// </summary>
        public static readonly DependencyProperty SecurityStateProperty =
            DependencyProperty.Register(nameof(SecurityState), typeof(AddressBarSecurityState), typeof(AddressBarControl),
                new PropertyMetadata(AddressBarSecurityState.Internal, OnSecurityStateChanged));

        /// <summary>
        /// No default command; with none bound, the bar itself never navigates.
        /// </summary>
        public static readonly DependencyProperty NavigateCommandProperty =
            DependencyProperty.Register(nameof(NavigateCommand), typeof(ICommand), typeof(AddressBarControl));

        /// <summary>
        /// Command invoked when the favorite/star button is clicked.
        /// </summary>
        public static readonly DependencyProperty FavoriteCommandProperty =
            DependencyProperty.Register(nameof(FavoriteCommand), typeof(ICommand), typeof(AddressBarControl));

        /// <summary>
        /// Whether the favorite button shows the favorited state.
        /// </summary>
        public static readonly DependencyProperty IsFavoriteProperty =
            DependencyProperty.Register(nameof(IsFavorite), typeof(bool), typeof(AddressBarControl),
                new PropertyMetadata(false));

        /// <summary>
        /// Localized validation/security message for the active navigation.
        /// Shown as the tooltip of the URL TextBox.
        /// </summary>
        public static readonly DependencyProperty ValidationMessageProperty =
            DependencyProperty.Register(nameof(ValidationMessage), typeof(string), typeof(AddressBarControl),
                new PropertyMetadata(null, OnValidationMessageChanged));

        /// <summary>
        /// True while the URL textbox holds an invalid, navigation-blocking value.
        /// </summary>
        public static readonly DependencyProperty HasValidationErrorProperty =
            DependencyProperty.Register(nameof(HasValidationError), typeof(bool), typeof(AddressBarControl),
                new PropertyMetadata(false));

        /// <summary>
        /// True while the user is actively typing in the URL box. CurrentUrl changes
        /// do not overwrite the box while this is true, so the typed text is kept.
        /// Set when the box gains keyboard focus; cleared on Enter and when focus is lost.
        /// </summary>
        private bool _userIsEditing;

        /// <returns>The currently displayed/edited URL string.</returns>
        public string CurrentUrl
        {
            get => (string)GetValue(CurrentUrlProperty);
            set => SetValue(CurrentUrlProperty, value);
        }

        /// <returns>Whether the active tab is loading.</returns>
        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        /// <returns>The security state shown by the lock icon.</returns>
        public AddressBarSecurityState SecurityState
        {
            get => (AddressBarSecurityState)GetValue(SecurityStateProperty);
            set => SetValue(SecurityStateProperty, value);
        }

        /// <returns>The command invoked when the user commits a URL.</returns>
        public ICommand NavigateCommand
        {
            get => (ICommand)GetValue(NavigateCommandProperty);
            set => SetValue(NavigateCommandProperty, value);
        }

        /// <returns>The command invoked when the favorite toggle button is clicked.</returns>
        public ICommand FavoriteCommand
        {
            get => (ICommand)GetValue(FavoriteCommandProperty);
            set => SetValue(FavoriteCommandProperty, value);
        }

        /// <returns>True if the current URL is bookmarked; drives which star icon is shown.</returns>
        public bool IsFavorite
        {
            get => (bool)GetValue(IsFavoriteProperty);
            set => SetValue(IsFavoriteProperty, value);
        }

        /// <returns>The localized validation message shown in the bar's URL-textbox tooltip.</returns>
        public string ValidationMessage
        {
            get => (string)GetValue(ValidationMessageProperty);
            set => SetValue(ValidationMessageProperty, value);
        }

        /// <returns>True while the URL textbox holds an invalid, navigation-blocking value.</returns>
        public bool HasValidationError
        {
            get => (bool)GetValue(HasValidationErrorProperty);
            set => SetValue(HasValidationErrorProperty, value);
        }

        /// <summary>
        /// Initializes the address bar and wires UI event handlers.
        /// The URL textbox behavior (focus/select, Enter) is implemented
        /// inline in this constructor.
        /// </summary>
        public AddressBarControl()
        {
            // Must run before the handlers below, which touch UrlTextBox and would otherwise see
            // null.
            this.InitializeComponent();


            // Apply the current security state once the control is loaded.
            Loaded += delegate { ApplySecurityIcon(SecurityState); };

            // Gain keyboard focus → select all so the user can type over the whole URL.
            UrlTextBox.GotKeyboardFocus += (sender, e) =>
            {
                // Set before SelectAll so any CurrentUrl change arriving from here on leaves the
                // box alone.
                _userIsEditing = true;
                UrlTextBox.SelectAll();
            };

            // Lost focus → release editing state so the next CurrentUrl sync updates the box.
            UrlTextBox.LostKeyboardFocus += (sender, e) =>
            {
                _userIsEditing = false;
            };

            // Enter commits the typed text.
            UrlTextBox.KeyDown += (sender, e) =>
            {
                // Key.Enter and Key.Return share one value in WPF, so the second test adds nothing
                // but is harmless. Clearing the flag lets the URL that comes back from navigation
                // replace the typed text.
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    _userIsEditing = false;
                }
            };
        }

        /// <summary>
        /// Programmatic focus helper. Focusing the box fires GotKeyboardFocus,
        /// which selects all text and starts the editing state.
        /// </summary>
        public void FocusUrlBox()
        {
            // Cleared first; if the box already has focus, Focus() raises no GotKeyboardFocus, so
            // the flag stays false and CurrentUrl syncs keep updating the box.
            _userIsEditing = false;
            UrlTextBox.Focus();
        }

        /// <summary>
        /// Reverts the URL box to the last committed CurrentUrl value.
        /// </summary>
        public void ResetEditingState()
        {
            _userIsEditing = false;
            // A null CurrentUrl shows as an empty box rather than leaving stale text.
            UrlTextBox.Text = CurrentUrl ?? string.Empty;
        }

        private static void OnCurrentUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AddressBarControl bar = (AddressBarControl)d;
            // While editing, the new value is dropped rather than queued; the box only catches up
            // on the next change after editing ends or through ResetEditingState.
            if (!bar._userIsEditing)
            {
                // A null URL displays as empty text.
                bar.UrlTextBox.Text = (string)e.NewValue ?? string.Empty;
            }
        }

        private static void OnIsLoadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            AddressBarControl bar = (AddressBarControl)d;
            bool loading = (bool)e.NewValue;
            bar.LoadingProgress.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OnSecurityStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Pattern match so the callback stays harmless if the property were ever set on
            // another type.
            if (d is AddressBarControl bar)
            {
                bar.ApplySecurityIcon((AddressBarSecurityState)e.NewValue);
            }
        }

        private static void OnValidationMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is AddressBarControl bar)
            {
                bar.ApplyValidationMessage((string)e.NewValue);
            }
        }

        private void ApplyValidationMessage(string message)
        {
            // ClearValue rather than assigning null, so a tooltip from a style or the XAML can
            // apply again.
            if (string.IsNullOrEmpty(message))
            {
                UrlTextBox.ClearValue(ToolTipProperty);
                return;
            }

            UrlTextBox.ToolTip = message;
        }

        /// <summary>
        /// Picks the icon DataTemplate and tooltip for the given security state.
        /// </summary>
        private void ApplySecurityIcon(AddressBarSecurityState state)
        {
            string templateKey;
            string tooltipResourceKey;
            string tooltipFallback;

            // Any state other than Secure or Insecure, Internal included, gets the globe icon and
            // the built-in page tooltip.
            switch (state)
            {
                case AddressBarSecurityState.Secure:
                    templateKey = "MBB.Icon.Lock";
                    tooltipResourceKey = "BankingBrowser.AddressBar.SecureTooltip";
                    tooltipFallback = "Secure connection (HTTPS)";
                    break;
                case AddressBarSecurityState.Insecure:
                    templateKey = "MBB.Icon.LockInsecure";
                    tooltipResourceKey = "BankingBrowser.AddressBar.InsecureTooltip";
                    tooltipFallback = "Not secure";
                    break;
                default:
                    templateKey = "MBB.Tab.Globe";
                    tooltipResourceKey = "BankingBrowser.AddressBar.InternalTooltip";
                    tooltipFallback = "Built-in page";
                    break;
            }

            // A missing template or no Application gives null, which leaves the icon empty instead
            // of throwing.
            SecurityIcon.ContentTemplate = Application.Current?.TryFindResource(templateKey) as DataTemplate;
            SecurityIcon.ToolTip = GetResource(tooltipResourceKey, tooltipFallback);
        }

        /// <summary>
        /// Looks up a localized string; a missing resource or an error yields the fallback.
        /// </summary>
        private static string GetResource(string key, string fallback)
        {
            try
            {
                // A resource that exists but is not a string also falls back.
                return Application.Current?.TryFindResource(key) as string ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }
    }
}

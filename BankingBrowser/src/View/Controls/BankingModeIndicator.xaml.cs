using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BankingBrowser.View.Controls
{
    /// <summary>
    /// Chip that toggles banking mode and displays its active/idle state.
    ///
    /// <see cref="IsBankingModeActive"/> is the visible state (true/false).
    /// </summary>
    public partial class BankingModeIndicator : UserControl
    {
        public static readonly DependencyProperty IsBankingModeActiveProperty =
            DependencyProperty.Register(nameof(IsBankingModeActive), typeof(bool), typeof(BankingModeIndicator),
                new PropertyMetadata(false, null));

        /// <summary>
        /// The chip does not flip IsBankingModeActive itself; the state only changes if the
        /// command's owner updates the bound value.
        /// </summary>
        public static readonly DependencyProperty ToggleCommandProperty =
            DependencyProperty.Register(nameof(ToggleCommand), typeof(ICommand), typeof(BankingModeIndicator));

        /// <returns>The visible state: true while banking mode is active</returns>
        public bool IsBankingModeActive
        {
            get => (bool)GetValue(IsBankingModeActiveProperty);
            set => SetValue(IsBankingModeActiveProperty, value);
        }

        /// <returns>Command executed when the chip is clicked</returns>
        public ICommand ToggleCommand
        {
            get => (ICommand)GetValue(ToggleCommandProperty);
            set => SetValue(ToggleCommandProperty, value);
        }

        public BankingModeIndicator()
        {
            // Null-conditional, so a click with no bound command does nothing. The command always
            // gets a null parameter and CanExecute is not checked.
            InitializeComponent();

            // Deliver the click straight to the bound ToggleCommand.
            ModeButton.Click += (s, e) => ToggleCommand?.Execute(null);
        }
    }
}

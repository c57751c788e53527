using System.Windows;
using System.Windows.Controls;
using BankingBrowser.ViewModel.ViewModels;

namespace BankingBrowser.View.Views
{
    public partial class WhitelistView : System.Windows.Controls.UserControl
    {
        public WhitelistView()
        {
            InitializeComponent();
            IsVisibleChanged += OnVisibleChanged;
        }

        /// <summary>
        /// Loads the whitelist lazily when the view becomes visible
        /// rather than on app startup.
        /// </summary>
        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the transition to visible triggers loading; becoming hidden is ignored.
            if ((bool)e.NewValue)
            {
                (DataContext as WhitelistViewModel)?.EnsureLoaded();
            }
        }
    }
}

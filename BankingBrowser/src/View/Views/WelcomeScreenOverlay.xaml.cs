using System.Windows.Controls;

namespace BankingBrowser.View.Views
{
    /// <summary>
    /// Overlay showing the welcome screen.
    /// </summary>
    public partial class WelcomeScreenOverlay : UserControl
    {
        public WelcomeScreenOverlay()
        {
            // The view is defined only in XAML.
            InitializeComponent();
        }
    }
}

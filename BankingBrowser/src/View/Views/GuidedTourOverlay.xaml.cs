using System.Windows;
using System.Windows.Controls;

namespace BankingBrowser.View.Views
{
    /// <summary>
    /// Spotlight overlay for the guided tour.
    /// </summary>
    public partial class GuidedTourOverlay : UserControl
    {
        public GuidedTourOverlay()
        {
            // No logic here; all behavior is in the XAML.
            InitializeComponent();
        }
    }
}

using System.Windows;
using System.Windows.Controls;

namespace BankingBrowser.View.Views
{
    /// <summary>
    /// User control displayed at the site's tab when the URL is blocked.
    /// Shows the blocked URL and exposes the whitelist and close-tab buttons.
    /// </summary>
    public partial class BlockedPageView : System.Windows.Controls.UserControl
    {
        public BlockedPageView()
        {
            InitializeComponent();
        }

        public string BlockedUrl
        {
            get => BlockedUrlText.Text;
            // Null is stored as an empty string so the getter never returns null.
            set => BlockedUrlText.Text = value ?? string.Empty;
        }

        /// <summary>
        /// Exposes the XAML button so hosting code can attach the whitelist action.
        /// </summary>
        internal System.Windows.Controls.Button TrustButton => AddToWhitelistButton;

        internal System.Windows.Controls.Button CloseTabButton => CloseBlockedTabButton;
    }
}

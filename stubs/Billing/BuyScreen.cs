// Stand-in for the buy screen and its billing service, which cannot be reached from here: it
// tells that the full version is not purchased and answers unpaid.
using System.Windows;

namespace Billing
{
    public static class BuyScreen
    {
        /// <summary>Shows the buy screen; true when the full version was bought, which never happens here.</summary>
        public static bool Show(Window owner)
        {
            const string text = "This feature belongs to the full version. Purchasing is not available in this build.";
            if (owner != null)
            {
                MessageBox.Show(owner, text, "Full version", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(text, "Full version", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            return false;
        }
    }
}

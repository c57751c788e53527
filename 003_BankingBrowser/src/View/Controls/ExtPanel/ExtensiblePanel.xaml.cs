using System.Windows;
using System.Windows.Controls;

namespace BankingBrowser.View.Controls.ExtPanel
{
    /// <summary>
    /// Logik für ExtensiblePanel.xaml
    /// </summary>
    public partial class ExtensiblePanel : UserControl
    {
        /// <summary>
        /// Initializing
        /// </summary>
        public ExtensiblePanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Items of the panelItem
        /// </summary>
        public UIElementCollection Groups
        {
            // The getter returns the live children collection, so changes to it appear in the
            // panel at once.
            get
            {
                return _Groups.Children;
            }
            // The setter clears the panel, then copies every element from the given collection.
            set
            {
                _Groups.Children.Clear();
                foreach (UIElement item in value)
                {
                    _Groups.Children.Add(item);
                }
            }
        }
    }
}

using System.Linq;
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
            // The setter clears the panel, then moves every element of the given collection here;
            // an element has one parent, so it leaves that collection, which may be this one.
            set
            {
                var items = value.Cast<UIElement>().ToList();
                value.Clear();
                _Groups.Children.Clear();
                foreach (UIElement item in items)
                {
                    _Groups.Children.Add(item);
                }
            }
        }
    }
}

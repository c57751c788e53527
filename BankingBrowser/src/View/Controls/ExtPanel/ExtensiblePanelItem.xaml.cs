/*
 * A collapsible panel section made of a title, a child panel of items and an optional border
 * around the items. Title_Click toggles the items through SetExtended, which keeps _isextended and
 * the border thickness in step with the items' visibility, while BorderVisible and displayTitle
 * change the look directly. Collapsing uses Visibility.Hidden, so hidden items keep their layout
 * space.
 */
using System.Windows;
using System.Windows.Controls;

namespace BankingBrowser.View.Controls.ExtPanel
{
    /// <summary>
    /// Logik für ExtensiblePanelItem.xaml
    /// </summary>
    public partial class ExtensiblePanelItem : UserControl
    {
        /// <summary>
        /// Starts true. Only SetExtended changes it, and IsExtended reads it.
        /// </summary>
        private bool _isextended = true;
        private bool _bordervisible;
        private bool _displayTitle = true;

        /// <summary>
        /// Initializing
        /// </summary>
        public ExtensiblePanelItem()
        {
            InitializeComponent();
            // These setters run after InitializeComponent because they write to named elements.
            // The items start with no border until BorderVisible is set true.
            BorderVisible = false;
            displayTitle = true;
        }

        /// <summary>
        /// The display title
        /// </summary>
        public bool displayTitle
        {
            get
            {
                return _displayTitle;
            }
            set
            {
                _displayTitle = value;
                if (_displayTitle)
                {
                    _TitleText.Visibility = Visibility.Visible;
                }
                else
                {
                    // Hiding the title also shows the items, so they are never left hidden without
                    // a title. This sets visibility directly and leaves _isextended as it was.
                    _TitleText.Visibility = Visibility.Hidden;
                    _Items.Visibility = Visibility.Visible;
                }
            }
        }


        /// <summary>
        /// If there should be a border
        /// </summary>
        public bool BorderVisible
        {
            get
            {
                return _bordervisible;
            }
            set
            {
                _bordervisible = value;
                // The thickness is applied at once, whatever the extend state. SetExtended
                // restores a thickness of 1 on expand only while this flag is set.
                if (_bordervisible)
                {
                    ItemsBorder.BorderThickness = new Thickness(1);
                }
                else
                {
                    ItemsBorder.BorderThickness = new Thickness(0);
                }
            }
        }


        /// <summary>
        /// Title of the panelItem
        /// </summary>
        public string Title
        {
            get
            {
                return _TitleText.Text;
            }
            set
            {
                _TitleText.Text = value;
            }
        }

        /// <summary>
        /// Items of the panelItem
        /// </summary>
        public UIElementCollection Items
        {
            get
            {
                return _Items.Children;
            }
            set
            {
                // Clears before copying, so passing this panel's own collection empties it. Each
                // element of value must have no other parent, since a WPF element has only one.
                _Items.Children.Clear();
                foreach (UIElement item in value)
                {
                    _Items.Children.Add(item);
                }
            }
        }

        /// <summary>
        /// Checks for the current extend state
        /// </summary>
        public bool IsExtended
        {
            get
            {
                return _isextended;
            }
        }

        /// <summary>
        /// Sets the extend state
        /// </summary>
        public void SetExtended(bool extend)
        {
            if (extend)
            {
                _Items.Visibility = Visibility.Visible;
                _isextended = true;
                // Expanding brings the border back only if BorderVisible is on. Collapsing always
                // sets the thickness to 0.
                if (_bordervisible)
                {
                    ItemsBorder.BorderThickness = new Thickness(1);
                }
            }
            else
            {
                _Items.Visibility = Visibility.Hidden;
                _isextended = false;
                ItemsBorder.BorderThickness = new Thickness(0);
            }
        }

        /// <summary>
        /// If the title is clicked
        /// </summary>
        private void Title_Click(object sender, RoutedEventArgs e)
        {
            // Toggles by the items' actual visibility rather than _isextended, so it also follows
            // changes made by displayTitle.
            if (_Items.Visibility == Visibility.Visible)
            {
                SetExtended(false);
            }
            else
            {
                SetExtended(true);
            }
        }
    }
}

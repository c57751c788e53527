using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BankingBrowser.View.Controls.DescriptionTextBox
{
    /// <summary>
    /// Logik für DescriptionPasswordTextBox.xaml
    /// </summary>
    public partial class DescriptionPasswordTextBox : UserControl
    {
        private string description = "type here...";


       

        private bool changed=false;
        /// <summary>
        /// The hint is drawn as the PasswordBox background, because PasswordBox has no placeholder
        /// text of its own.
        /// </summary>
        private VisualBrush hintBrush = new VisualBrush();

        public DescriptionPasswordTextBox()
        {
            InitializeComponent();
            PasswordBox.Background = this.hintBrush;
        }

        /// <summary>
        /// The getter always returns 0. Only the setter has an effect.
        /// </summary>
        public int txtFontSize
        {
            get { return 0; }
            set
            {
                PasswordBox.FontSize = value;
            }
        }


        public int lblFontSize
        {
            get { return 0; }
            set
            {
                this.descrLabel.FontSize = value;
            }
        }

        /// <summary>
        /// the description of the textbox
        /// 
        /// </summary>
        public string Description
        {
            get
            {
                return description;
            }
            // Builds a left-aligned label for the hint and draws it at 40% opacity. Stretch.None
            // keeps the text at its natural size instead of scaling it to fill the box.
            set
            {
                Label label = new Label();
                label.HorizontalAlignment = HorizontalAlignment.Left;
                label.VerticalAlignment = VerticalAlignment.Center;
                this.hintBrush.AlignmentX = AlignmentX.Left;
                label.Content = value;
                this.hintBrush.Visual = label;
                description = value;
                this.hintBrush.Opacity = 0.4;
                this.hintBrush.Stretch = Stretch.None;

            }
        }

        /// <summary>
        /// Method which is called when the textbox gets the focus
        /// 
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            clearBackground();
        }

        /// <summary>
        /// Method which clears the label info
        /// 
        /// </summary>
        private void clearBackground()
        {
            // An opacity of 0 hides the hint but keeps the brush for later reuse.
            this.hintBrush.Opacity = 0;

        }

        /// <summary>
        /// Method which is called when the textbox loses the focus
        /// 
        /// </summary>
        private void txt_LostFocus(object sender, RoutedEventArgs e)
        {
          // The hint returns only if the password never changed. Once it changes, the flag stays
          // set even after the box is cleared.
          if (!this.changed)
            {
                this.hintBrush.Opacity = 0.4;
            }
        }

        /// <summary>
        /// Gets called when the text changes
        /// 
        /// </summary>
        private void txt_PasswordChanged(object sender, RoutedEventArgs e)
        {
            changed = true;
            clearBackground();
        }

    }
}

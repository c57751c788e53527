// Stand-in for the subscription section of the maker's MinoDor settings (Settings2), whose
// sign-in service cannot be reached from here: it shows the licence status, and its sign-in and
// buy buttons answer that the service is not available. The button texts are the application
// resources "MinoDor.SubscriptionSettings.Button.*".
using System.Windows;
using System.Windows.Controls;

namespace MinoDor.View.Controls.Settings2
{
    public class SubscriptionSettingsPanel : UserControl
    {
        public static readonly DependencyProperty StatusTextProperty =
            DependencyProperty.Register(nameof(StatusText), typeof(string), typeof(SubscriptionSettingsPanel),
                new PropertyMetadata("Not signed in"));

        private readonly TextBlock _answer = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

        public SubscriptionSettingsPanel()
        {
            var status = new TextBlock { Margin = new Thickness(0, 0, 0, 8) };
            status.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(StatusText)) { Source = this });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(CreateButton("MinoDor.SubscriptionSettings.Button.Login"));
            buttons.Children.Add(CreateButton("MinoDor.SubscriptionSettings.Button.Buy"));

            var panel = new StackPanel();
            panel.Children.Add(status);
            panel.Children.Add(buttons);
            panel.Children.Add(_answer);
            Content = panel;
        }

        public string StatusText
        {
            get => (string)GetValue(StatusTextProperty);
            set => SetValue(StatusTextProperty, value);
        }

        private Button CreateButton(string textResourceKey)
        {
            var button = new Button { Margin = new Thickness(0, 0, 8, 8) };
            button.SetResourceReference(ContentProperty, textResourceKey);
            button.Click += (_, _) =>
            {
                _answer.Text = "The account service is not available.";
                _answer.Visibility = Visibility.Visible;
            };
            return button;
        }
    }
}

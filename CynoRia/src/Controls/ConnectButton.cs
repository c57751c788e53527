using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CynoRia.Enums;

namespace CynoRia.Controls;

[TemplateVisualState(Name = "Connected", GroupName = GroupStates)]
[TemplateVisualState(Name = "Disconnected", GroupName = GroupStates)]
[TemplateVisualState(Name = "NoSubscription", GroupName = GroupStates)]
public sealed class ConnectButton : Button
{
    private const string GroupStates = "ConnectionStates";
    private Ellipse? _isConnectedGlyphPart;
    private TextBlock? _contentTextBlock;

    /// <summary>
    /// Identifies the ConnectionState dependency property. ConnectionState determines the button's current
    /// connection state, which is also reflected by the button's style and behavior.
    /// </summary>
    public static readonly DependencyProperty ConnectionStateProperty =
        DependencyProperty.Register(
            nameof(ConnectionState),
            typeof(ConnectionState),
            typeof(ConnectButton),
            new PropertyMetadata(ConnectionState.Disconnected, OnStateChanged)
        );

    /// <summary>
    /// Identifies the ConnectedText dependency property. ConnectedText is the text which is
    /// displayed when the button is connected.
    /// </summary>
    public static readonly DependencyProperty ConnectedTextProperty =
        DependencyProperty.Register(
            nameof(ConnectedText),
            typeof(string),
            typeof(ConnectButton),
            new PropertyMetadata("Connect", OnTextPropertyChanged)
        );

    /// <summary>
    /// Identifies the DisconnectedText dependency property. DisconnectedText is the text which is
    /// displayed when the button is disconnected.
    /// </summary>
    public static readonly DependencyProperty DisconnectedTextProperty =
        DependencyProperty.Register(
            nameof(DisconnectedText),
            typeof(string),
            typeof(ConnectButton),
            new PropertyMetadata("Disconnect", OnTextPropertyChanged)
        );

    /// <summary>
    /// Identifies the NoSubscriptionText dependency property. NoSubscriptionText is the text which is
    /// displayed when the user has no subscription.
    /// </summary>
    public static readonly DependencyProperty NoSubscriptionTextProperty =
        DependencyProperty.Register(
            nameof(NoSubscriptionText),
            typeof(string),
            typeof(ConnectButton),
            new PropertyMetadata("No Subscription", OnTextPropertyChanged)
        );

    public static readonly DependencyProperty TextBlockStyleProperty =
        DependencyProperty.Register(
            nameof(TextBlockStyle),
            typeof(Style),
            typeof(ConnectButton),
            new PropertyMetadata(null, OnTextBlockStyleChanged)); // Attach event handler

    /// <summary>
    /// Identifies the Text dependency property. Text defines the internal text of the button which
    /// will always be updated to match the button's <see cref="ConnectionState"/>.
    /// The intend is to simply set the button's content property by binding directly to the Text property
    /// which is updated depending on the <see cref="ConnectionState"/>.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(ConnectButton),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Identifies the ConnectedGlyphFill dependency property. ConnectedGlyphFill defines the fill color applied
    /// when the connection is active. This overrides the style's glyph fill property and should define the
    /// connected/active state of the button.
    /// </summary>
    public static readonly DependencyProperty ConnectedGlyphFillProperty =
        DependencyProperty.Register(
            nameof(ConnectedGlyphFill),
            typeof(Brush),
            typeof(ConnectButton),
            new PropertyMetadata(Brushes.Green, OnGlyphFillChanged)
        );

    /// <summary>
    /// Identifies the DisconnectedGlyphFill dependency property. DisconnectedGlyphFill defines the fill color applied
    /// when the connection is inactive. This overrides the style's glyph fill property.
    /// </summary>
    public static readonly DependencyProperty DisconnectedGlyphFillProperty =
        DependencyProperty.Register(
            nameof(DisconnectedGlyphFill),
            typeof(Brush),
            typeof(ConnectButton),
            new PropertyMetadata(Brushes.Red, OnGlyphFillChanged)
        );

    /// <summary>
    /// Identifies the NoSubscriptionGlyphFill dependency property. NoSubscriptionGlyphFill defines the fill color applied
    /// when there is no active subscription. This overrides the style's glyph fill property.
    /// </summary>
    public static readonly DependencyProperty NoSubscriptionGlyphFillProperty =
        DependencyProperty.Register(
            nameof(NoSubscriptionGlyphFill),
            typeof(Brush),
            typeof(ConnectButton),
            new PropertyMetadata(Brushes.Orange, OnGlyphFillChanged)
        );

    static ConnectButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ConnectButton), new FrameworkPropertyMetadata(typeof(ConnectButton)));
    }

    public ConnectionState ConnectionState
    {
        get => (ConnectionState)GetValue(ConnectionStateProperty);
        set => SetValue(ConnectionStateProperty, value);
    }

    public string ConnectedText
    {
        get => (string)GetValue(ConnectedTextProperty);
        set => SetValue(ConnectedTextProperty, value);
    }

    public string DisconnectedText
    {
        get => (string)GetValue(DisconnectedTextProperty);
        set => SetValue(DisconnectedTextProperty, value);
    }

    public string NoSubscriptionText
    {
        get => (string)GetValue(NoSubscriptionTextProperty);
        set => SetValue(NoSubscriptionTextProperty, value);
    }

    public Style TextBlockStyle
    {
        get => (Style)GetValue(TextBlockStyleProperty);
        set => SetValue(TextBlockStyleProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        private set => SetValue(TextProperty, value);
    }

    public Brush ConnectedGlyphFill
    {
        get => (Brush)GetValue(ConnectedGlyphFillProperty);
        set => SetValue(ConnectedGlyphFillProperty, value);
    }

    public Brush DisconnectedGlyphFill
    {
        get => (Brush)GetValue(DisconnectedGlyphFillProperty);
        set => SetValue(DisconnectedGlyphFillProperty, value);
    }

    public Brush NoSubscriptionGlyphFill
    {
        get => (Brush)GetValue(NoSubscriptionGlyphFillProperty);
        set => SetValue(NoSubscriptionGlyphFillProperty, value);
    }

    private static void OnGlyphFillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (ConnectButton)d;
        button.UpdateGlyphColorBasedOnState();
        VisualStateManager.GoToState(button, button.ConnectionState.ToString(), false);
    }

    // Apply Template and find required ellipse part
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _isConnectedGlyphPart = GetTemplateChild("IsConnectedGlyph") as Ellipse;
        _contentTextBlock = GetTemplateChild("contentText") as TextBlock;

        UpdateGlyphColorBasedOnState();
        UpdateTextBasedOnState();
        ApplyTextBlockStyles();

        VisualStateManager.GoToState(this, this.ConnectionState.ToString(), false);
    }

    private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (ConnectButton)d;
        button.UpdateGlyphColorBasedOnState();
        button.UpdateTextBasedOnState();
        VisualStateManager.GoToState(button, e.NewValue.ToString(), true);
    }

    private static void OnTextBlockStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (ConnectButton)d;
        button.ApplyTextBlockStyles();
    }

    private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (ConnectButton)d;
        button.UpdateTextBasedOnState();
    }

    private void ApplyTextBlockStyles()
    {
        if (this._contentTextBlock != null)
        {
            this._contentTextBlock.Style = this.TextBlockStyle;
        }
    }

    // Modify color of the ellipse part
    private void UpdateGlyphColorBasedOnState()
    {
        if (this._isConnectedGlyphPart == null)
        {
            return;
        }

        switch (this.ConnectionState)
        {
            case ConnectionState.Connected:
                this._isConnectedGlyphPart.Fill = this.ConnectedGlyphFill;
                break;
            case ConnectionState.Disconnected:
            case ConnectionState.Offline:
                this._isConnectedGlyphPart.Fill = this.DisconnectedGlyphFill;
                break;
            case ConnectionState.NoSubscription:
                this._isConnectedGlyphPart.Fill = this.NoSubscriptionGlyphFill;
                break;
        }
    }

    private void UpdateTextBasedOnState()
    {
        switch (this.ConnectionState)
        {
            case ConnectionState.Connected:
                this.Text = this.ConnectedText;
                break;
            case ConnectionState.Disconnected:
            case ConnectionState.Offline:
                this.Text = this.DisconnectedText;
                break;
            case ConnectionState.NoSubscription:
                this.Text = this.NoSubscriptionText;
                break;
        }
    }
}

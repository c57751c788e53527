/*
 * Shows a badge whose glyph and label come either from a string Category or from an explicitly
 * assigned Glyph template, with its styling values exposed as dependency properties. Changes to
 * Category or Glyph both go through OnGlyphSourceChanged to ApplyGlyphHosts, which switches
 * between two pairs of named elements: the fixed pair when Glyph is non-null and the category pair
 * otherwise. The constructor applies that switch once. The Loaded handler fills any null brush
 * from resources and then applies the switch again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BankingBrowser.View.Controls
{
    /// <summary>
    /// Badge that pairs a banking-category glyph with its short label.
    /// Either a category-driven glyph or an explicitly assigned <see cref="Glyph"/>
    /// template is shown.
    /// </summary>
    public partial class CategoryBadgeControl : UserControl
    {
        /// <summary>
        /// Shares its change callback with GlyphProperty, so setting a category re-runs the host
        /// switch even though the switch itself looks only at Glyph.
        /// </summary>
        public static readonly DependencyProperty CategoryProperty =
            DependencyProperty.Register(nameof(Category), typeof(string), typeof(CategoryBadgeControl),
                new PropertyMetadata(null, OnGlyphSourceChanged));

        /// <summary>
        /// Has no change callback, so setting it triggers no code-behind work.
        /// </summary>
        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(CategoryBadgeControl),
                new PropertyMetadata(null));

        /// <summary>
        /// A non-null template takes precedence: with Glyph set, the fixed host and label are shown
        /// and the category host and label are collapsed, whatever Category holds.
        /// </summary>
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register(nameof(Glyph), typeof(DataTemplate), typeof(CategoryBadgeControl),
                new PropertyMetadata(null, OnGlyphSourceChanged));

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public static readonly DependencyProperty HideWhenEmptyProperty =
            DependencyProperty.Register(nameof(HideWhenEmpty), typeof(bool), typeof(CategoryBadgeControl),
                new PropertyMetadata(true));

        /// <summary>
        /// Override the badge background; if unset on load, falls back to the
        /// BankingBrowser.Chip.Category.Background resource.
        /// </summary>
        public static readonly DependencyProperty BackgroundBrushProperty =
            DependencyProperty.Register(nameof(BackgroundBrush), typeof(Brush), typeof(CategoryBadgeControl),
                new PropertyMetadata(null));

        /// <summary>
        /// Override the foreground; if unset on load, falls back to the
        /// BankingBrowser.Chip.Category.Foreground resource.
        /// </summary>
        public static readonly DependencyProperty ForegroundBrushProperty =
            DependencyProperty.Register(nameof(ForegroundBrush), typeof(Brush), typeof(CategoryBadgeControl),
                new PropertyMetadata(null));

        /// <summary>
        /// Override the icon size; default 11 px.
        /// </summary>
        public static readonly DependencyProperty IconSizeProperty =
            DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(CategoryBadgeControl),
                new PropertyMetadata(11d));

        public static readonly DependencyProperty LabelFontSizeProperty =
            DependencyProperty.Register(nameof(LabelFontSize), typeof(double), typeof(CategoryBadgeControl),
                new PropertyMetadata(11d));

        public static readonly DependencyProperty LabelFontWeightProperty =
            DependencyProperty.Register(nameof(LabelFontWeight), typeof(FontWeight), typeof(CategoryBadgeControl),
                new PropertyMetadata(FontWeights.Normal));

        public static readonly DependencyProperty BadgePaddingProperty =
            DependencyProperty.Register(nameof(BadgePadding), typeof(Thickness), typeof(CategoryBadgeControl),
                new PropertyMetadata(new Thickness(8, 3, 8, 3)));

        /// <summary>
        /// NaN is the value WPF treats as automatic sizing when used as a Height, so by default no
        /// fixed height is imposed.
        /// </summary>
        public static readonly DependencyProperty BadgeHeightProperty =
            DependencyProperty.Register(nameof(BadgeHeight), typeof(double), typeof(CategoryBadgeControl),
                new PropertyMetadata(double.NaN));

        public string Category
        {
            get => (string)GetValue(CategoryProperty);
            set => SetValue(CategoryProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public DataTemplate Glyph
        {
            get => (DataTemplate)GetValue(GlyphProperty);
            set => SetValue(GlyphProperty, value);
        }

        public bool HideWhenEmpty
        {
            get => (bool)GetValue(HideWhenEmptyProperty);
            set => SetValue(HideWhenEmptyProperty, value);
        }

        public Brush BackgroundBrush
        {
            get => (Brush)GetValue(BackgroundBrushProperty);
            set => SetValue(BackgroundBrushProperty, value);
        }

        public Brush ForegroundBrush
        {
            get => (Brush)GetValue(ForegroundBrushProperty);
            set => SetValue(ForegroundBrushProperty, value);
        }

        public double IconSize
        {
            get => (double)GetValue(IconSizeProperty);
            set => SetValue(IconSizeProperty, value);
        }

        public double LabelFontSize
        {
            get => (double)GetValue(LabelFontSizeProperty);
            set => SetValue(LabelFontSizeProperty, value);
        }

        public FontWeight LabelFontWeight
        {
            get => (FontWeight)GetValue(LabelFontWeightProperty);
            set => SetValue(LabelFontWeightProperty, value);
        }

        public Thickness BadgePadding
        {
            get => (Thickness)GetValue(BadgePaddingProperty);
            set => SetValue(BadgePaddingProperty, value);
        }

        public double BadgeHeight
        {
            get => (double)GetValue(BadgeHeightProperty);
            set => SetValue(BadgeHeightProperty, value);
        }

        public CategoryBadgeControl()
        {
            // InitializeComponent must run first because it assigns the named host fields that
            // ApplyGlyphHosts checks, so the later call finds them and applies the switch for the
            // current Glyph value.
            InitializeComponent();
            Loaded += OnLoaded;
            ApplyGlyphHosts();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Brushes are filled here rather than in the constructor because a resource lookup
            // from the control reaches ancestor resources only once the control sits in the
            // element tree.
            ApplyDefaultBrushesIfUnset();
            ApplyGlyphHosts();
        }

        private static void OnGlyphSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CategoryBadgeControl badge)
            {
                badge.ApplyGlyphHosts();
            }
        }

        private void ApplyGlyphHosts()
        {
            // Returns early while the named hosts are unassigned, which happens if a property
            // callback fires before InitializeComponent has connected them; the constructor's own
            // call afterwards applies the state.
            if (FixedGlyphHost == null || CategoryGlyphHost == null)
            {
                return;
            }

            // Example: setting Glyph to a template makes useFixedGlyph true, so FixedGlyphHost is
            // Visible and CategoryGlyphHost is Collapsed; setting Glyph back to null reverses
            // both, so exactly one glyph host is visible.
            bool useFixedGlyph = Glyph != null;
            FixedGlyphHost.Visibility = useFixedGlyph ? Visibility.Visible : Visibility.Collapsed;
            CategoryGlyphHost.Visibility = useFixedGlyph ? Visibility.Collapsed : Visibility.Visible;
            // The label pair has its own null check, so the glyph hosts can switch even when the
            // label texts are absent; in that case the labels keep their previous visibility.
            if (FixedLabelText != null && CategoryLabelText != null)
            {
                FixedLabelText.Visibility = useFixedGlyph ? Visibility.Visible : Visibility.Collapsed;
                CategoryLabelText.Visibility = useFixedGlyph ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void ApplyDefaultBrushesIfUnset()
        {
            // Only a null brush is replaced, so a caller's brush is kept, and a missing resource
            // leaves the brush null. The assignment sets a local value, so once it is non-null,
            // later Loaded events leave it alone.
            if (BackgroundBrush == null)
            {
                BackgroundBrush = TryFindResource("BankingBrowser.Chip.Category.Background") as Brush;
            }

            if (ForegroundBrush == null)
            {
                ForegroundBrush = TryFindResource("BankingBrowser.Chip.Category.Foreground") as Brush;
            }
        }

    }
}

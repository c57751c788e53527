/*
 * WPF user-control code-behind that only loads the visuals declared in its paired XAML.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace MinoDor.Resources.Images.xaml
{
    /// <summary>
    /// Interaction logic for ShoppingCartIcon.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class ShoppingCartIcon : UserControl
    {
        public ShoppingCartIcon()
        {
            // Builds the element tree from the XAML; without this call the control shows nothing.
            InitializeComponent();
        }
    }
}

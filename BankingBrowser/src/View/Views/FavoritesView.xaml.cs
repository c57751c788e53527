/*
 * Hosts the favorites list and loads it only when needed: each time the control turns visible, a
 * FavoritesViewModel data context is asked to load, and any other data context is ignored.
 */
using System.Windows;
using System.Windows.Controls;
using BankingBrowser.ViewModel.ViewModels;

namespace BankingBrowser.View.Views
{
    public partial class FavoritesView : System.Windows.Controls.UserControl
    {
        public FavoritesView()
        {
            InitializeComponent();
            IsVisibleChanged += OnVisibleChanged;
        }

        /// <summary>
        /// Loads the favorites on demand when the view becomes visible.
        /// </summary>
        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                (DataContext as FavoritesViewModel)?.EnsureLoaded();
            }
        }
    }
}

/*
 * A pop-up window listing saved favorites, each shown as a SecureFavoriteControl whose link and
 * close buttons are wired to handlers here. loadList fetches the favorites from
 * Global.secureFavorites into the shared favs field and sorts them by name or by newest date,
 * according to App.Settings.sortFavoritesByName. It then rebuilds the list on the UI thread and
 * shows a placeholder when the list is empty. Removing a favorite or changing the sort order first
 * writes the change and then calls loadList again.
 */
using BankingBrowser.Helper;
using BankingBrowser.Helper.Favorites;
using BankingBrowser.ViewModel.ViewModels;
using PWResources.Favorites;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BankingBrowser.View.Controls.MenuBars
{
    /// <summary>
    /// User Control for the favorites menu
    /// </summary>
    public partial class FavoritesMenuBar : Window
    {
        /// <summary>
        /// loadList fills this, and favoriteClose_Click reads it afterwards, so it holds the list
        /// from the most recent load.
        /// </summary>
        List<BankingSecureFavorite> favs;
        /// <summary>
        /// The constructor
        /// </summary>
        public FavoritesMenuBar()
        {
            InitializeComponent();

          
        }

        /// <summary>
        /// Comparer for date
        /// </summary>
        private class comparere_date : IComparer<BankingSecureFavorite>
        {
            public int Compare(BankingSecureFavorite x, BankingSecureFavorite y)
            {
                // A null date on either side counts as equal, so such entries are not ordered
                // against the rest.
                if (x.creationDate == null || y.creationDate == null)
                {
                    return 0;
                }
               // Compares y to x, so newer favorites come first.
               return y.creationDate.CompareTo(x.creationDate);
            }
        }

        /// <summary>
        /// Comparer for name
        /// </summary>
        private class comparere_name : IComparer<BankingSecureFavorite>
        {
            public int Compare(BankingSecureFavorite x, BankingSecureFavorite y)
            {
                if (x.name == null || y.name == null)
                {
                    return 0;
                }
                // Sorts by name in ascending order. string.CompareTo uses the current culture's
                // ordering rules.
                return x.name.CompareTo(y.name);
            }
        }

        /// <summary>
        /// Method which is called when the menu bar should be freed
        /// 
        /// </summary>
        public void Dispose()
        {
            
        }

        /// <summary>
        /// Method which loads the list of favorites
        /// 
        /// </summary>
        public void loadList()
        {

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Each load replaces favs with a fresh list from the store.
                Global.secureFavorites.GetFavorites(out favs);
                if (App.Settings.sortFavoritesByName)
                {
                    favs.Sort(new comparere_name());
                }
                else
                {
                    favs.Sort(new comparere_date());
                }

                // Each reload builds new controls and attaches handlers to them; the old rows are
                // only removed from the list.
                this.FavoritesList.Items.Clear();

                foreach (BankingSecureFavorite fav in favs)
                {
                    SecureFavoriteControl sfc = new SecureFavoriteControl(fav);

                    sfc.favoriteLink.Click += favoriteLink_Click;
                    sfc.favoriteClose.Click += favoriteClose_Click;

                    FavoritesList.Items.Add(sfc);
                }

                if (favs.Count == 0)
                {
                    FavoritesList.Visibility = Visibility.Hidden;
                    nofavorites.Visibility = Visibility.Visible;
                }
                else
                {
                    FavoritesList.Visibility = Visibility.Visible;
                    nofavorites.Visibility = Visibility.Hidden;
                }
            }));
        }

        /// <summary>
        /// Event when the close button for the favorite will be clicked
        /// 
        /// </summary>
        private void favoriteClose_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button sits two levels below its SecureFavoriteControl, so the
            // grandparent of sender is the favorite's row.
            var x = ((sender as FrameworkElement).Parent as FrameworkElement).Parent as SecureFavoriteControl;
            // The removal comes before the reload so that the reloaded list no longer contains the
            // favorite.
            Global.secureFavorites.RemoveFavorite(x.secureFavorite);

            //Load List again
            loadList();

            // Runs after loadList has refilled favs, so it checks how many favorites remain.
            if (favs.Count == 0)
            {
                FavoritesList.Visibility = Visibility.Hidden;
                nofavorites.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Method which handles the favorite link click
        /// 
        /// </summary>
        private void favoriteLink_Click(object sender, RoutedEventArgs e)
        {

            var x = ((sender as FrameworkElement).Parent as FrameworkElement).Parent as SecureFavoriteControl;
            // The user's createNewTabOnFavoriteClick setting decides between reusing the current
            // tab and adding a new tab named after the favorite.
            if (!App.Settings.getUser().createNewTabOnFavoriteClick)
            {
                //Open the link in the current tab
                InterCommunication.GetInstance().SendMessageLoadUrl(x.secureFavorite.url);
                // Keeps the selected tab's address text in step with the URL just sent.
                MainViewModel.thisInstance.getMenuBar(MainViewModel.thisInstance.SelectedItem).UrlText = x.secureFavorite.url;
            }
            else
            {
                //Open the link in the next tab 
                MainViewModel.thisInstance.AddItem(x.secureFavorite.name, BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.none, x.secureFavorite.url, true, false, null);
            }
        }

        /// <summary>
        /// The choice is stored in App.Settings before reloading, because loadList reads that
        /// setting to pick the comparer.
        /// </summary>
        private void SortbyName_Click(object sender, RoutedEventArgs e)
        {
            App.Settings.sortFavoritesByName = true;
            loadList();
        }

        /// <summary>
        /// Works the same way as SortbyName_Click but sets date order, newest first.
        /// </summary>
        private void SortbyDate_Click(object sender, RoutedEventArgs e)
        {
            App.Settings.sortFavoritesByName = false;
            loadList();
        }
    }
}

/*
 * A pop-up settings menu whose buttons open or focus application tabs through
 * MainViewModel.thisInstance. Most handlers close the pop-up with MenuBarControl.hideMenus and
 * look for an open tab of the wanted menuType. They select that tab if it exists, or else add a
 * new one titled with a localized string from Helper.L.G. Signing off instead clears stored
 * passwords, closes the tabs and opens the main banking tab.
 */
using BankingBrowser.View.Windows;
using BankingBrowser.ViewModel.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace BankingBrowser.View.Controls.MenuBars
{
    /// <summary>
    /// Class which represent the Settings UI
    /// </summary>
    public partial class SettingsMenuBar : Window
    {
        /// <summary>
        /// The constructor for the settings UI
        /// 
        /// </summary>
        public SettingsMenuBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Method which is called when the settings should be freed
        /// 
        /// </summary>
        public void Dispose()
        {
            
        }

        /// <summary>
        /// Open the download tab
        /// </summary>
        private void MenuDownloads_Click(object sender, RoutedEventArgs e)
        {
            // Hides menus using the downloads menu type, then reuses an open downloads tab or adds
            // one.
            MenuBarControl.hideMenus(MenuBarControl.menutype.downloads);
            var ownd = MainViewModel.thisInstance.getTabIfAvailable(BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.downloads);
            if (ownd != null)
            {
                MainViewModel.thisInstance.selectItem(ownd);
            }
            else
            {
                MainViewModel.thisInstance.AddItem(Helper.L.G("General.Downloads"),BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.downloads,null,true,true);
            }
        }

        /// <summary>
        /// Opens the settings tab
        /// </summary>
        private void MenuSettings_Click(object sender, RoutedEventArgs e)
        {
            // A new settings tab is added only when getTabIfAvailable finds none, so an open one
            // is selected instead.
            MenuBarControl.hideMenus(MenuBarControl.menutype.settings);
            var ownd = MainViewModel.thisInstance.getTabIfAvailable(BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.settings);
            if (ownd != null)
            {
                MainViewModel.thisInstance.selectItem(ownd);
            }
            else
            {
                MainViewModel.thisInstance.AddItem(Helper.L.G("General.settings"), BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.settings, null, true, true);
            }
        }

        /// <summary>
        /// Sign off the user so close all tabes and open the login tab
        /// 
        /// </summary>
        private void MenuSignOffUser_Click(object sender, RoutedEventArgs e)
        {
            // Clears the stored passwords before any tab is closed, then opens a new main banking
            // tab.
            PWResources.SecureHandling.SecureContainer.ClearPasswords();
            MainViewModel.thisInstance.CloseAllTabs(false);
            MainViewModel.thisInstance.AddItem(Helper.L.G("BankingBrowser.mainsite"), BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.BankingBrowserMainTab,null,false,true,null);
        }

        /// <summary>
        /// Opens the main banking browser tab
        /// 
        /// </summary>
        private void MenuLoadHome_Click(object sender, RoutedEventArgs e)
        {
            // getTabViewIfAvailable returns a view, so the tab to select is its theTab. This
            // handler does not hide the menus first.
            var ownd = MainViewModel.thisInstance.getTabViewIfAvailable(BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.BankingBrowserMainTab);
            if (ownd != null)
            {
                 MainViewModel.thisInstance.selectItem(ownd.theTab);
            }
            else
            {
                MainViewModel.thisInstance.AddItem(Helper.L.G("BankingBrowser.mainsite"), BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.BankingBrowserMainTab, null, false, true);
            }
        }

        /// <summary>
        /// Opens the add server bookmarks tab
        /// 
        /// </summary>
        private void MenuOpenAddNewBankingSites_Click(object sender, RoutedEventArgs e)
        {
            MenuBarControl.hideMenus(MenuBarControl.menutype.settings);
            // Hides menus using the settings menu type, then selects an open add-server tab
            // through its view's theTab or adds a new one.
            var ownd = MainViewModel.thisInstance.getTabViewIfAvailable(BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.BankingBrowserAddServer);
            if (ownd != null)
            {
                MainViewModel.thisInstance.selectItem(ownd.theTab);
            }
            else
            {
                MainViewModel.thisInstance.AddItem(Helper.L.G("BankingBrowser.Addnewbookmarks"), BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.BankingBrowserAddServer, null, false, true);
            }
        }

        /// <summary>
        /// Opens the white list tab
        /// </summary>
        private void WhiteList_Click(object sender, RoutedEventArgs e)
        {
            MenuBarControl.hideMenus(MenuBarControl.menutype.settings);
            // Follows the same open-or-select pattern for the white list tab, keyed by
            // menuType.whiteList.
            var ownd = MainViewModel.thisInstance.getTabIfAvailable(BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.whiteList);
            if (ownd != null)
            {
                MainViewModel.thisInstance.selectItem(ownd);
            }
            else
            {
                MainViewModel.thisInstance.AddItem(Helper.L.G("BankingBrowser.whitelist"), BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.whiteList, null, false, true);
            }

        }
    }
}

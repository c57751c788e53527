/*
 * A pop-up window that lists the most recent downloads and keeps the list current from three
 * static download events on Helper.InterCommunication, which the constructor subscribes to and
 * Dispose unsubscribes. Each event ends in refreshDownloadList, which runs its list work on the UI
 * thread with Dispatcher.Invoke. Type 0 (deleted) and type 2 (added) rebuild the rows from
 * Helper.Global.secureDownloads, while type 1 (alarm) refreshes the existing rows after the
 * matching one is replaced. A placeholder takes the list's place when there are no downloads.
 */
using BankingBrowser.ViewModel.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BankingBrowser.View.Controls.MenuBars
{
    /// <summary>
    /// User Control for the download menu bar
    /// </summary>
    public partial class DownloadsMenuBar : Window
    {
        /// <summary>
        /// The constructor
        /// </summary>
        public DownloadsMenuBar()
        {
            InitializeComponent();
            // These are static events, so the publisher holds a reference to this window until
            // Dispose removes the handlers.
            Helper.InterCommunication.DownloadAlarm += BrowserDownloadHandler_Alarm0;
            Helper.InterCommunication.DownloadAdded += BrowserDownloadHandler_DownloadAdded0;
            Helper.InterCommunication.DownloadDeleted += BrowserDownloadHandler_DownloadDeleted0;
        }

        /// <summary>
        /// Method which is called when the menu bar should be freed
        /// 
        /// </summary>
        public void Dispose()
        {
            // Each unsubscription has its own try, so one failure cannot skip the others or the
            // final list clear.
            try
            {
                Helper.InterCommunication.DownloadAlarm -= BrowserDownloadHandler_Alarm0;
            }
            catch (Exception ex)
            {

            }
            try
            {
                Helper.InterCommunication.DownloadAdded -= BrowserDownloadHandler_DownloadAdded0;
            }
            catch (Exception ex)
            {

            }
            try
            {
                Helper.InterCommunication.DownloadDeleted -= BrowserDownloadHandler_DownloadDeleted0;
            }
            catch (Exception ex)
            {

            }
            try
            {
                this.DownloadsList.Items.Clear();
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Method which will handle the download deleted event
        /// </summary>
        private void BrowserDownloadHandler_DownloadDeleted0(object sender, object e)
        {
            // A null download with type 0 asks for a full rebuild, which drops the deleted row.
            refreshDownloadList(null, 0);
        }

        /// <summary>
        /// Method which will handle the alarm event of a download
        /// </summary>
        private void BrowserDownloadHandler_Alarm0(object sender, object e)
        {
            // The event argument must be a SecureDownload; any other object makes this cast throw.
            var sd = (PWResources.Downloads.SecureDownload)e;
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                for (int i = 0; i < this.DownloadsList.Items.Count; i++)
                {
                    // Rows are matched by download id, and the matching one is swapped for a new
                    // control built from the updated download. Unlike rebuilt rows, it gets no
                    // SetColor call. The return ends only this lambda, not the handler.
                    if (((Helper.Downloads.SecureDownloadControl)this.DownloadsList.Items.GetItemAt(i)).secureDownload.id.Equals(sd.id))
                    {
                        Helper.Downloads.SecureDownloadControl n = new Helper.Downloads.SecureDownloadControl(sd);
                        this.DownloadsList.Items[i] = n;
                        return;
                    }
                }
            }));


            // Type 1 then refreshes every row, including the one just replaced.
            refreshDownloadList(sd,1);
        }

        /// <summary>
        /// Method which will handle the download added event
        /// </summary>
        private void BrowserDownloadHandler_DownloadAdded0(object sender, object e)
        {
            var sd = (PWResources.Downloads.SecureDownload)e;
            // Type 2 rebuilds the rows, so the new download appears if it is among the last four.
            refreshDownloadList(sd,2);
        }

        /// <summary>
        /// method which refreshes the download list
        /// </summary>
        public void refreshDownloadList(PWResources.Downloads.SecureDownload sd, int type)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Dispatcher.Invoke waits until the UI thread has run this, so the list and
                // placeholder are switched before the rows are touched below.
                if (Helper.Global.secureDownloads.GetDownloads().Count > 0)
                {
                    nodownloads.Visibility = Visibility.Hidden;
                    DownloadsList.Visibility = Visibility.Visible;
                }
                else
                {
                    nodownloads.Visibility = Visibility.Visible;
                    DownloadsList.Visibility = Visibility.Hidden;
                }
            }));

            bool highlight = false;
            int counter = 0;
            // highlight is true when sd is among the last four entries in enumeration order. With
            // 6 downloads, counter runs from 0 to 5, and only positions 2 to 5 pass the Count - 4
            // test. With no sd, highlight is true when the list is still empty but downloads
            // exist.
            if (sd!=null)
            {
                foreach (PWResources.Downloads.SecureDownload c in Helper.Global.secureDownloads.GetDownloads().Values)
                {
                    if (counter >= Helper.Global.secureDownloads.GetDownloads().Count - 4)
                    {
                        if (c.id.Equals(sd.id))
                        {
                            highlight = true;
                            break;
                        }
                    }
                    counter++;
                }
            }
            else
            {
                if (DownloadsList.Items.Count==0 && Helper.Global.secureDownloads.GetDownloads().Count > 0)
                {
                    highlight = true;
                }
            }

            counter = 0;
            // Types 0 and 2 always rebuild, and type 1 always refreshes, so highlight decides only
            // for other type values.
            if (type == 0 || type == 2)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        // Rebuilds from scratch with only the last four downloads. With 3
                        // downloads, Count - 4 is -1, so all three are shown. An exception ends
                        // the rebuild silently and can leave fewer rows.
                        DownloadsList.Items.Clear();
                        if (Helper.Global.secureDownloads.GetDownloads() != null)
                        {
                            foreach (PWResources.Downloads.SecureDownload c in Helper.Global.secureDownloads.GetDownloads().Values)
                            {
                                if (counter >= Helper.Global.secureDownloads.GetDownloads().Count - 4)
                                {
                                    Helper.Downloads.SecureDownloadControl n = new Helper.Downloads.SecureDownloadControl(c);
                                    n.SetColor(Brushes.White);
                                    DownloadsList.Items.Add(n);
                                    // Refresh runs only once the row has been added to the list.
                                    n.Refresh();
                                }
                                counter++;
                            }
                        }
                    }
                    catch (Exception ex) { }
                }));
            }
            else
            {
                // Other types keep the rows and only refresh each one, on the UI thread that
                // owns the list.
                if (highlight || type==1)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        foreach (Helper.Downloads.SecureDownloadControl sdc in DownloadsList.Items)
                        {
                            sdc.Refresh();
                        }
                    }));
                }
            }
        }

        /// <summary>
        /// Show all downloads
        /// </summary>
        private void showAllDownloads_Click(object sender, RoutedEventArgs e)
        {
            // Closes the downloads pop-up, then reuses an open downloads tab if there is one
            // instead of adding a second.
            MenuBarControl.hideMenus(MenuBarControl.menutype.downloads);
            var ownd = MainViewModel.thisInstance.getTabIfAvailable(BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.downloads);
            if (ownd != null)
            {
                MainViewModel.thisInstance.selectItem(ownd);
            }
            else
            {
                MainViewModel.thisInstance.AddItem(Helper.L.G("General.Downloads"), BankingBrowser.View.Controls.CloasableTab.ClosableTab.menuType.downloads, null, true, true);
            }
        }
    }
}

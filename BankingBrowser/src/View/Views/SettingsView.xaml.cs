/*
 * Runs the settings page's own UI logic. It wires the browse, export and import buttons to file
 * and folder dialogs, passes their results to the SettingsViewModel held in DataContext, and shows
 * the outcome as coloured inline messages. Button handlers and the SettingsSaved subscription are
 * attached on Loaded and removed on Unloaded. Each save queues a toast that fades in, stays for a
 * DispatcherTimer interval and fades out through cloned storyboards. Buttons in the subscription
 * panel are restyled from application resources once that panel is loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BankingBrowser.ViewModel.ViewModels;
using BankingBrowser.View.Converters;
using MinoDor.View.Controls.Settings2;
using Microsoft.Win32;

namespace BankingBrowser.View.Views
{
    public partial class SettingsView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds the timer of the toast now showing. ShowToast replaces it on each save, and the
        /// fade-out handler reads IsEnabled to tell whether a newer toast has started.
        /// </summary>
        private DispatcherTimer _toastHideTimer;

        public SettingsView()
        {
            InitializeComponent();
            // Button and view-model hooks are made in OnLoaded and undone in OnUnloaded, so each
            // load of the view attaches them once.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Each named element is null-checked before hooking, so a missing button leaves that
            // action unwired instead of throwing.
            if (BrowseImageButton != null)
            {
                BrowseImageButton.Click += BrowseImageButton_Click;
            }

            if (BrowseDownloadFolderButton != null)
            {
                BrowseDownloadFolderButton.Click += BrowseDownloadFolderButton_Click;
            }

            if (ExportSettingsButton != null)
            {
                ExportSettingsButton.Click += ExportSettingsButton_Click;
            }

            if (ImportSettingsButton != null)
            {
                ImportSettingsButton.Click += ImportSettingsButton_Click;
            }

            // Show the "Settings saved" toast whenever the view model reports a save.
            if (Vm != null)
            {
                Vm.SettingsSaved += OnSettingsSaved;
            }

            HookSubscriptionSettingsButtonStyles();
        }

        /// <summary>
        /// Detaches what OnLoaded attached, so a later load does not attach it twice and the view
        /// model does not keep this view alive.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (BrowseImageButton != null) BrowseImageButton.Click -= BrowseImageButton_Click;
            if (BrowseDownloadFolderButton != null) BrowseDownloadFolderButton.Click -= BrowseDownloadFolderButton_Click;
            if (ExportSettingsButton != null) ExportSettingsButton.Click -= ExportSettingsButton_Click;
            if (ImportSettingsButton != null) ImportSettingsButton.Click -= ImportSettingsButton_Click;
            if (Vm != null) Vm.SettingsSaved -= OnSettingsSaved;
        }

        /// <summary>
        /// InvokeAsync queues ShowToast on this view's dispatcher, so it runs on the UI thread
        /// whichever thread raised SettingsSaved, and only after the raising code has returned.
        /// </summary>
        private void OnSettingsSaved(object sender, EventArgs e) => Dispatcher.InvokeAsync(ShowToast);

        private void HookSubscriptionSettingsButtonStyles()
        {
            if (SubscriptionSettingsPanelControl == null)
            {
                return;
            }

            // The panel's buttons exist only once its visual tree is built, so the styles are
            // applied on its Loaded event, and each later load applies them again.
            SubscriptionSettingsPanelControl.Loaded += (_, _) => ApplySubscriptionSettingsButtonStyles();

            // Loaded has already fired for a panel that is loaded now, so in that case the styles
            // are applied directly.
            if (SubscriptionSettingsPanelControl.IsLoaded)
            {
                ApplySubscriptionSettingsButtonStyles();
            }
        }

        private void ApplySubscriptionSettingsButtonStyles()
        {
            if (SubscriptionSettingsPanelControl == null)
            {
                return;
            }

            foreach (var button in EnumerateVisualChildren<Button>(SubscriptionSettingsPanelControl))
            {
                // Only buttons whose content maps to a resource key are restyled; a null key
                // leaves the button's current style as it is.
                var resourceKey = SubscriptionButtonConverter.GetPanelStyleResourceKey(button.Content);
                if (resourceKey != null)
                {
                    // Application.FindResource throws when the key is not found, unlike the
                    // TryFindResource lookup used by GetRes.
                    button.Style = (Style)System.Windows.Application.Current.FindResource(resourceKey);
                }
            }
        }

        /// <summary>
        /// Walks the visual tree depth-first. Each descendant of root that is a T is yielded before
        /// the walk descends into it, so matches nested inside other matches are returned too. Root
        /// itself is never yielded, and a null root yields nothing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> EnumerateVisualChildren<T>(DependencyObject root)
            where T : DependencyObject
        {
            if (root == null)
            {
                yield break;
            }

            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is T typed)
                {
                    yield return typed;
                }

                foreach (var nested in EnumerateVisualChildren<T>(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Shows the "Settings saved" toast for 2.5 s then fades it
        /// out. A second save while the first toast is still
        /// visible restarts the timer instead of stacking another toast.
        /// </summary>
        private void ShowToast()
        {
            // Stopping the old timer keeps its tick from fading out the new toast; the timer is
            // then replaced by a fresh one below.
            _toastHideTimer?.Stop();
            // Passing null removes any running show or hide animation on Opacity, which would
            // otherwise override the local value set next.
            ToastBorder.BeginAnimation(UIElement.OpacityProperty, null);
            ToastBorder.Opacity = 0;
            ToastBorder.Visibility = Visibility.Visible;

            CloneStoryboard("ToastShowStoryboard").Begin(this, true);

            // Worked case: two saves 1 s apart create two timers, and the first is stopped at the
            // second save, so the toast hides 2.5 s after the last save, which is 3.5 s after the
            // first.
            _toastHideTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2.5)
            };
            _toastHideTimer.Tick += OnToastHideTimerTick;
            _toastHideTimer.Start();
        }

        private void OnToastHideTimerTick(object sender, EventArgs e)
        {
            // Stopping on the first tick makes the timer one-shot. It also sets IsEnabled to
            // false, which the Completed check below relies on.
            _toastHideTimer?.Stop();

            var hide = CloneStoryboard("ToastHideStoryboard");
            // Collapse only after the fade finishes, otherwise the toast would vanish abruptly; a
            // save during the fade has started a new timer, and its toast stays.
            hide.Completed += (_, _) =>
            {
                if (_toastHideTimer?.IsEnabled != true) ToastBorder.Visibility = Visibility.Collapsed;
            };
            hide.Begin(this, true);
        }

        // Cloning on every Begin avoids reusing a storyboard instance
        // that has already run.
        private Storyboard CloneStoryboard(string resourceKey)
        {
            // FindResource searches this view and its ancestors and throws if the key is missing,
            // so both storyboard keys must be reachable from here.
            return ((Storyboard)FindResource(resourceKey)).Clone();
        }

        /// <summary>
        /// Null whenever DataContext is not a SettingsViewModel; every use of Vm below checks for
        /// null before calling into it.
        /// </summary>
        private SettingsViewModel? Vm => DataContext as SettingsViewModel;

        private void BrowseImageButton_Click(object sender, RoutedEventArgs e)
        {
            // The old message is cleared first, so a cancelled dialog leaves the message area
            // empty.
            ClearInlineMessage(AppearanceMessage);
            var dialog = new OpenFileDialog
            {
                Title = GetRes("BankingBrowser.Settings.Appearance.BrowseTitle", "Select Background Image"),
                Filter = "Image files (*.jpg;*.jpeg;*.png;*.gif;*.webp)|*.jpg;*.jpeg;*.png;*.gif;*.webp|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                var fileInfo = new FileInfo(dialog.FileName);
                // The limit is in bytes and is compared with the file length, so a file of exactly
                // 1,500,000 bytes is accepted.
                const long maxFileSize = 1_500_000;

                if (fileInfo.Length > maxFileSize)
                {
                    // The size is shown in units of 1024 × 1024 bytes to one decimal: a
                    // 2,000,000-byte file gives 1.907…, shown as 1.9.
                    var sizeMb = fileInfo.Length / (1024.0 * 1024.0);
                    var sizeStr = GetRes("BankingBrowser.Settings.Appearance.ImageTooLargeMessage", "Image too large ({0} MB). Background images must be under 1.5 MB. Please resize or compress the image.");
                    ShowInlineMessage(AppearanceMessage, string.Format(sizeStr, sizeMb.ToString("F1")), isError: true);
                    return;
                }

                // Only files within the limit reach the view model, and a null Vm turns the choice
                // into a no-op.
                Vm?.SetBackgroundImage(dialog.FileName);
            }
        }

        private void BrowseDownloadFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms folder dialog is disposable, which is why it sits in a using block;
            // only an OK result passes the chosen path on.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = GetRes("BankingBrowser.Settings.Downloads.SelectFolderTitle", "Select Default Download Folder"),
                ShowNewFolderButton = true
            })
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Vm?.SetDownloadFolder(dialog.SelectedPath);
                }
            }
        }

        private void ExportSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a view model there is nothing to export, so the dialog is not shown at all.
            if (Vm == null) return;

            ClearInlineMessage(BackupMessage);
            var dialog = new SaveFileDialog
            {
                Title = GetRes("BankingBrowser.Settings.Export", "Export Settings…"),
                Filter = "BankingBrowser Settings (*.mbbs)|*.mbbs",
                DefaultExt = "mbbs",
                FileName = "BrowserSettings",
            };
            if (dialog.ShowDialog() == true)
            {
                // ExportSettings reports success as null and failure as an error text, which is
                // placed inside the localized failure message.
                var error = Vm.ExportSettings(dialog.FileName);
                if (error == null)
                {
                    ShowInlineMessage(BackupMessage, GetRes("BankingBrowser.Settings.Backup.ExportSuccess", "Settings exported successfully."), isError: false);
                }
                else
                {
                    var failStr = GetRes("BankingBrowser.Settings.Backup.ExportFailed", "Export failed: {0}");
                    ShowInlineMessage(BackupMessage, string.Format(failStr, error), isError: true);
                }
            }
        }

        private void ImportSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (Vm == null) return;

            ClearInlineMessage(BackupMessage);
            var dialog = new OpenFileDialog
            {
                Title = GetRes("BankingBrowser.Settings.Import", "Import Settings…"),
                Filter = "Settings files (*.mbbs;*.json)|*.mbbs;*.json|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog() == true)
            {
                // ImportSettings returns one of four kinds of result: null on success, one of two
                // fixed codes, an empty string for an invalid file, or any other text, which is
                // shown as the failure reason. The branches below map each kind to its message.
                var error = Vm.ImportSettings(dialog.FileName);
                if (error == null)
                {
                    // A non-empty LastLegacyImportBackupPath marks an import from an older format,
                    // and the success message then names where the backup was saved.
                    var message = string.IsNullOrEmpty(Vm.LastLegacyImportBackupPath)
                        ? GetRes("BankingBrowser.Settings.Backup.ImportSuccess", "Settings imported. Some changes may require restarting the application.")
                        : string.Format(GetRes("BankingBrowser.Settings.Backup.ImportLegacySuccess", "Settings imported from an older version. A backup was saved to: {0}"), Vm.LastLegacyImportBackupPath);
                    ShowInlineMessage(BackupMessage, message, isError: false);
                }
                else if (error == "MISSING_VERSION")
                {
                    ShowInlineMessage(BackupMessage, GetRes("BankingBrowser.Settings.Backup.ImportVersionMissing", "The settings file does not contain a Version field and cannot be imported."), isError: true);
                }
                else if (error == "LEGACY_FORMAT_UNRECOGNIZED")
                {
                    ShowInlineMessage(BackupMessage, GetRes("BankingBrowser.Settings.Backup.ImportLegacyUnrecognized", "The file version indicates an older release, but the file format is not recognized."), isError: true);
                }
                else if (string.IsNullOrEmpty(error))
                {
                    ShowInlineMessage(BackupMessage, GetRes("BankingBrowser.Settings.Backup.ImportInvalid", "The selected file is not a valid settings file."), isError: true);
                }
                else
                {
                    var failStr = GetRes("BankingBrowser.Settings.Backup.ImportFailed", "Import failed: {0}");
                    ShowInlineMessage(BackupMessage, string.Format(failStr, error), isError: true);
                }
            }
        }

        private static string GetRes(string key, string fallback = "")
        {
            // Returns the fallback when there is no Application, the key is not found, or the
            // resource is not a string, so the result is never null.
            return System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
        }

        // Inline-message helpers: red for errors, green for success.
        // Clearing collapses the block so no leftover whitespace remains.
        private static void ShowInlineMessage(TextBlock? target, string message, bool isError = true)
        {
            // A null target makes both helpers no-ops.
            if (target == null) return;
            target.Text = message;
            target.Foreground = isError
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xC6, 0x28, 0x28))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2E, 0x7D, 0x32));
            target.Visibility = Visibility.Visible;
        }

        private static void ClearInlineMessage(TextBlock? target)
        {
            if (target == null) return;
            target.Text = string.Empty;
            target.Visibility = Visibility.Collapsed;
        }
    }
}

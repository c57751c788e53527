/*
 * Shows a Save File dialog for a download and returns the full path the user picks, or null if the
 * dialog is cancelled or closed.
 */
using BankingBrowser.Interfaces;
using Microsoft.Win32;
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;

namespace BankingBrowser.Services
{
    public sealed class DownloadLocationService : IDownloadLocationService
    {
        public string? SelectDownloadPath(string suggestedFileName, string initialDirectory)
        {
            var dialog = new SaveFileDialog
            {
                FileName = suggestedFileName,
                InitialDirectory = initialDirectory,
                AddExtension = false,
                OverwritePrompt = true,
                Filter = "All files (*.*)|*.*"
            };

            // Making the main window the owner keeps the dialog modal over it; with no application
            // or main window, the dialog opens without an owner.
            var owner = System.Windows.Application.Current?.MainWindow;
            var result = owner is not null
                ? dialog.ShowDialog(owner)
                : dialog.ShowDialog();

            if (result != true)
                return null;

            return dialog.FileName;
        }
    }
}

/*
 * Switches the main window between maximized and normal; any other state, minimized included,
 * becomes maximized.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace BankingBrowser.ViewModel.Commands;

public sealed class ToggleApplicationSizeCommand : ICommand
{
    public void Execute(object parameter)
    {
        Application.Current.MainWindow.WindowState = Application.Current.MainWindow.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    public bool CanExecute(object parameter) => true;

    public event EventHandler? CanExecuteChanged
    {
        // Empty accessors: CanExecute is constant, so there is nothing to announce.
        add { }
        remove { }
    }
}

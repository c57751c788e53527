/*
 * Closes the application's main window when one is set; the command is always executable.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace BankingBrowser.ViewModel.Commands;

public sealed class CloseApplicationCommand : ICommand
{
    public bool CanExecute(object parameter) => true;

    public void Execute(object parameter)
    {
        Application.Current.MainWindow?.Close();
    }

    public event EventHandler CanExecuteChanged;
}

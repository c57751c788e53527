/*
 * Minimizes the window tied to the command parameter. That is the parameter itself if it is a
 * Window, else the window hosting a passed element, else the application's main window when called
 * on the UI thread. CanExecute turns false once that window is minimized, stays true when no
 * window resolves, and WPF re-queries it through CommandManager.RequerySuggested.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace BankingBrowser.ViewModel.Commands;

public sealed class MinimizeApplicationCommand : ICommand
{
    public void Execute(object parameter)
    {
        var window = ResolveWindow(parameter);
        if (window is not null)
        {
            window.WindowState = WindowState.Minimized;
        }
    }

    public bool CanExecute(object parameter)
    {
        var window = ResolveWindow(parameter);
        return window is null || window.WindowState != WindowState.Minimized;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    private static Window? ResolveWindow(object parameter)
    {
        if (parameter is Window window)
        {
            return window;
        }

        if (parameter is DependencyObject dependencyObject
            && Window.GetWindow(dependencyObject) is Window ownerWindow)
        {
            return ownerWindow;
        }

        var app = Application.Current;
        // MainWindow may only be read on the dispatcher's thread, so a call from any other thread
        // resolves no window.
        if (app is not null && app.Dispatcher.CheckAccess())
        {
            return app.MainWindow;
        }

        return null;
    }
}

/*
 * Always-enabled command that ignores its parameter and closes the flow through
 * RegistrationHelper.CloseRegistration.
 */
using System;
using System.Windows.Input;

namespace AbRegistration.ViewModel.Commands
{
  public class CloseCommand : ICommand
  {
    public bool CanExecute(object parameter)
    {
      return true;
    }

    public void Execute(object parameter)
    {
      RegistrationHelper.CloseRegistration();
    }

    public event EventHandler CanExecuteChanged;
  }
}

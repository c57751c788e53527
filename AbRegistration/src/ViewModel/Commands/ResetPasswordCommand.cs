/*
 * Command that reacts only to a string parameter, then disables itself until a 5000 timeout
 * completes, raising CanExecuteChanged on disabling and again on re-enabling.
 */
using System;
using System.Windows.Input;
using Artefact.Animation;

namespace AbRegistration.ViewModel.Commands
{
  public class ResetPasswordCommand : ICommand
  {
    /// <summary>
    /// Static, so the disabled state is shared by every instance.
    /// </summary>
    private static bool _canExecuteAgain = true;

    public bool CanExecute(object parameter)
    {
      return _canExecuteAgain;
    }

    public void Execute(object parameter)
    {
      if (!(parameter is string)) return;

      _canExecuteAgain = false;
      new Timeout(5000, true).OnComplete(timeout =>
      {
        _canExecuteAgain = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
      });
      CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler CanExecuteChanged;
  }
}

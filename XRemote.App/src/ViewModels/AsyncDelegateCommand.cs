using System.Windows.Input;

namespace XRemote.App.ViewModels;

/// <summary>
/// Command over an asynchronous action. The predicate is read again only when
/// RaiseCanExecuteChanged is called.
/// </summary>
public sealed class AsyncDelegateCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public async void Execute(object? parameter)
    {
        if (CanExecute(parameter))
            await execute();
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

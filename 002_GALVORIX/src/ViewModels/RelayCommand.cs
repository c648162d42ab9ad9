/*
 * Wraps delegates as ICommand objects for view bindings, in a parameterless form and a typed form.
 * Each Execute checks CanExecute, sets a running flag, and raises CanExecuteChanged so bound
 * controls disable. It then awaits the delegate, and in a finally block clears the flag and raises
 * the event again. While the flag is set CanExecute returns false, so a second Execute during an
 * await does nothing.
 */
using System;
using System.Windows.Input;
using System.Threading.Tasks;

namespace GALVORIX.ViewModels;

/// <summary>Lightweight async command with a single-flight guard: while a command is running `CanExecute` is false and `Execute` is a no-op, preventing reentrancy.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Func<Task> execute;
    private readonly Func<bool>? canExecute;
    /// <summary>
    /// Only Execute writes this, and CanExecute reports false while it is set during the awaited
    /// delegate.
    /// </summary>
    private bool isRunning;

    public RelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        this.canExecute = canExecute;
    }

    /// <summary>
    /// A synchronous action runs to completion inside the wrapper and returns an already-completed
    /// task, so for such commands the running flag is set only for the duration of the call.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(() =>
        {
            execute();
            return Task.CompletedTask;
        }, canExecute)
    {
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !isRunning && (canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        try
        {
            isRunning = true;
            RaiseCanExecuteChanged();
            // Resuming on the captured context makes the finally block, and the handlers it
            // notifies, run back on the context that called Execute.
            await execute().ConfigureAwait(true);
        }
        finally
        {
            // Runs even when the delegate throws, so a failed command does not stay disabled.
            isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Parameterized async command with the same single-flight guard.</summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Func<T, Task> execute;
    private readonly Func<T, bool>? canExecute;
    private bool isRunning;

    public RelayCommand(Func<T, Task> execute, Func<T, bool>? canExecute = null)
    {
        this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        this.canExecute = canExecute;
    }

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        : this(p =>
        {
            execute(p);
            return Task.CompletedTask;
        }, canExecute)
    {
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        if (isRunning)
        {
            return false;
        }

        // Null or a value of another type yields default(T), so with T as int a null parameter
        // reaches the predicate and the delegate as 0.
        var typed = Convert(parameter);
        // A non-null parameter of another type cannot be executed.
        if (parameter is not null && parameter is not T)
        {
            return false;
        }

        return canExecute?.Invoke(typed!) ?? true;
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        try
        {
            isRunning = true;
            RaiseCanExecuteChanged();
            await execute(Convert(parameter)!).ConfigureAwait(true);
        }
        finally
        {
            isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private static T? Convert(object? parameter) =>
        parameter is T typed ? typed : default;
}

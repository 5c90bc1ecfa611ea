/*
 * Wraps delegates as WPF commands, in one form that ignores the parameter and one typed form.
 * Without a predicate a command can always execute. CanExecuteChanged forwards straight to
 * CommandManager.RequerySuggested, so WPF decides when to ask again.
 */
using System;
using System.Windows.Input;

namespace RoboCopyPlus.App.ViewModels;

/// <summary>CanExecute is asked again whenever WPF's CommandManager suggests a requery.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // Handlers go to a static event, which WPF's CommandManager holds only weakly.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;
    private readonly Predicate<T?>? _canExecute;

    public RelayCommand(Action<T?> execute, Predicate<T?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// A parameter that is null or not a T reaches the delegates as default(T). For example, a
    /// string passed to RelayCommand&lt;int&gt; arrives as 0.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is T value ? value : default) ?? true;

    public void Execute(object? parameter) => _execute(parameter is T value ? value : default);
}

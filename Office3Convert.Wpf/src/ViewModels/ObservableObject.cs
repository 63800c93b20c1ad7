/*
 * Provides the change-notification base for view models and a command that wraps delegates.
 * SetProperty compares the old and new values with the default equality comparer, stores the new
 * one and raises PropertyChanged with the caller's property name only when they differ.
 * RelayCommand runs its action and asks an optional predicate whether it may run; listeners hear
 * of a change only when NotifyCanExecuteChanged is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Office3Convert.Wpf.ViewModels;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Returning false on equal values lets callers skip follow-up work; setting IsBusy to
        // false while it is already false raises no event.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    { _execute = execute ?? throw new ArgumentNullException(nameof(execute)); _canExecute = canExecute; }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

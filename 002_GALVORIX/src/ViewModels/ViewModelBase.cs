/*
 * Gives view models a PropertyChanged event and a SetField helper that stores a new value and
 * raises the event only when the value differs, naming the calling member unless a name is passed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GALVORIX.ViewModels;

/// <summary>
/// Base for view models that raise PropertyChanged when a field changes.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // The type's default comparer decides equality, so an equal value, or null set over null,
        // returns false and raises nothing.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

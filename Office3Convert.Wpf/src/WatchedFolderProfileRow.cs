/*
 * Wraps a WatchedFolderProfile as a row for display. Name, operation label, input path and output
 * path are read straight from the profile on each access. State is the only value that can change,
 * and it raises PropertyChanged only when the new text differs.
 */
using System;
using System.ComponentModel;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class WatchedFolderProfileRow : INotifyPropertyChanged
{
    private string _state;

    public WatchedFolderProfileRow(WatchedFolderProfile profile)
    {
        Profile = profile;
        _state = UiText.T("未启动");
    }

    public WatchedFolderProfile Profile { get; }
    public string Name => Profile.Name;

    /// <summary>
    /// The operation string is parsed on every read, ignoring case. An unrecognised name makes
    /// Enum.Parse throw ArgumentException from this getter.
    /// </summary>
    public string Operation => UiLabels.Operation((ConversionOperation)Enum.Parse(typeof(ConversionOperation),
        Profile.Spec.Task.Operation, ignoreCase: true));

    public string Input => Profile.Spec.InputDirectory;
    public string Output => Profile.Spec.OutputDirectory;

    public string State
    {
        get => _state;
        internal set
        {
            // Assigning the same text again raises no PropertyChanged event.
            if (_state == value)
            {
                return;
            }
            _state = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

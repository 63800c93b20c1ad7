/*
 * Holds the main window's status text and busy flag, each raising PropertyChanged through
 * SetProperty only when its value changes.
 */
using Office3Convert.Core;
namespace Office3Convert.Wpf.ViewModels;
public sealed class MainWindowViewModel : ObservableObject
{
    private string _statusText = UiText.T("就绪"); private bool _isBusy;
    public string StatusText { get => _statusText; set => SetProperty(ref _statusText, value); }
    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
}

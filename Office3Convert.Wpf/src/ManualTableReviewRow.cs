/*
 * Wraps one source table cell as an editable row for WPF binding, keeping the cell's original text
 * while the user changes its value, kind and number rule. Each setter raises a change notice for
 * its own property and for OutputPreview, so bound views refresh the preview.
 */
using Office3Convert.Core;
using System.ComponentModel;

namespace Office3Convert.Wpf;

public sealed class ManualTableReviewRow : INotifyPropertyChanged
{
    private string _value;
    private ManualTableCellKind _kind;
    private ManualTableNumberRule? _numberRule;

    public ManualTableReviewRow(ManualTableSourceCell source)
    {
        Source = source;
        // The editable value starts as the source text; Original keeps reading Source, so edits
        // never alter it.
        _value = source.Value;
    }

    public ManualTableSourceCell Source { get; }

    public int Page => Source.Page;

    public int Region => Source.Region;

    public int Row => Source.Row;

    public int Column => Source.Column;

    public string Original => Source.Value;

    /// <summary>
    /// The "0.###" format drops trailing zeros and rounds to three decimals, so 3.14159 shows as
    /// "3.142".
    /// </summary>
    public string Coordinates => $"{Source.Left:0.###},{Source.Bottom:0.###} — {Source.Right:0.###},{Source.Top:0.###}";

    public string Value
    {
        get => _value;
        set
        {
            _value = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OutputPreview)));
        }
    }

    public ManualTableCellKind Kind
    {
        get => _kind;
        set
        {
            _kind = value;
            // Leaving Number clears the rule, and its notices fire before Kind's own.
            if (value != ManualTableCellKind.Number) NumberRule = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Kind)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OutputPreview)));
        }
    }

    public ManualTableNumberRule? NumberRule
    {
        get => _numberRule;
        set
        {
            _numberRule = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NumberRule)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(OutputPreview)));
        }
    }

    /// <summary>
    /// Only Date goes to the date rules; every other kind goes to the number rules with the rule.
    /// </summary>
    public string OutputPreview => Kind == ManualTableCellKind.Date
        ? ManualTableDateRules.Preview(Value)
        : ManualTableNumberRules.Preview(Value, Kind, NumberRule);

    public event PropertyChangedEventHandler? PropertyChanged;
}

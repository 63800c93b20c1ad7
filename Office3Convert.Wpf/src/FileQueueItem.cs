using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
/// One row of the desktop queue. Status is the row's display state (Queued, Done, Failed,
/// Canceled, Skipped, Missing); the password lives only in memory and is never saved.
/// </summary>
public sealed class FileQueueItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private string _status = "Queued";
    private string _output = string.Empty;
    private string _progressText = string.Empty;
    private double _progressPercent;
    private bool _progressIndeterminate;
    private string? _inputPassword;
    private bool _requiresInputPassword;
    private bool _reviewRerunWaiting;
    private IReadOnlyList<string> _outputFiles = Array.Empty<string>();
    private IReadOnlyList<OcrQualityMetrics> _ocrQualityMetrics = Array.Empty<OcrQualityMetrics>();

    public FileQueueItem(string path) : this(path, null, null, string.Empty)
    {
    }

    /// <summary>
    /// SourceRoot and RelativeInputPath come from a folder scan; OutputRelativeDirectory is the
    /// row's subfolder under the batch output folder (empty when the row has none).
    /// </summary>
    public FileQueueItem(string path, string? sourceRoot, string? relativeInputPath, string? outputRelativeDirectory)
    {
        Path = path;
        SourceRoot = sourceRoot;
        RelativeInputPath = relativeInputPath;
        OutputRelativeDirectory = outputRelativeDirectory ?? string.Empty;
    }

    public string Path { get; }
    public string? SourceRoot { get; }
    public string? RelativeInputPath { get; }
    public string OutputRelativeDirectory { get; }

    /// <summary>Upper-case extension without the dot, e.g. "PDF".</summary>
    public string Extension => System.IO.Path.GetExtension(Path).TrimStart('.').ToUpperInvariant();
    public string InputFullPath => System.IO.Path.GetFullPath(Path);
    /// <summary>Identifies the file whatever spelling of its path the queue holds.</summary>
    public string InputIdentity => InputFullPath;
    public bool HasMappedOutputDirectory => !string.IsNullOrWhiteSpace(OutputRelativeDirectory);

    public string Status
    {
        get => _status;
        set
        {
            if (SetProperty(ref _status, value)) Changed(nameof(StatusDisplay), nameof(LastStatus), nameof(LastFailureCategory));
        }
    }

    public string StatusDisplay => UiLabels.Status(_status);

    /// <summary>The row's last batch result in batch-item terms; null while it has none.</summary>
    public string? LastStatus => _status switch
    {
        "Done" => "Succeeded",
        "Failed" => "Failed",
        "Canceled" => "Canceled",
        "Skipped" => "Skipped",
        _ => null
    };

    /// <summary>
    /// A failed row's category comes from its error text; a succeeded row with low OCR confidence
    /// reports the low-OCR-quality category.
    /// </summary>
    public string? LastFailureCategory => LastStatus switch
    {
        "Failed" => FailureCategoryClassifier.Classify("Failed", _output),
        "Succeeded" when HasLowQualityOcr => RetryStrategyResolver.LowOcrQuality,
        _ => null
    };

    public string Output
    {
        get => _output;
        set
        {
            if (SetProperty(ref _output, value)) Changed(nameof(LastFailureCategory));
        }
    }

    public string ProgressText => _progressText;
    public double ProgressPercent => _progressPercent;
    /// <summary>True while the running conversion reports no total to measure progress against.</summary>
    public bool IsProgressIndeterminate => _progressIndeterminate;

    public void SetProgress(string text, double percent, bool indeterminate = false)
    {
        _progressText = text;
        _progressPercent = Math.Max(0, Math.Min(100, percent));
        _progressIndeterminate = indeterminate;
        Changed(nameof(ProgressText), nameof(ProgressPercent), nameof(IsProgressIndeterminate));
    }

    public IReadOnlyList<string> OutputFiles => _outputFiles;

    public void SetOutputPaths(IReadOnlyList<string> outputFiles)
    {
        _outputFiles = outputFiles.ToArray();
        Changed(nameof(OutputFiles));
    }

    public IReadOnlyList<OcrQualityMetrics> OcrQualityMetrics => _ocrQualityMetrics;

    /// <summary>Low quality means OCR reported confidence and found low-confidence pages.</summary>
    public bool HasLowQualityOcr => _ocrQualityMetrics.Any(metric => metric.ConfidenceAvailable && metric.LowConfidencePageCount > 0);

    /// <summary>
    /// Pending while the row's OCR needs review (low or missing confidence); NotProcessed while a
    /// rerun of its reviewed pages waits for new results; null when the row has no OCR result.
    /// </summary>
    public OcrReviewState? OcrReviewState => _reviewRerunWaiting
        ? Core.OcrReviewState.NotProcessed
        : _ocrQualityMetrics.Count == 0
            ? null
            : _ocrQualityMetrics.Any(metric => !metric.ConfidenceAvailable || metric.LowConfidencePageCount > 0)
                ? Core.OcrReviewState.Pending
                : Core.OcrReviewState.Accepted;

    public void SetOcrQualityMetrics(IReadOnlyList<OcrQualityMetrics> metrics)
    {
        _ocrQualityMetrics = metrics.ToArray();
        _reviewRerunWaiting = false;
        Changed(nameof(OcrQualityMetrics), nameof(HasLowQualityOcr), nameof(OcrReviewState), nameof(LastFailureCategory));
    }

    public void MarkReviewRerunWaiting()
    {
        _reviewRerunWaiting = true;
        Changed(nameof(OcrReviewState));
    }

    public string? InputPassword => _inputPassword;
    public bool HasInputPassword => _inputPassword is not null;
    public bool RequiresInputPassword => _requiresInputPassword;

    /// <summary>A blank password clears the row's password.</summary>
    public void SetInputPassword(string? password)
    {
        _inputPassword = string.IsNullOrEmpty(password) ? null : password;
        if (_inputPassword is not null) _requiresInputPassword = true;
        Changed(nameof(InputPassword), nameof(HasInputPassword), nameof(RequiresInputPassword));
    }

    public void SetInputPasswordRequirement(bool required)
    {
        _requiresInputPassword = required;
        Changed(nameof(RequiresInputPassword));
    }

    /// <summary>The row's own output folder: its subfolder under the batch output, if it has one.</summary>
    public string ResolveOutputDirectory(string outputDirectory) => HasMappedOutputDirectory
        ? System.IO.Path.GetFullPath(System.IO.Path.Combine(outputDirectory, OutputRelativeDirectory))
        : outputDirectory;

    private bool SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name!);
        return true;
    }

    private void Changed(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// An observable collection that can replace its whole content with one Reset notification, so a
/// large queue does not raise one event per row.
/// </summary>
public sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        CheckReentrancy();
        Items.Clear();
        foreach (var item in items) Items.Add(item);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}

/// <summary>One row of the capability list.</summary>
public sealed class CapabilityViewItem
{
    public CapabilityViewItem(CapabilityStatus status) => Status = status;

    public CapabilityStatus Status { get; }
    public string Id => Status.Id;
    public string Name => Status.Name;
    public CapabilityState State => Status.State;
    public string StateDisplay => UiLabels.EnumValue(Status.State);
    public string Details => Status.Details;
}

/// <summary>
/// One entry of the operation list. Until the environment has been checked the entry is
/// undetermined; afterwards it carries the reason it is unavailable, if any.
/// </summary>
public sealed class OperationOption : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _detected;
    private string? _unavailableReason;

    public OperationOption(string displayName, ConversionOperation operation)
    {
        DisplayName = displayName;
        Operation = operation;
    }

    public string DisplayName { get; }
    public ConversionOperation Operation { get; }
    public bool Detected => _detected;
    public string? UnavailableReason => _unavailableReason;
    public bool IsAvailable => !_detected || _unavailableReason is null;

    public void SetEnvironmentState(bool detected, string? unavailableReason)
    {
        _detected = detected;
        _unavailableReason = detected ? unavailableReason : null;
        foreach (var name in new[] { nameof(Detected), nameof(UnavailableReason), nameof(IsAvailable) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public override string ToString() => DisplayName;
}

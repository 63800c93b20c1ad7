namespace Office3Convert.Core;

/// <summary>
/// Pending is the state of a job that has not been marked running yet.
/// </summary>
public enum ConversionJobStatus
{
    Pending,
    Running,
    Succeeded,
    Failed,
    Canceled
}

/*
 * Tracks one conversion request through its lifecycle. Status starts at the enum's default value,
 * then moves to Running and finally to Succeeded, Failed or Canceled, with a timestamp and a log
 * entry added at each step. The Mark methods do not check the current status, so callers must call
 * them in order.
 */
using System;
using System.Collections.Generic;

namespace Office3Convert.Core;

public sealed class ConversionJob
{
    private readonly List<ConversionLogEntry> _logEntries = [];
    private readonly List<string> _outputFiles = [];

    public Guid Id { get; } = Guid.NewGuid();
    public ConversionRequest Request { get; }
    public ConversionJobStatus Status { get; private set; }
    public DateTime CreatedAt { get; } = DateTime.Now;
    public DateTime? StartedAt { get; private set; }
    public DateTime? FinishedAt { get; private set; }
    public string? ErrorMessage { get; private set; }
    public IReadOnlyList<ConversionLogEntry> LogEntries => _logEntries;
    public IReadOnlyList<string> OutputFiles => _outputFiles;

    public ConversionJob(ConversionRequest request)
    {
        Request = request;
    }

    public void MarkRunning() { Status = ConversionJobStatus.Running; StartedAt = DateTime.Now; AddLog($"Starting {Request.Operation.DisplayName()}."); }
    /// <summary>
    /// Replaces any earlier outputs instead of appending to them, so a second call keeps only the
    /// second list. For example, three paths produce the log line "Done. Created 3 output item(s)."
    /// </summary>
    public void MarkSucceeded(IEnumerable<string> outputFiles) { _outputFiles.Clear(); _outputFiles.AddRange(outputFiles); Status = ConversionJobStatus.Succeeded; FinishedAt = DateTime.Now; AddLog($"Done. Created {_outputFiles.Count} output item(s)."); }
    /// <summary>
    /// An OperationCanceledException, or any subclass of it, marks the job Canceled rather than
    /// Failed. ErrorMessage is set in both cases, but the exception message appears in the log only
    /// for failures.
    /// </summary>
    public void MarkFailed(Exception exception) { Status = exception is OperationCanceledException ? ConversionJobStatus.Canceled : ConversionJobStatus.Failed; FinishedAt = DateTime.Now; ErrorMessage = exception.Message; AddLog(Status == ConversionJobStatus.Canceled ? "Canceled." : "ERROR: " + exception.Message); }
    public ConversionLogEntry AddLog(string message) { var entry = new ConversionLogEntry(DateTime.Now, message); _logEntries.Add(entry); return entry; }
}

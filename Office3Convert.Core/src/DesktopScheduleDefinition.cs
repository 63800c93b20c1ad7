using System;
using System.Collections.Generic;
using System.IO;

namespace Office3Convert.Core;

/// <summary>A plan to run a saved task file at DueAt, once or on a recurrence. Id is a 32-hex "N" GUID.</summary>
public sealed record DesktopScheduleDefinition(
    string Id,
    string Name,
    string TaskFile,
    DateTimeOffset DueAt,
    int GraceSeconds,
    DesktopScheduleRecurrence? Recurrence);

/// <summary>The persisted state of one plan; the occurrence fields are kept for recurring plans only.</summary>
public sealed record DesktopScheduleSaved(
    DesktopScheduleDefinition Definition,
    DateTimeOffset? ConsumedAt,
    string Status,
    DateTimeOffset? LastOccurrence = null,
    DateTimeOffset? NextDueAt = null);

public sealed record DesktopScheduleNotice(
    string Id,
    DateTimeOffset DueAt,
    string Status,
    IReadOnlyList<string> Reports,
    string? Reason);

/// <summary>A checked task preview and the SHA-256 of the task file it was read from.</summary>
public sealed record ScheduledTaskPreparation(DesktopTaskImportPreview Preview, string TaskSha256);

/// <summary>
/// The runtime state of one plan. A loaded plan always starts disabled; enabling prepares its task
/// again.
/// </summary>
public sealed class DesktopScheduleEntry
{
    public DesktopScheduleEntry(DesktopScheduleSaved saved)
    {
        Definition = saved.Definition;
        ConsumedAt = saved.ConsumedAt;
        // Loaded plans start disabled, so the status follows DesktopScheduler.Disable: only a
        // finished one-time plan keeps its final status.
        Status = saved.ConsumedAt is null || saved.Definition.Recurrence is not null ? "Disabled" : saved.Status;
        LastOccurrence = saved.LastOccurrence;
        NextDueAt = saved.NextDueAt ?? saved.Definition.DueAt;
    }

    public DesktopScheduleDefinition Definition { get; }
    public DateTimeOffset? ConsumedAt { get; set; }
    public string Status { get; set; }
    public bool Enabled { get; set; }
    public ScheduledTaskPreparation? Prepared { get; set; }
    public Action<ConversionRequest>? Authorization { get; set; }
    public DateTimeOffset? LastOccurrence { get; set; }
    public DateTimeOffset NextDueAt { get; set; }
}

public static partial class DesktopScheduleCalendar
{
    /// <summary>
    /// A one-time plan has nothing to check here. A recurrence must be Daily or Weekly, miss with
    /// Skip or RunOnce, and name a time zone this system knows.
    /// </summary>
    public static void Validate(DesktopScheduleDefinition definition)
    {
        if (definition is null) throw new ArgumentNullException(nameof(definition));
        var recurrence = definition.Recurrence;
        if (recurrence is null) return;
        if (recurrence.Frequency is not ("Daily" or "Weekly") || recurrence.MissedPolicy is not ("Skip" or "RunOnce")
            || string.IsNullOrWhiteSpace(recurrence.TimeZoneId))
            throw new InvalidDataException(UiText.T("周期须为Daily或Weekly，错过策略须为Skip或RunOnce，并须填写时区。"));
        try { TimeZoneInfo.FindSystemTimeZoneById(recurrence.TimeZoneId); }
        catch (Exception error) when (error is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            throw new InvalidDataException(UiText.T("未找到计划时区：") + recurrence.TimeZoneId, error);
        }
    }
}

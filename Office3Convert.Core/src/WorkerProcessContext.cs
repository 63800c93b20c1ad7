using System;

namespace Office3Convert.Core;

/// <summary>
/// Tells Core code whether it runs inside the Worker (Office3Convert.LegacyBridge). Office
/// operations run only there; elsewhere ConversionEngine forwards them to the Worker.
/// </summary>
public static class WorkerProcessContext
{
    public static bool IsWorkerProcess { get; private set; }

    /// <summary>Private file, named by the host, in which Office automation records the Office processes it owns; null when none was named.</summary>
    public static string? OfficeProcessRecordPath { get; private set; }

    /// <summary>Marks this process as the Worker, with or without an Office process record.</summary>
    public static void MarkCurrentProcessAsWorker(string? officeProcessRecordPath)
    {
        OfficeProcessRecordPath = officeProcessRecordPath;
        IsWorkerProcess = true;
    }
}

/// <summary>A conversion the Worker reported as failed, carrying the Worker's own failure category.</summary>
public sealed class WorkerConversionException(string message, string errorCategory) : Exception(message)
{
    public string ErrorCategory { get; } = errorCategory;
}

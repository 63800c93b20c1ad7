using System;
using System.IO;

namespace Office3Convert.Core;

/// <summary>
/// Chooses the licence scheme. This build is Office3Convert, licensed through legacy registrations;
/// the BatchFolio edition is a separate build.
/// </summary>
public static class BatchFolioProductPolicy
{
    public static bool Enabled => false;
}

public enum BatchFolioLicenseState
{
    Valid,
    Missing,
    Invalid,
    Unavailable
}

public sealed record BatchFolioLicenseGrant(int? Seats, bool Perpetual, string? UpgradeVersionMax);

public sealed record BatchFolioLicenseStatus(
    bool Registered,
    BatchFolioLicenseState State,
    string Message,
    BatchFolioLicenseGrant? Grant);

/// <summary>
/// Offline signed BatchFolio licences. This build holds no trusted public key, so no licence text can
/// be verified: every import is refused and nothing is stored, which keeps the current state.
/// </summary>
public sealed class BatchFolioLicenseService
{
    /// <summary>The same cap the CLI puts on licence text read from stdin.</summary>
    private const int MaxLicenseCharacters = 64 * 1024;

    public BatchFolioLicenseStatus GetStatus()
        => new(false, BatchFolioLicenseState.Missing, "No BatchFolio license is installed.", null);

    public BatchFolioLicenseStatus ImportFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A BatchFolio license file is required.", nameof(path));
        if (new FileInfo(path).Length > MaxLicenseCharacters)
            return Refused("The BatchFolio license file exceeds the supported size.");
        return ImportText(File.ReadAllText(path));
    }

    public BatchFolioLicenseStatus ImportText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Refused("The BatchFolio license text is empty.");
        if (text.Length > MaxLicenseCharacters) return Refused("The BatchFolio license input exceeds the supported size.");
        return Refused("The BatchFolio license signature cannot be verified: this build holds no trusted license key.");
    }

    private BatchFolioLicenseStatus Refused(string reason)
    {
        BatchFolioLicenseStatus current = GetStatus();
        return current with
        {
            State = BatchFolioLicenseState.Invalid,
            Message = reason + " The current license is kept: " + current.Message
        };
    }
}

/// <summary>The desktop's status line and tooltip for a BatchFolio licence status.</summary>
public static class BatchFolioLicensePresentation
{
    public static string Summary(BatchFolioLicenseStatus status) => status.Registered
        ? "BatchFolio Professional" + (status.Grant?.Seats is int seats ? $" ({seats} seats)" : "")
        : "BatchFolio Free";

    public static string Explanation(BatchFolioLicenseStatus status) => status.Registered
        ? status.Message
        : status.Message + " Free operations remain available; paid operations need a valid BatchFolio license.";
}

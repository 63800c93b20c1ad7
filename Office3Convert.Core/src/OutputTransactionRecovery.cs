/*
 * Describes pending output transactions and the outcome of recovering them. The static class
 * passes inspection and recovery of selected transaction ids straight to
 * ConversionTransactionRecovery.
 */
namespace Office3Convert.Core;

public sealed record OutputTransactionState(
    string Directory,
    Guid? TransactionId,
    string State,
    string Phase,
    int? OwnerProcessId,
    int ItemCount,
    bool CanRecover,
    string? Reason);

public sealed record OutputTransactionInspection(
    string OutputDirectory,
    DateTimeOffset CheckedAt,
    bool Truncated,
    IReadOnlyList<OutputTransactionState> Transactions);

public sealed record OutputTransactionRecoveryItem(
    Guid TransactionId,
    string Status,
    string? Reason);

public sealed record OutputTransactionRecoveryResult(
    string OutputDirectory,
    IReadOnlyList<OutputTransactionRecoveryItem> Items,
    IReadOnlyList<OutputTransactionState>? ProtectedEntries = null)
{
    /// <summary>
    /// A result succeeds only if each item was recovered or already gone and no protected entries
    /// are listed, whether that list is null or empty; an empty item list also counts as success.
    /// </summary>
    public bool Succeeded => Items.All(item => item.Status is "Recovered" or "AlreadyAbsent") &&
        ProtectedEntries?.Count is not > 0;
}

public static class OutputTransactionRecovery
{
    public static OutputTransactionInspection Inspect(string outputDirectory) =>
        ConversionTransactionRecovery.Inspect(outputDirectory);

    public static OutputTransactionRecoveryResult Recover(
        string outputDirectory,
        IReadOnlyList<Guid> transactionIds,
        CancellationToken cancellationToken = default) =>
        ConversionTransactionRecovery.RecoverSelected(outputDirectory, transactionIds, cancellationToken);
}

/*
 * Records a hash of produced output with its total bytes and file count.
 */
namespace Office3Convert.Core;

public sealed record ConversionOutputFingerprint(
    string Algorithm,
    string Hash,
    long Bytes,
    int FileCount);

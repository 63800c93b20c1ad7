/*
 * Immutable record pairing a storage root with its roles, byte counts and status.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;

public sealed record ConversionStorageVolume(
    string Root,
    IReadOnlyList<string> Roles,
    long EstimatedBytes,
    long? AvailableBytes,
    string Status
);

/*
 * Bundles review items with issue messages, a batch count and a partial flag.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;

public sealed record ReviewCenterPage(
    IReadOnlyList<ReviewCenterItem> Items,
    IReadOnlyList<string> Issues,
    int BatchCount,
    bool Partial);

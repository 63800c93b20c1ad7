using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>
/// Immutable view of the optical-recognition executable and every installed local model.
/// </summary>
public sealed record OcrModelInventory(
    string Executable,
    string StoreDirectory,
    IReadOnlyList<OcrModelInventoryItem> Models);

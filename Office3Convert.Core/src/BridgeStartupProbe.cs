/*
 * Holds availability results for named capabilities and a report that looks them up by Id,
 * ignoring case.
 */
namespace Office3Convert.Core;

public sealed record CapabilityStatus(
    string Id,
    string Name,
    CapabilityState State,
    string Details)
{
    public bool IsAvailable => State == CapabilityState.Available;
}

public sealed class CapabilityReport
{
    private readonly Dictionary<string, CapabilityStatus> _byId;

    public CapabilityReport(IReadOnlyList<CapabilityStatus> items)
    {
        Items = items;
        // ToDictionary throws if two items share an Id that differs only in case, such as "ocr"
        // and "OCR". An unknown Id makes Find return null and IsAvailable return false.
        _byId = items.ToDictionary(item => item.Id, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<CapabilityStatus> Items { get; }

    public CapabilityStatus? Find(string id) => _byId.TryGetValue(id, out var item) ? item : null;

    public bool IsAvailable(string id) => Find(id)?.State == CapabilityState.Available;
}

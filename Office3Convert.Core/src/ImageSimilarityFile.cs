using System.Windows;

namespace Office3Convert.Core;

/// <summary>Workspace identity plus deterministic image metadata.</summary>
public sealed record ImageSimilarityFile(
    ConversionInputFingerprint Fingerprint,
    int Width,
    int Height,
    int FrameCount,
    string? Issue = null);

using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>
/// Describes a conversion operation, the engines or tools it needs and the options it supports.
/// </summary>
public sealed record OperationDescriptor(
    ConversionOperation Operation,
    string DisplayName,
    string DialogFilter,
    IReadOnlyList<string> FolderSearchPatterns,
    bool UsesBuiltInPdfEngine = false,
    bool UsesBuiltInPdfTextEngine = false,
    bool UsesBuiltInPdfImageEngine = false,
    bool UsesBuiltInImageTranscoder = false,
    bool RequiresSwfTool = false,
    bool RequiresOcrEngine = false,
    string? RequiredOfficeProgramId = null,
    bool SupportsOutputFileName = false,
    bool SupportsPageRange = false,
    bool SupportsJpegQuality = false,
    bool SupportsPdfImageDpi = false,
    bool SupportsImageGrayscale = false,
    bool SupportsImageFileNamePattern = false,
    bool SupportsOcrLanguage = false,
    bool SupportsDocxLayout = false,
    bool SupportsRotation = false,
    bool SupportsWatermark = false,
    bool SupportsEncryptionPasswords = false,
    bool CombinesInputs = false,
    bool SupportsImagePdfLayout = false,
    bool HasEngineHandler = true)
{
    /// <summary>Gets whether the operation requires a registered Word or Excel 97-2003 server.</summary>
    public bool RequiresOffice => RequiredOfficeProgramId is not null;

    /// <summary>Gets whether independent files for this operation can safely run in parallel.</summary>
    public bool SupportsParallelBatch => !CombinesInputs && !RequiresOffice;
}

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;

namespace Office3Convert.Core;

/// <summary>One OCR engine: recognises a rendered page bitmap into lines of boxed words.</summary>
public interface IOcrEngineAdapter
{
    OcrEngineKind Kind { get; }
    string DisplayName { get; }
    string Version { get; }
    string Language { get; }
    bool ProvidesConfidenceScores { get; }
    Task<OcrPageResult> RecognizeAsync(SKBitmap bitmap, int dpi, CancellationToken cancellationToken);
}

public enum OcrEngineKind
{
    Tesseract,
    Windows
}

/// <summary>Auto takes Tesseract when it is available; the CLI parses auto, tesseract or windows.</summary>
public enum OcrEnginePreference
{
    Auto,
    Tesseract,
    Windows
}

/// <summary>None sends the rendered page as it is; Archive detects orientation, skew and blank pages first.</summary>
public enum OcrPreprocessingMode
{
    None,
    Archive
}

/// <summary>PreserveOriginal keeps the source page and adds a text layer; RasterizeAll redraws every page as an image.</summary>
public enum OcrPdfMode
{
    PreserveOriginal,
    RasterizeAll
}

/// <summary>Keep leaves blank pages in place; RemoveConfirmed drops pages found blank with no recognised words.</summary>
public enum OcrBlankPagePolicy
{
    Keep,
    RemoveConfirmed
}

public enum OcrLayoutFormat
{
    Hocr,
    Alto
}

public enum OcrBenchmarkCorpusKind
{
    SyntheticSelfGenerated,
    UserDeclaredAuthorizedReal
}

public sealed record OcrPageResult(IReadOnlyList<OcrLineResult> Lines);

public sealed record OcrLineResult(IReadOnlyList<OcrWordResult> Words)
{
    public string Text => string.Join(" ", Words.Select(word => word.Text));
}

/// <summary>A word box in pixels of the recognised bitmap, top-left origin; Confidence is 0..1 once the engine has scaled it.</summary>
public sealed record OcrWordResult(string Text, double X, double Y, double Width, double Height, double Confidence);

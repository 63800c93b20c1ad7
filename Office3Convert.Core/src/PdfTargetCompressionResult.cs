using System;
using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>One compression try: render resolution, JPEG quality and the resulting size.</summary>
public sealed record PdfCompressionAttempt(int Dpi, int JpegQuality, long Bytes);

/// <summary>The delivered file of a target-size compression and every attempt made, the last one fitting.</summary>
public sealed record PdfTargetCompressionResult(string OutputPath, long TargetBytes, IReadOnlyList<PdfCompressionAttempt> Attempts);

/// <summary>No resolution and quality pair brought the PDF within the target size; nothing was delivered.</summary>
public sealed class PdfTargetSizeNotReachedException : Exception
{
    public PdfTargetSizeNotReachedException(long targetBytes, IReadOnlyList<PdfCompressionAttempt> attempts)
        : base(UiText.F($"{attempts.Count}次尝试均未达到目标体积{targetBytes:N0}字节，未交付输出。"))
    {
        TargetBytes = targetBytes;
        Attempts = attempts;
    }

    public long TargetBytes { get; }
    public IReadOnlyList<PdfCompressionAttempt> Attempts { get; }
}

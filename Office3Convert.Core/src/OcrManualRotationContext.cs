/*
 * Holds an optional manual OCR rotation for the current async flow. Creating one makes it current,
 * and Dispose restores the previous one, so nested scopes unwind in order.
 */
using System;
using System.Threading;

namespace Office3Convert.Core;

internal sealed class OcrManualRotationContext : IDisposable {
    private static readonly AsyncLocal<OcrManualRotationContext?> Current = new();
    private readonly OcrManualRotationContext? _previous;
    private readonly int? _degrees;

    internal static int? Degrees => Current.Value?._degrees;

    internal OcrManualRotationContext(int? degrees) {
        // Only null, 0, 90, 180 or 270 degrees are accepted.
        if (degrees is not (null or 0 or 90 or 180 or 270)) {
            throw new ArgumentException(UiText.T("OCR手动方向只支持0/90/180/270度。"));
        }

        _previous = Current.Value;
        _degrees = degrees;
        Current.Value = this;
    }

    public void Dispose() => Current.Value = _previous;
}

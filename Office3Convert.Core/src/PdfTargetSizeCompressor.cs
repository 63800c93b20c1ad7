/*
 * Searches for the first pairing of image DPI and JPEG quality whose compressed PDF fits a byte
 * target, then delivers that one file through an output transaction. The caller's convert delegate
 * runs each attempt into a private scratch folder. DPI is the outer loop and quality the inner, so
 * resolution drops only after every quality at the current DPI has failed. Input fingerprints are
 * taken once up front and compared after every conversion and again before commit, so a source
 * edited mid-run aborts the operation. Every attempt is recorded and reported, and if none fits,
 * the list travels in the thrown exception.
 */
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public static class PdfTargetSizeCompressor
{
    public static async Task<PdfTargetCompressionResult> CompressAsync(
        ConversionRequest request,
        long targetBytes,
        Func<ConversionRequest, CancellationToken, Task<ConversionResult>> convert,
        IProgress<PdfCompressionAttempt>? progress = null,
        CancellationToken token = default)
    {
        // Only a CompressPdf request with exactly one input is accepted, because each attempt's
        // result is read with Single and copied to a single output name.
        if (request.Operation != ConversionOperation.CompressPdf || request.InputFiles.Count != 1)
        {
            throw new ArgumentException(UiText.T("目标体积压缩每次接受一份PDF。"));
        }
        // The target must lie between 1 KiB and 512 MiB inclusive.
        if (targetBytes is < 1024 or > 536870912L)
        {
            throw new ArgumentOutOfRangeException(nameof(targetBytes), UiText.T("目标体积须为1024～536870912字节。"));
        }
        ConversionRequestValidator.Validate(request);
        ConversionRequestBoundaryValidator.Validate(request);
        token.ThrowIfCancellationRequested();
        // Fingerprints are captured off the calling thread and serve as the baseline for both
        // later comparisons.
        IReadOnlyList<ConversionInputFingerprint> fingerprints = await Task.Run(
            () => ConversionInputFingerprint.Capture(request.InputFiles),
            token).ConfigureAwait(false);
        // Distinct drops repeats and keeps first-seen order: a DPI of 300 gives 300, 144, 72, 36,
        // while 100 gives 100, 72, 36.
        var dpiCandidates = new[]
        {
            request.PdfImageDpi,
            Math.Min(request.PdfImageDpi, 144),
            Math.Min(request.PdfImageDpi, 72),
            36
        }.Distinct().ToArray();
        // Quality is raised to at least 1 before capping: 85 gives 85, 50, 20, and 0 gives just 1,
        // so there are at most twelve attempts in all.
        var qualityCandidates = new[]
        {
            Math.Max(request.JpegQuality, 1),
            Math.Min(Math.Max(request.JpegQuality, 1), 50),
            Math.Min(Math.Max(request.JpegQuality, 1), 20)
        }.Distinct().ToArray();
        List<PdfCompressionAttempt> attempts = [];
        using var scratch = SecureTemporaryDirectory.Create("pdf-size-target");
        foreach (int dpi in dpiCandidates)
        {
            foreach (int quality in qualityCandidates)
            {
                token.ThrowIfCancellationRequested();
                var candidate = new ConversionRequest
                {
                    Operation = request.Operation,
                    InputFiles = request.InputFiles,
                    OutputDirectory = scratch.GetPath("candidate"),
                    ToolsDirectory = request.ToolsDirectory,
                    InputPassword = request.InputPassword,
                    PageRange = request.PageRange,
                    PdfImageDpi = dpi,
                    JpegQuality = quality,
                    ImageGrayscale = request.ImageGrayscale,
                    WorkerTimeoutSeconds = request.WorkerTimeoutSeconds,
                    OutputPolicy = OutputPathPolicy.Overwrite
                };
                // Every candidate converts into the same scratch folder with Overwrite, so
                // each attempt overwrites the previous one.
                ConversionResult result = await convert(candidate, token).ConfigureAwait(false);
                // Single throws unless the conversion produced exactly one file.
                string sourceResult = result.OutputFiles.Single();
                if (!ConversionInputFingerprint.Capture(request.InputFiles).SequenceEqual(fingerprints))
                {
                    throw new IOException(UiText.T("目标体积压缩期间源文件已变化。"));
                }
                long bytes = new FileInfo(sourceResult).Length;
                var attempt = new PdfCompressionAttempt(dpi, quality, bytes);
                attempts.Add(attempt);
                progress?.Report(attempt);
                token.ThrowIfCancellationRequested();
                // Oversized results fall through to the next, smaller setting; the first result at
                // or under the target returns from inside both loops.
                if (bytes > targetBytes)
                {
                    continue;
                }

                // Only a fitting candidate opens the transaction, which stages the copy under the
                // caller's output settings and preallocated names rather than in the scratch
                // folder.
                using var transaction = new ConversionOutputTransaction(request);
                using IDisposable redirection = OutputPathRedirection.Begin(
                    request.OutputDirectory,
                    transaction.StagingDirectory,
                    transaction.PreallocatedNames);
                // With no explicit name, the input's stem plus _compressed.pdf is used; a given
                // name keeps its stem but always gets the .pdf extension.
                string fileName = string.IsNullOrWhiteSpace(request.OutputFileName)
                    ? PathHelpers.SafeFileStem(request.InputFiles[0]) + "_compressed.pdf"
                    : Path.ChangeExtension(request.OutputFileName, ".pdf");
                string staged = PathHelpers.ResolveOutputFilePath(
                    request.OutputDirectory,
                    fileName,
                    request.OutputPolicy);
                using (var input = File.OpenRead(sourceResult))
                using (var output = File.Create(staged))
                {
                    await input.CopyToAsync(output, 81920, token).ConfigureAwait(false);
                }
                ConversionOutputValidator.Validate(request, [staged]);
                // Size is checked again on the staged copy, so the file being committed is the one
                // measured against the target.
                if (new FileInfo(staged).Length > targetBytes)
                {
                    throw new IOException(UiText.T("最终PDF超出目标体积。"));
                }
                if (!ConversionInputFingerprint.Capture(request.InputFiles).SequenceEqual(fingerprints))
                {
                    throw new IOException(UiText.T("交付前源文件已变化，输出已回滚。"));
                }
                token.ThrowIfCancellationRequested();
                // The redirection is ended explicitly here so that it is no longer active when
                // Commit runs.
                redirection.Dispose();
                return new PdfTargetCompressionResult(
                    transaction.Commit([staged]).Single(),
                    targetBytes,
                    Array.AsReadOnly(attempts.ToArray()));
            }
        }
        // Reached only when every DPI and quality pair exceeded the target; the exception carries
        // the full attempt list.
        throw new PdfTargetSizeNotReachedException(targetBytes, attempts);
    }
}

/*
 * Runs one local conversion request from start to finish. ConvertAsync sends operations that need
 * Office to a separate worker process when the current process is not that worker; otherwise it
 * runs the request as a ConversionJob. The job path validates the request, checks runtime
 * capability and fingerprints auxiliary input files, then runs inside a
 * ConversionOutputTransaction whose staging directory is active through naming and
 * path-redirection scopes. A handler looked up per operation reserves output paths and returns
 * what it wrote. Afterwards the engine adds detail to the OCR metrics and GIF info, checks the
 * fingerprints again, commits the staged outputs and validates the committed paths.
 */
using System.IO;
using Office3Convert.Core.Localization;

namespace Office3Convert.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Office3Convert.Core.OfficeAutomation;

    /// <summary>
    /// Coordinates local Office/PDF conversion operations without sending files over the network.
    /// </summary>
    public sealed class ConversionEngine
    {
        /// <summary>
        /// The same runner instance reaches the OCR, table and SWF components and the legacy
        /// raster, Word and Win7 OCR backends. A runner substituted through a public constructor
        /// therefore drives every external tool call this engine makes.
        /// </summary>
        private readonly IToolRunner _toolRunner;
        private readonly OfficeComConverter _officeComConverter;
        private readonly PdfSharpPdfProcessor _pdfProcessor;
        private readonly PdfTextExtractor _pdfTextExtractor;
        private readonly PdfImageRenderer _pdfImageRenderer;
        private readonly ImageTranscoder _imageTranscoder;
        private readonly PdfEditableDocumentExporter _pdfEditableDocumentExporter;
        private readonly PdfOcrDocxExporter _pdfOcrDocxExporter;
        private readonly PdfEmbeddedImageExtractor _pdfEmbeddedImageExtractor;
        private readonly PdfRasterCompressor _pdfRasterCompressor;
        private readonly PdfOcrTextExtractor _pdfOcrTextExtractor;
        private readonly PdfSearchableOcrBuilder _pdfSearchableOcrBuilder;
        private readonly PdfTableExtractor _pdfTableExtractor;
        private readonly PdfPageCleaner _pdfPageCleaner;
        /// <summary>
        /// Maps each supported operation to the delegate that runs it. It is built once per
        /// instance at the end of the private constructor and never changed afterwards. An
        /// operation missing from it fails with NotSupportedException in ExecuteOperationAsync.
        /// </summary>
        private readonly IReadOnlyDictionary<ConversionOperation, ConversionOperationHandler> _operationHandlers;
        /// <summary>
        /// Imports attachments into the first input only. The importer is given the whole request,
        /// so any other files it reads come from the request rather than from this method. Exactly
        /// one output path is returned.
        /// </summary>
        private Task<IReadOnlyList<string>> ImportPdfAttachmentsAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            // The output name is the stem that PathHelpers.SafeFileStem returns for InputFiles[0],
            // followed by _with_attachments.pdf. The name is then reserved under the request's
            // output policy.
            var outputPath = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_with_attachments.pdf");
            PdfAttachmentImporter.Write(request, outputPath, log, token);
            return Task.FromResult<IReadOnlyList<string>>(new[] { outputPath });
        }

        /// <summary>
        /// Checks the request before it touches the file system. The options are validated first,
        /// then the input count must be exactly one, then PdfAttachmentOptions must be present.
        /// Each failure throws ArgumentException with a localized message.
        /// </summary>
        private Task<IReadOnlyList<string>> ExtractPdfAttachmentsAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            PdfAttachmentProcessor.ValidateOptions(request);
            if (request.InputFiles.Count != 1) throw new ArgumentException(UiText.T("附件导出每项必须只有一份源PDF。"));
            var options = request.PdfAttachmentOptions ?? throw new ArgumentException(UiText.T("须先查看并明确选择附件。"));
            // Each export gets its own reserved folder named after the single input's stem plus
            // _attachments. The folder, not the individual attachment files, is the single
            // returned output.
            var folder = ReserveOutputDirectoryPath(request, PathHelpers.SafeFileStem(request.InputFiles[0]) + "_attachments");
            PdfAttachmentProcessor.Export(request.InputFiles[0], folder, options, request.InputPassword, token);
            // The logged count is the number of indices in the selection options, not a count of
            // files found on disk.
            log($"Exported {options.Indices.Count} explicitly selected PDF attachment(s).");
            return Task.FromResult<IReadOnlyList<string>>(new[] { folder });
        }

        /// <summary>
        /// Requires exactly two inputs. The result goes to a folder resolved with
        /// ResolveOutputDirectoryPath rather than reserved per input. Page rendering for the
        /// comparison is handed to the builder as a delegate only when PdfToPng is available at
        /// runtime.
        /// </summary>
        private async Task<IReadOnlyList<string>> ComparePdfAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            if (request.InputFiles.Count != 2) throw new ArgumentException(UiText.T("PDF差异比较须恰好两份PDF。"));
            var output = PathHelpers.ResolveOutputDirectoryPath(request.OutputDirectory, "pdf-comparison", request.OutputPolicy);
            // Capability is detected from the application base directory and the request's tools
            // directory. A non-null reason means PNG rendering is unavailable. In that case the
            // builder receives a null renderer together with that reason instead of a working
            // delegate.
            var reason = new CapabilityDetector().Detect(AppDomain.CurrentDomain.BaseDirectory, request.ToolsDirectory).GetUnavailableReason(ConversionOperation.PdfToPng);
            await PdfComparisonBuilder.WriteAsync(request, output, reason == null ? async (input, page, renderFolder, cancellation) =>
            {
                // Builds a one-page PNG render request for the page the builder asks for. The page
                // number is formatted with the invariant culture, so page 7 becomes the range "7".
                // The call goes straight to PdfToImagesAsync, which skips ConvertAsync and so
                // opens no second validation or staging transaction.
                var renderRequest = new ConversionRequest
                {
                    Operation = ConversionOperation.PdfToPng,
                    InputFiles = new[] { input },
                    OutputDirectory = renderFolder,
                    ToolsDirectory = request.ToolsDirectory,
                    InputPassword = request.InputPassword,
                    PdfImageDpi = request.PdfImageDpi,
                    PageRange = page.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ImageFileNamePattern = "compare",
                    OutputPolicy = OutputPathPolicy.UniqueName,
                };
                // A no-op logger keeps per-page render messages out of the comparison log. Single
                // throws unless the renderer produced exactly one file, which a single-input,
                // single-page request is expected to yield.
                return (await PdfToImagesAsync(renderRequest, PdfImageFormat.Png, _ => { }, cancellation)
                    .ConfigureAwait(false)).Single();
            } : null, reason, log, token).ConfigureAwait(false);
            // The caller receives the comparison folder as the only output path.
            return new[] { output };
        }
        /// <summary>
        /// Uses a fresh ToolRunner and OfficeComConverter. All other processors come from the
        /// three-argument constructor.
        /// </summary>
        public ConversionEngine()
            : this(new ToolRunner(), new OfficeComConverter())
        {
        }

        public ConversionEngine(IToolRunner toolRunner)
            : this(toolRunner, new OfficeComConverter())
        {
        }

        /// <summary>
        /// Creates every PDF and image processor. The given toolRunner goes into the four
        /// components that take one: OCR DOCX, OCR text, searchable OCR and table extraction.
        /// </summary>
        public ConversionEngine(IToolRunner toolRunner, OfficeComConverter officeComConverter)
            : this(
                toolRunner,
                officeComConverter,
                new PdfSharpPdfProcessor(),
                new PdfTextExtractor(),
                new PdfImageRenderer(),
                new ImageTranscoder(),
                new PdfEditableDocumentExporter(),
                new PdfOcrDocxExporter(toolRunner),
                new PdfEmbeddedImageExtractor(),
                new PdfRasterCompressor(),
                new PdfOcrTextExtractor(toolRunner),
                new PdfSearchableOcrBuilder(toolRunner),
                new PdfTableExtractor(toolRunner),
                new PdfPageCleaner())
        {
        }

        /// <summary>
        /// Not injected through any constructor; each engine instance creates its own image-to-PDF
        /// builder.
        /// </summary>
        private readonly ImagePdfBuilder _imagePdfBuilder = new ImagePdfBuilder();

        /// <summary>
        /// Receives the collaborators and stores them unchanged. The handler table is created only
        /// after every field is assigned.
        /// </summary>
        private ConversionEngine(
            IToolRunner toolRunner,
            OfficeComConverter officeComConverter,
            PdfSharpPdfProcessor pdfProcessor,
            PdfTextExtractor pdfTextExtractor,
            PdfImageRenderer pdfImageRenderer,
            ImageTranscoder imageTranscoder,
            PdfEditableDocumentExporter pdfEditableDocumentExporter,
            PdfOcrDocxExporter pdfOcrDocxExporter,
            PdfEmbeddedImageExtractor pdfEmbeddedImageExtractor,
            PdfRasterCompressor pdfRasterCompressor,
            PdfOcrTextExtractor pdfOcrTextExtractor,
            PdfSearchableOcrBuilder pdfSearchableOcrBuilder,
            PdfTableExtractor pdfTableExtractor,
            PdfPageCleaner pdfPageCleaner)
        {
            _toolRunner = toolRunner;
            _officeComConverter = officeComConverter;
            _pdfProcessor = pdfProcessor;
            _pdfTextExtractor = pdfTextExtractor;
            _pdfImageRenderer = pdfImageRenderer;
            _imageTranscoder = imageTranscoder;
            _pdfEditableDocumentExporter = pdfEditableDocumentExporter;
            _pdfOcrDocxExporter = pdfOcrDocxExporter;
            _pdfEmbeddedImageExtractor = pdfEmbeddedImageExtractor;
            _pdfRasterCompressor = pdfRasterCompressor;
            _pdfOcrTextExtractor = pdfOcrTextExtractor;
            _pdfSearchableOcrBuilder = pdfSearchableOcrBuilder;
            _pdfTableExtractor = pdfTableExtractor;
            _pdfPageCleaner = pdfPageCleaner;
            _operationHandlers = CreateOperationHandlers();
        }

        /// <summary>
        /// Office operations are isolated in the worker process. When this code already runs inside
        /// the worker, or the operation needs no Office, the request is wrapped in a new
        /// ConversionJob and goes through the local pipeline.
        /// </summary>
        public async Task<ConversionResult> ConvertAsync(
            ConversionRequest request,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            if (request.Operation.RequiresOffice() && !WorkerProcessContext.IsWorkerProcess)
            {
                // If no worker can be located, the call fails at once with
                // InvalidOperationException instead of attempting Office automation in this
                // process.
                var worker = LegacyBridgeLocator.FindDefault() ??
                    throw new InvalidOperationException("Office conversion requires the Worker process, but Worker was not found.");
                // The routing notice carries a local wall-clock time stamp in HH:mm:ss form. From
                // here on, the bridge client supplies the ConversionResult.
                progress?.Report($"[{DateTime.Now:HH:mm:ss}] Routing Office conversion through Worker isolation.");
                return await new LegacyBridgeClient().ConvertAsync(request, worker, progress, cancellationToken).ConfigureAwait(false);
            }
            return await ConvertAsync(new ConversionJob(request), progress, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Main pipeline for one job. Validation and capability checks come first. Execution
        /// happens in a staging transaction, and outputs are checked before and after commit. On
        /// any exception the job is marked failed and the exception is rethrown. A sharing
        /// violation that occurs before staging, or in a transaction that reports it may be
        /// retried, is wrapped as SafeTransientIOException.
        /// </summary>
        public async Task<ConversionResult> ConvertAsync(
            ConversionJob job,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Collects every entry shown to the caller, so the returned ConversionResult carries
            // the same log text the progress callback received.
            var logger = new List<string>();
            // The cast yields null when the caller's progress object does not also implement
            // IProgress<ConversionProgress>. Phase reports are then passed to Begin with no phase
            // listener. The scope ends when the method returns or throws.
            using var conversionProgress = ConversionProgressContext.Begin(progress as IProgress<ConversionProgress>);
            ConversionProgressContext.Report(ConversionPipelinePhase.Processing);
            // Used for handler output. The line is first recorded on the job, and the entry the
            // job returns is what gets stored and reported, so the caller sees the job's formatted
            // form.
            void AppendLine(string line)
            {
                var entry = job.AddLog(line).ToString();
                logger.Add(entry);
                progress?.Report(entry);
            }
            // Used for entries the job already recorded through its Mark methods. Calling
            // AppendLine for them would log them on the job a second time.
            void PublishEntry(string entry)
            {
                logger.Add(entry);
                progress?.Report(entry);
            }
            var request = job.Request;
            var resultFiles = new List<string>();
            var ocrQualityMetrics = new List<OcrQualityMetrics>();
            var gifAnimations = new List<GifAnimationInfo>();
            // Both stay unset until staging begins. The catch block reads them to decide whether a
            // sharing violation can be reported as retryable.
            ConversionOutputTransaction? transaction = null;
            bool transactional = false;
            try
            {
                // Both validators run before any capability check or file access. A failure here
                // leaves transactional false.
                ConversionRequestValidator.Validate(request);
                ConversionRequestBoundaryValidator.Validate(request);
                // The user-words context lives until the end of the try block. It is therefore
                // still in scope during execution, commit and OCR history registration.
                using var userWords = new OcrUserWordsContext(request, cancellationToken);
                EnsureRuntimeCapability(request);
                // Hashes the auxiliary files named by the watermark, per-page OCR, user-words,
                // attachment-import and manual-table-review policies. The same set is captured
                // again just before commit. Any difference rejects the staged outputs.
                var inputFingerprints = ConversionInputFingerprint.Capture(
                    PdfWatermarkPolicy.Inputs(request)
                        .Concat(PerPageOcrPolicy.AuxiliaryInputs(request.PerPageOcrOptions))
                        .Concat(OcrUserWordsPolicy.Inputs(request))
                        .Concat(PdfAttachmentImporter.Inputs(request))
                        .Concat(ManualTableReviewStore.Inputs(request)));
                // Set before the transaction is constructed. If the constructor throws,
                // transaction stays null, the null-coalescing check in the catch yields false, and
                // a sharing violation from that constructor is rethrown without the retryable
                // wrapper.
                transactional = true;
                // Execute into a staging folder and publish only after the whole batch succeeds.
                transaction = new ConversionOutputTransaction(request);
                // The using declaration disposes the transaction when the try block ends, whether
                // it ends by return or by exception. Disposal therefore happens before the catch
                // block runs.
                using var staged = transaction;
                // Naming and output redirection are scoped to the staging directory and the
                // transaction's preallocated names while the handler runs. Both scopes are ended
                // explicitly before commit.
                using var outputNaming = OutputNamingContext.Begin(request, staged.StagingDirectory);
                using var outputRedirection = OutputPathRedirection.Begin(
                    request.OutputDirectory, staged.StagingDirectory, staged.PreallocatedNames);

                // MarkRunning adds its own entry to the job log, so the newest entry is published
                // rather than logged again.
                job.MarkRunning();
                PublishEntry(job.LogEntries[^1].ToString());

                // Runs the handler for the operation. Handler log lines go through AppendLine, and
                // every OCR quality record is appended to ocrQualityMetrics in the order the
                // handler reports it.
                resultFiles = new List<string>(await ExecuteOperationAsync(
                    request,
                    AppendLine,
                    ocrQualityMetrics.Add,
                    cancellationToken).ConfigureAwait(false));
                // Replaces each OCR metric with a copy that carries a source hash and an attempt
                // ID. The with expression leaves every other field unchanged.
                for (var qualityIndex = 0; qualityIndex < ocrQualityMetrics.Count; qualityIndex++)
                {
                    var metric = ocrQualityMetrics[qualityIndex];
                    ocrQualityMetrics[qualityIndex] =
                        metric with
                        {
                            SourceSha256 = inputFingerprints.FirstOrDefault(f => string.Equals(f.Path, Path.GetFullPath(metric.InputFile), StringComparison.OrdinalIgnoreCase))?.Sha256
                                           // Actual per-page OCR writes identical rerun bytes into a
                                           // sibling folder; every record must therefore keep its own
                                           // executed output identity.
                                           , AttemptId = request.PerPageOcrOptions == null
                                               ? Guid.NewGuid().ToString("N")
                                               : metric.AttemptId ?? Guid.NewGuid().ToString("N"),
                        };
                }
                // Runs on the staged paths. The tool path policy and the output validator both see
                // what the handler returned before anything is published.
                ConversionProgressContext.Report(ConversionPipelinePhase.Validating);
                ToolPathPolicy.DemandActualOutputs(request.Operation, resultFiles);
                var outputValidation = ConversionOutputValidator.Validate(request, resultFiles, AppendLine);
                // Only TIFF assembly computes a frame layout. Every other operation leaves
                // imageLayout null.
                var imageLayout = request.Operation == ConversionOperation.ImageTiffAssembly
                    ? ImageTiffAssemblyBuilder.Layout(request, cancellationToken) : null;
                // Collects animation details for each input when the GIF policy covers the
                // operation. When it does not, the break ends the loop on its first pass and
                // gifAnimations stays empty.
                foreach (var input in request.InputFiles)
                {
                    if (!GifInputPolicy.AppliesTo(request.Operation)) break;
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each input is opened and disposed within one pass of the loop. Inputs whose
                    // reader reports no animation info add nothing.
                    using var reader = ImageFrameReader.Open(input);
                    var animation = reader.AnimationInfo;
                    if (animation != null)
                        gifAnimations.Add(imageLayout == null
                            ? ImageFrameSelectionPolicy.Describe(animation, request.ImageFrameOrder)
                            : new GifAnimationInfo
                            {
                                InputFile = animation.InputFile,
                                CanvasWidth = animation.CanvasWidth, CanvasHeight = animation.CanvasHeight,
                                BackgroundPolicy = animation.BackgroundPolicy, Frames = animation.Frames,
                                ExportedFrameNumbers = imageLayout.Frames
                                    .Where(frame => string.Equals(Path.GetFullPath(frame.SourcePath), animation.InputFile,
                                        StringComparison.OrdinalIgnoreCase)).Select(frame => frame.FrameNumber).ToArray(),
                            });
                }
                // The second capture covers the same five policies in the same order, so the two
                // sequences can be compared element by element.
                var postInputFingerprints = ConversionInputFingerprint.Capture(
                    PdfWatermarkPolicy.Inputs(request)
                        .Concat(PerPageOcrPolicy.AuxiliaryInputs(request.PerPageOcrOptions))
                        .Concat(OcrUserWordsPolicy.Inputs(request))
                        .Concat(PdfAttachmentImporter.Inputs(request))
                        .Concat(ManualTableReviewStore.Inputs(request)));
                // SequenceEqual fails on any difference in count, order or element value. The
                // throw happens before Commit, so nothing is published.
                if (!inputFingerprints.SequenceEqual(postInputFingerprints))
                    throw new System.IO.IOException(
                        "An input file changed while conversion was running; staged outputs were rejected before commit.");
                // Both scopes end before committing, so the commit runs outside the staging
                // redirection. The using declarations dispose them again when the try block ends.
                outputRedirection.Dispose();
                outputNaming.Dispose();
                ConversionProgressContext.Report(ConversionPipelinePhase.Committing);
                // This is the last cancellation check. Once Commit starts, the token is not
                // consulted again in this method.
                cancellationToken.ThrowIfCancellationRequested();
                // The committed paths replace the staged paths in resultFiles. The validator runs
                // again on the published paths, and its result overwrites the pre-commit
                // validation.
                var committed = staged.Commit(resultFiles);
                resultFiles.Clear();
                resultFiles.AddRange(committed);
                outputValidation = ConversionOutputValidator.Validate(request, resultFiles, AppendLine);
                // The outputs are already committed at this point. A failure while saving review
                // history becomes a warning line and the result still reports success.
                if (ocrQualityMetrics.Count > 0)
                {
                    try
                    {
                        new OcrReviewStore().RegisterAttempts(ocrQualityMetrics, resultFiles);
                    }
                    catch (Exception historyException)
                    {
                        AppendLine("Warning: OCR conversion succeeded, but review history could not be saved: " +
                            historyException.Message);
                    }
                }
                // Marks the job succeeded with the committed paths and publishes that final entry
                // to the caller.
                job.MarkSucceeded(resultFiles);
                PublishEntry(job.LogEntries[^1].ToString());

                return new ConversionResult(true, resultFiles, logger, outputValidation, ocrQualityMetrics, gifAnimations);
            }
            catch (Exception exception)
            {
                // The job records the failure and its entry is published before the exception
                // leaves the method.
                job.MarkFailed(exception);
                PublishEntry(job.LogEntries[^1].ToString());
                // A staging move/delete can be temporarily blocked by anti-malware or a transient
                // file handle; such failures are reported as retryable when nothing was published.
                if (SafeTransientIOException.IsSharingViolation(exception)
                    && (!transactional || (transaction?.SafeToRetryAfterFailure ?? false)))
                    throw new SafeTransientIOException(exception.Message, exception.HResult, exception);
                // Any other exception, including a sharing violation after outputs may have been
                // published, is rethrown with its original stack.
                throw;
            }
        }

        /// <summary>
        /// Returns a single path. The MergePdf and ImagesToPdf entries in the handler table wrap
        /// such single results in a one-element array.
        /// </summary>
        private Task<string> ImagesToPdfAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            var outputPath = ReserveOutputFilePath(request, ImagePdfBuilder.GetOutputFileName(request));
            _imagePdfBuilder.Build(request, outputPath, log, cancellationToken);
            return Task.FromResult(outputPath);
        }

        /// <summary>
        /// Merging needs at least two inputs. Every input goes to the processor together with the
        /// one InputPassword.
        /// </summary>
        private Task<string> MergePdfAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            if (request.InputFiles.Count < 2) throw new InvalidOperationException("PDF merge needs at least two input files.");
            // Name choice in order. With no OutputFileName and no naming template, a local time
            // stamp to the second is used. With a template, the fixed name merged.pdf is used.
            // Otherwise the given name is used, with .pdf added when it lacks that extension: "Q3"
            // becomes "Q3.pdf" and "Q3.PDF" is kept.
            var fileName = string.IsNullOrWhiteSpace(request.OutputFileName)
                ? string.IsNullOrWhiteSpace(request.OutputNamingTemplate)
                    ? $"merged_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
                    : "merged.pdf"
                : EnsureExtension(request.OutputFileName ?? string.Empty, ".pdf");
            var outputPath = ReserveOutputFilePath(request, fileName);
            _pdfProcessor.Merge(request.InputFiles, outputPath, request.InputPassword, log, cancellationToken);
            return Task.FromResult(outputPath);
        }

        /// <summary>
        /// Splits each input into its own reserved folder. The returned list holds one folder per
        /// input, not the page files inside it.
        /// </summary>
        private Task<IReadOnlyList<string>> BurstPdfAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Splitting PDF", index, request.InputFiles.Count, input);
                var folder = ReserveOutputDirectoryPath(request, PathHelpers.SafeFileStem(input) + "_pages");
                PdfSplitProcessor.Split(input, folder, request.InputPassword, request.PdfSplitOptions, log, cancellationToken);
                outputs.Add(folder);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// The page range is required and is checked once, before any input is processed.
        /// </summary>
        private Task<IReadOnlyList<string>> ExtractPagesAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(request.PageRange))
                throw new InvalidOperationException("Page range is required for PDF extract.");
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Extracting PDF pages", index, request.InputFiles.Count, input);
                // The range is built into the file name. For "1-3, 5" the normalizer gives
                // "1_3__5", so input report.pdf yields report_pages_1_3__5.pdf. The null
                // coalescing only satisfies nullability, because blank ranges were rejected above.
                var output = ReserveOutputFilePath(
                    request,
                    PathHelpers.SafeFileStem(input) + "_pages_" + NormalizePageRangeForName(request.PageRange ?? string.Empty) + ".pdf");
                _pdfProcessor.ExtractPages(input, output, request.PageRange ?? string.Empty, request.InputPassword, log, cancellationToken);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// At least one of the owner and user passwords must be non-blank. Both are passed on as
        /// given, so one may be null.
        /// </summary>
        private Task<IReadOnlyList<string>> EncryptPdfAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(request.OwnerPassword) && string.IsNullOrWhiteSpace(request.UserPassword))
                throw new InvalidOperationException("Owner password or user password is required for PDF encrypt.");
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Encrypting PDF", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_encrypted.pdf");
                _pdfProcessor.Encrypt(input, output, request.InputPassword, request.OwnerPassword, request.UserPassword, log, cancellationToken);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Writes a decrypted copy of each input using InputPassword, keeping the input order in
        /// the returned list.
        /// </summary>
        private Task<IReadOnlyList<string>> DecryptPdfAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Decrypting PDF", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_decrypted.pdf");
                _pdfProcessor.Decrypt(input, output, request.InputPassword, log, cancellationToken);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// The image engine status is checked again for each file. When the engine is unavailable,
        /// the legacy raster backend and the tool runner compress the file. Otherwise the
        /// in-process compressor applies JPEG quality, DPI, grayscale and page range. In both cases
        /// the path the backend returns is recorded.
        /// </summary>
        private async Task<IReadOnlyList<string>> CompressPdfAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Compressing PDF", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_compressed.pdf");
                if (!PdfImageEngineSupport.GetStatus().IsAvailable)
                    outputs.Add(await new LegacyPdfRasterBackend(_toolRunner).CompressAsync(request, input, output, log, cancellationToken).ConfigureAwait(false));
                else
                    outputs.Add(_pdfRasterCompressor.Compress(input, output, request.PageRange, request.InputPassword,
                        request.JpegQuality, request.PdfImageDpi, request.ImageGrayscale, log, cancellationToken));
            }

            return outputs;
        }

        /// <summary>
        /// Writes an optimized copy of each input, restricted to PageRange when one is given.
        /// </summary>
        private Task<IReadOnlyList<string>> OptimizePdfAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Optimizing PDF", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_optimized.pdf");
                _pdfProcessor.Optimize(input, output, request.PageRange, request.InputPassword, log, cancellationToken);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Records the path RemoveBlankPages returns rather than the reserved path.
        /// </summary>
        private Task<IReadOnlyList<string>> CleanPdfPagesAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Cleaning PDF pages", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_cleaned.pdf");
                outputs.Add(_pdfPageCleaner.RemoveBlankPages(input, output, request.PageRange, request.InputPassword, log, cancellationToken));
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Each input gets its own reserved _images folder. The individual image paths the
        /// extractor returns are added to the result, not the folder itself.
        /// </summary>
        private Task<IReadOnlyList<string>> ExtractPdfImagesAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Extracting PDF embedded images", index, request.InputFiles.Count, input);
                var folder = ReserveOutputDirectoryPath(request, PathHelpers.SafeFileStem(input) + "_images");
                outputs.AddRange(_pdfEmbeddedImageExtractor.ExtractImages(input, folder, request.PageRange, request.InputPassword, log, cancellationToken));
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Writes both a CSV and an XLSX path for each input. With manual table options, the manual
        /// extractor writes both reserved files. Otherwise the automatic extractor, which may use
        /// OCR, decides which paths it returns and may report quality metrics.
        /// </summary>
        private async Task<IReadOnlyList<string>> ExtractPdfTablesAsync(ConversionRequest request, Action<string> log, Action<OcrQualityMetrics> reportOcrQuality, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Extracting PDF tables", index, request.InputFiles.Count, input);
                // Both names are reserved before the branch is chosen, so the two files share one
                // stem even when the naming policy adjusts names.
                var csvPath = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_tables.csv");
                var xlsxPath = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_tables.xlsx");
                if (request.PdfManualTableOptions != null)
                {
                    // Derives a single-input request from the task spec so the manual extractor
                    // sees only this file. The literal arguments are passed through unchanged.
                    var manualRequest = ConversionTaskSpec.FromRequest(request, false, 1, false, false, true, null, true, true, 0, 0)
                        .ToRequest(new[] { input }, null, null);
                    PdfManualTableExtractor.Write(manualRequest, xlsxPath, csvPath, log, cancellationToken);
                    outputs.Add(csvPath);
                    outputs.Add(xlsxPath);
                }
                else
                {
                    var extraction = await _pdfTableExtractor.ExtractAsync(input, csvPath, xlsxPath, request.PageRange,
                        request.InputPassword, request.OcrLanguage, request.ToolsDirectory, request.PdfImageDpi,
                        request.OcrEnginePreference, request.OcrPreprocessingMode, request.OcrQualityPolicy,
                        request.OcrMinimumMeanConfidence, log, cancellationToken).ConfigureAwait(false);
                    outputs.AddRange(extraction.OutputPaths);
                    // Only the automatic extractor can yield OCR metrics, and only a non-null
                    // record is reported.
                    if (extraction.OcrQualityMetrics != null) reportOcrQuality(extraction.OcrQualityMetrics);
                }
            }

            return outputs;
        }

        /// <summary>
        /// Native text is extracted first. OCR is attempted only for inputs where some page has no
        /// text, and the path returned by native extraction is always the one recorded.
        /// </summary>
        private async Task<IReadOnlyList<string>> PdfToTextAsync(ConversionRequest request, Action<string> log, Action<OcrQualityMetrics> reportOcrQuality, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Extracting PDF text", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + ".txt");
                var extraction = _pdfTextExtractor.ExtractToTextFileWithStats(input, output, request.PageRange, request.InputPassword, log, cancellationToken);
                if (extraction.HasPagesWithoutText)
                {
                    // Lists the page numbers without text, joined by commas. For example, pages 2
                    // and 5 without text give "2,5".
                    var missingPages = string.Join(",", extraction.Pages.Where(page => !page.HasText).Select(page => page.PageNumber));
                    var imageEngine = PdfImageEngineSupport.GetStatus();
                    // Fallback choice. If the image engine and OCR are both available, OCR runs
                    // and native text is kept on the other pages. If the engine is missing, the
                    // Win7 fallback is used when it is available; otherwise the engine's details
                    // are logged. If the engine is present but OCR is not, a skip message is
                    // logged.
                    if (imageEngine.IsAvailable && PdfOcrTextExtractor.IsAvailable(request.OcrLanguage, request.ToolsDirectory))
                    {
                        log("No extractable PDF text found on page(s): " + missingPages +
                            ". Running configured OCR fallback and preserving native text on other pages.");
                        var ocr = await _pdfOcrTextExtractor.ExtractWithNativeTextFallbackAsync(input, output, extraction.Pages,
                            request.InputPassword, request.OcrLanguage, request.ToolsDirectory, request.PdfImageDpi,
                            request.OcrEnginePreference, request.OcrPreprocessingMode, request.OcrQualityPolicy,
                            request.OcrMinimumMeanConfidence, log, cancellationToken).ConfigureAwait(false);
                        reportOcrQuality(ocr.QualityMetrics);
                    }
                    else if (!imageEngine.IsAvailable && Win7PdfOcrFallback.IsAvailable(request))
                    {
                        var ocr = await new Win7PdfOcrFallback(_toolRunner).ConvertAsync(request, input, output, log, cancellationToken, extraction.Pages).ConfigureAwait(false);
                        reportOcrQuality(ocr.QualityMetrics);
                    }
                    else if (!imageEngine.IsAvailable)
                    {
                        log("No extractable PDF text found on page(s): " + missingPages + ". OCR fallback was skipped: " + imageEngine.Details);
                    }
                    else
                    {
                        log("No extractable PDF text found on page(s): " + missingPages +
                            ". OCR fallback was skipped because neither Windows OCR nor external Tesseract OCR is available.");
                    }
                }
                outputs.Add(extraction.OutputPath);
            }

            return outputs;
        }

        /// <summary>
        /// Detects capability from the application base directory and the tools directory. The
        /// three OCR policy checks run before the operation's own unavailability reason is thrown,
        /// so their errors take precedence. PerPageOcrAsync calls this again for every page
        /// request.
        /// </summary>
        private static void EnsureRuntimeCapability(ConversionRequest request)
        {
            var report = new CapabilityDetector().Detect(AppDomain.CurrentDomain.BaseDirectory, request.ToolsDirectory);
            var reason = report.GetUnavailableReason(request.Operation);
            PerPageOcrPolicy.ValidateRotationRuntime(request, report.IsAvailable("PDFtoImage"));
            OcrRecognitionRegionPolicy.ValidateRuntime(request, report.IsAvailable("PDFtoImage"));
            OcrRegionSegmentationPolicy.ValidateRuntime(request);
            if (reason != null) throw new InvalidOperationException(reason);
        }

        /// <summary>
        /// Serves both image OCR operations. The operation selects the suffix: _searchable.pdf for
        /// the searchable PDF operation, _ocr.txt for everything else. One processor instance is
        /// shared by all inputs of the request.
        /// </summary>
        private async Task<IReadOnlyList<string>> ImageOcrAsync(ConversionRequest request, Action<string> log, Action<OcrQualityMetrics> reportOcrQuality, CancellationToken cancellationToken)
        {
            var processor = new ImageOcrProcessor(_toolRunner);
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var searchable = request.Operation == ConversionOperation.ImageOcrSearchablePdf;
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + (searchable ? "_searchable.pdf" : "_ocr.txt"));
                // The processor receives the whole request together with this input. The path it
                // returns is the one recorded, and its quality metrics are always reported.
                var result = await processor.ConvertAsync(input, output, request, log, cancellationToken).ConfigureAwait(false);
                outputs.Add(result.OutputPath);
                reportOcrQuality(result.QualityMetrics);
            }

            return outputs;
        }

        /// <summary>
        /// With per-page options the whole request goes to PerPageOcrAsync, which calls back into
        /// this method for each page. The page requests it passes back must carry no
        /// PerPageOcrOptions, or this branch would be taken again.
        /// </summary>
        private async Task<IReadOnlyList<string>> PdfOcrTextAsync(ConversionRequest request, Action<string> log, Action<OcrQualityMetrics> reportOcrQuality, CancellationToken cancellationToken)
        {
            if (request.PerPageOcrOptions != null)
                return await PerPageOcrAsync(request, log, reportOcrQuality, cancellationToken).ConfigureAwait(false);
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "OCR PDF text", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_ocr.txt");
                OcrConversionOutput result;
                // The Win7 fallback is used only when the image engine is unavailable and the
                // fallback reports it can run. In every other case the standard OCR extractor is
                // called, even when the image engine is missing.
                if (!PdfImageEngineSupport.GetStatus().IsAvailable && Win7PdfOcrFallback.IsAvailable(request))
                    result = await new Win7PdfOcrFallback(_toolRunner).ConvertAsync(request, input, output, log, cancellationToken, null).ConfigureAwait(false);
                else
                    result = await _pdfOcrTextExtractor.ExtractWithQualityAsync(input, output, request.PageRange,
                        request.InputPassword, request.OcrLanguage, request.ToolsDirectory, request.PdfImageDpi,
                        request.OcrEnginePreference, request.OcrPreprocessingMode, request.OcrQualityPolicy,
                        request.OcrMinimumMeanConfidence, log, cancellationToken).ConfigureAwait(false);
                outputs.Add(result.OutputPath);
                reportOcrQuality(result.QualityMetrics);
            }

            return outputs;
        }

        /// <summary>
        /// Follows the same per-page and fallback rules as PdfOcrTextAsync. The searchable builder
        /// additionally takes JPEG quality, OCR PDF mode and the blank-page policy.
        /// </summary>
        private async Task<IReadOnlyList<string>> PdfOcrSearchablePdfAsync(ConversionRequest request, Action<string> log, Action<OcrQualityMetrics> reportOcrQuality, CancellationToken cancellationToken)
        {
            if (request.PerPageOcrOptions != null)
                return await PerPageOcrAsync(request, log, reportOcrQuality, cancellationToken).ConfigureAwait(false);
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Building OCR searchable PDF", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_searchable.pdf");
                OcrConversionOutput result;
                if (!PdfImageEngineSupport.GetStatus().IsAvailable && Win7PdfOcrFallback.IsAvailable(request))
                    result = await new Win7PdfOcrFallback(_toolRunner).ConvertAsync(request, input, output, log, cancellationToken, null).ConfigureAwait(false);
                else
                    result = await _pdfSearchableOcrBuilder.BuildWithQualityAsync(input, output, request.PageRange,
                        request.InputPassword, request.OcrLanguage, request.ToolsDirectory, request.PdfImageDpi,
                        request.JpegQuality, request.OcrEnginePreference, request.OcrPreprocessingMode, request.OcrPdfMode,
                        request.OcrBlankPagePolicy, request.OcrQualityPolicy, request.OcrMinimumMeanConfidence,
                        log, cancellationToken).ConfigureAwait(false);
                outputs.Add(result.OutputPath);
                reportOcrQuality(result.QualityMetrics);
            }

            return outputs;
        }

        /// <summary>
        /// Has no per-page branch and no Win7 fallback; every input goes through the OCR DOCX
        /// exporter with the layout, formatting and image options.
        /// </summary>
        private async Task<IReadOnlyList<string>> PdfOcrDocxAsync(ConversionRequest request, Action<string> log, Action<OcrQualityMetrics> reportOcrQuality, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Building OCR Word DOCX", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_ocr.docx");
                var result = await _pdfOcrDocxExporter.ExportAsync(input, output, request.PageRange, request.InputPassword,
                    request.DocxLayoutMode, request.OcrLanguage, request.ToolsDirectory, request.PdfImageDpi,
                    request.OcrEnginePreference, request.OcrPreprocessingMode, request.OcrBlankPagePolicy,
                    request.OcrQualityPolicy, request.OcrMinimumMeanConfidence, log, cancellationToken,
                    request.DocxFormattingOptions, request.DocxImageOptions).ConfigureAwait(false);
                outputs.Add(result.OutputPath);
                reportOcrQuality(result.QualityMetrics);
            }

            return outputs;
        }

        /// <summary>
        /// Applies PdfRotationDegrees to the pages selected by PageRange in each input.
        /// </summary>
        private Task<IReadOnlyList<string>> RotatePdfPagesAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Rotating PDF pages", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_rotated.pdf");
                _pdfProcessor.RotatePages(input, output, request.PageRange, request.PdfRotationDegrees, request.InputPassword, log, cancellationToken);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// The range is required before any work. It is forwarded unchanged to the processor, which
        /// decides which pages to drop.
        /// </summary>
        private Task<IReadOnlyList<string>> DeletePdfPagesAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(request.PageRange))
                throw new InvalidOperationException("Page range is required for PDF delete pages.");
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Deleting PDF pages", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_deleted.pdf");
                _pdfProcessor.DeletePages(input, output, request.PageRange ?? string.Empty, request.InputPassword, log, cancellationToken);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Configured watermark options take precedence over plain text. Plain WatermarkText is
        /// required only when no options object is set.
        /// </summary>
        private Task<IReadOnlyList<string>> WatermarkPdfAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            if (request.PdfWatermarkOptions == null && string.IsNullOrWhiteSpace(request.WatermarkText))
                throw new InvalidOperationException("Watermark text is required for PDF watermark.");
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Adding PDF watermark", index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_watermarked.pdf");
                if (request.PdfWatermarkOptions != null)
                    PdfConfiguredWatermarkWriter.Write(request, input, output, log, cancellationToken);
                else
                    _pdfProcessor.AddWatermark(input, output, request.PageRange, request.WatermarkText ?? string.Empty,
                        request.InputPassword, log, cancellationToken);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Also used by ComparePdfAsync with a one-page request. Each input gets a folder named
        /// from its stem, the format and _pages, for example report_png_pages. The image engine is
        /// checked per input, and the legacy raster backend handles rendering when the engine is
        /// unavailable.
        /// </summary>
        private async Task<IReadOnlyList<string>> PdfToImagesAsync(ConversionRequest request, PdfImageFormat format, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Rendering PDF images", index, request.InputFiles.Count, input);
                var suffix = format == PdfImageFormat.Png ? "png" : "jpg";
                var folder = ReserveOutputDirectoryPath(request, PathHelpers.SafeFileStem(input) + "_" + suffix + "_pages");
                if (!PdfImageEngineSupport.GetStatus().IsAvailable)
                    outputs.AddRange(await new LegacyPdfRasterBackend(_toolRunner).RenderAsync(request, input, folder, format, log, cancellationToken).ConfigureAwait(false));
                else
                    outputs.AddRange(_pdfImageRenderer.RenderToImages(input, folder, format, request.PageRange,
                        request.InputPassword, request.JpegQuality, request.PdfImageDpi, request.ImageGrayscale,
                        request.ImageFileNamePattern, log, cancellationToken));
            }

            return outputs;
        }

        /// <summary>
        /// Only ".docx", ignoring case, selects Word export. Any other extension goes to XLSX
        /// export. With manual table options, the manual extractor writes the reserved file for
        /// either format, and no CSV is requested.
        /// </summary>
        private IReadOnlyList<string> ConvertPdfToEditableDocuments(ConversionRequest request, string extension, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            var word = string.Equals(extension, ".docx", StringComparison.OrdinalIgnoreCase);
            var label = word ? "DOCX" : "XLSX";
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Converting PDF to " + label, index, request.InputFiles.Count, input);
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + extension);
                if (request.PdfManualTableOptions != null)
                {
                    var manualRequest = ConversionTaskSpec.FromRequest(request, false, 1, false, false, true, null, true, true, 0, 0)
                        .ToRequest(new[] { input }, null, null);
                    PdfManualTableExtractor.Write(manualRequest, output, null, log, cancellationToken);
                    outputs.Add(output);
                }
                else
                {
                    // DOCX export also receives the reading, formatting and image options. XLSX
                    // export receives only the page range and password.
                    outputs.Add(word
                        ? _pdfEditableDocumentExporter.ExportToDocx(input, output, request.PageRange, request.InputPassword,
                            request.DocxLayoutMode, log, cancellationToken, request.PdfDocxReadingOptions,
                            request.DocxFormattingOptions, request.DocxImageOptions)
                        : _pdfEditableDocumentExporter.ExportToXlsx(input, output, request.PageRange, request.InputPassword, log, cancellationToken));
                }
            }

            return outputs;
        }

        /// <summary>
        /// Runs the external p2s.exe from ToolsDirectory once per input. For password-protected
        /// input, a decrypted copy is written to a private temporary directory. That directory is
        /// disposed at the end of each loop pass, after the tool has run.
        /// </summary>
        private async Task<IReadOnlyList<string>> PdfToSwfAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            var p2sPath = Path.Combine(request.ToolsDirectory, "p2s.exe");
            for (var index = 0; index < request.InputFiles.Count; index++)
            {
                var input = request.InputFiles[index];
                cancellationToken.ThrowIfCancellationRequested();
                LogFileProgress(log, "Converting PDF to SWF", index, request.InputFiles.Count, input);
                // When no InputPassword is given, no temporary directory is created and the tool
                // reads the original input.
                using var secureToolInput = string.IsNullOrWhiteSpace(request.InputPassword)
                    ? null
                    : SecureTemporaryDirectory.Create("swf-decrypted");
                var toolInput = input;
                if (secureToolInput != null)
                {
                    toolInput = secureToolInput.GetPath("input-decrypted.pdf");
                    log("Preparing a private temporary PDF for the legacy SWF tool.");
                    _pdfProcessor.Decrypt(input, toolInput, request.InputPassword, log, cancellationToken);
                }
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + ".swf");
                // Builds the tool's arguments in order: input path, -o output, -j quality. Quality
                // is clamped to 0 through 100, so 120 is passed as "100".
                var arguments = new List<string>
                {
                    toolInput, "-o", output, "-j", PlatformCompatibility.Clamp(request.JpegQuality, 0, 100).ToString(),
                };
                // The page range is passed with -p only when it is non-blank, trimmed of
                // surrounding spaces.
                if (!string.IsNullOrWhiteSpace(request.PageRange))
                {
                    arguments.Add("-p");
                    arguments.Add((request.PageRange ?? string.Empty).Trim());
                }
                log("Running p2s.exe for " + Path.GetFileName(input) + ".");
                // The tool runs with OutputDirectory as its working directory. Its output is
                // logged with the request's secrets masked, and a failed run throws through
                // EnsureToolSucceeded before the output is recorded.
                var result = await _toolRunner.RunAsync(p2sPath, arguments, request.OutputDirectory, cancellationToken, null).ConfigureAwait(false);
                var secrets = ExternalToolLogHelper.GetRequestSecrets(request);
                ExternalToolLogHelper.LogToolOutput(result, log, secrets);
                ExternalToolLogHelper.EnsureToolSucceeded(result, "p2s.exe", secrets);
                outputs.Add(output);
            }

            return outputs;
        }

        /// <summary>
        /// Unlike the PDF handlers, this passes the whole input list and the output directory to
        /// the transcoder in a single call. The transcoder applies the output policy, transform
        /// options, frame order and JPEG target options.
        /// </summary>
        private IReadOnlyList<string> ConvertImages(ConversionRequest request, ImageOutputFormat outputFormat, Action<string> log, CancellationToken cancellationToken)
        {
            log($"Transcoding {request.InputFiles.Count} image file(s) to {outputFormat}.");
            return _imageTranscoder.Transcode(request.InputFiles, request.OutputDirectory, outputFormat, request.JpegQuality,
                request.OutputPolicy, log, cancellationToken, request.ImageTransformOptions, request.ImageFrameOrder,
                request.ImageJpegTargetOptions);
        }

        /// <summary>
        /// Converts the zero-based index for display; index 0 of 3 for a.pdf logs "… file 1/3:
        /// a.pdf.".
        /// </summary>
        private static void LogFileProgress(Action<string> log, string action, int zeroBasedIndex, int total, string input) =>
            log($"{action} file {zeroBasedIndex + 1}/{total}: {Path.GetFileName(input)}.");

        /// <summary>
        /// All single-file outputs in this class are reserved through this helper, so they follow
        /// the request's OutputDirectory and OutputPolicy.
        /// </summary>
        private static string ReserveOutputFilePath(ConversionRequest request, string fileName) =>
            PathHelpers.ReserveOutputFilePath(request.OutputDirectory, fileName, request.OutputPolicy);

        private static string ReserveOutputDirectoryPath(ConversionRequest request, string folderName) =>
            PathHelpers.ReserveOutputDirectoryPath(request.OutputDirectory, folderName, request.OutputPolicy);

        /// <summary>
        /// Compares the extension without regard to case. "out.PDF" is kept as it is, while
        /// "out.txt" becomes "out.txt.pdf".
        /// </summary>
        private static string EnsureExtension(string fileName, string extension) =>
            string.Equals(Path.GetExtension(fileName), extension, StringComparison.OrdinalIgnoreCase)
                ? fileName
                : fileName + extension;

        /// <summary>
        /// Turns a page range into a fragment for a file name by mapping commas, hyphens and spaces
        /// to underscores after trimming. A range that is blank after trimming becomes "range".
        /// </summary>
        private static string NormalizePageRangeForName(string pageRange)
        {
            var normalized = pageRange.Trim().Replace(',', '_').Replace('-', '_').Replace(' ', '_');
            return string.IsNullOrWhiteSpace(normalized) ? "range" : normalized;
        }

        /// <summary>
        /// Single throws InvalidOperationException unless exactly one input is given. The flattener
        /// reads its source from the request itself, and this method supplies only the output path.
        /// </summary>
        private Task<IReadOnlyList<string>> FlattenPdfFormsAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var input = request.InputFiles.Single();
            var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_flattened.pdf");
            PdfFormFlattener.Write(request, output, log, token);
            return Task.FromResult<IReadOnlyList<string>>(new[] { output });
        }

        /// <summary>
        /// Like flattening, requires exactly one input. The annotation writer gets the whole
        /// request plus the reserved output path.
        /// </summary>
        private Task<IReadOnlyList<string>> AddPdfAnnotationsAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(request.InputFiles.Single()) + "_annotated.pdf");
            PdfAnnotationWriter.Write(request, output, log, token);
            return Task.FromResult<IReadOnlyList<string>>(new[] { output });
        }

        /// <summary>
        /// Requires exactly one input. The form filler reads field values from the request and
        /// writes to the reserved _filled.pdf path.
        /// </summary>
        private Task<IReadOnlyList<string>> FillPdfFormAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var input = request.InputFiles.Single();
            var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_filled.pdf");
            PdfFormFiller.Write(request, output, log, token);
            return Task.FromResult<IReadOnlyList<string>>(new[] { output });
        }

        /// <summary>
        /// Index initializers and the loops below both use the dictionary indexer, so a repeated
        /// operation key overwrites the earlier handler instead of throwing. Handlers that report
        /// OCR quality are stored directly. All others are adapted with WithoutOcrQuality or with
        /// lambdas that ignore the metrics callback.
        /// </summary>
        private IReadOnlyDictionary<ConversionOperation, ConversionOperationHandler> CreateOperationHandlers()
        {
            var handlers = new Dictionary<ConversionOperation, ConversionOperationHandler>
            {
                [ConversionOperation.MergePdf] = async (request, log, _, token) =>
                    new[] { await MergePdfAsync(request, log, token).ConfigureAwait(false) },
                [ConversionOperation.ImagesToPdf] = async (request, log, _, token) =>
                    new[] { await ImagesToPdfAsync(request, log, token).ConfigureAwait(false) },
                [ConversionOperation.BurstPdf] = WithoutOcrQuality(BurstPdfAsync),
                [ConversionOperation.ExtractPages] = WithoutOcrQuality(ExtractPagesAsync),
                [ConversionOperation.ComparePdf] = WithoutOcrQuality(ComparePdfAsync),
                [ConversionOperation.NUpPdf] = WithoutOcrQuality(NUpPdfAsync),
                [ConversionOperation.CropPdfMargins] = WithoutOcrQuality(CropPdfMarginsAsync),
                [ConversionOperation.EditPdfBookmarks] = WithoutOcrQuality(EditPdfBookmarksAsync),
                [ConversionOperation.EditPdfMetadata] = WithoutOcrQuality(EditPdfMetadataAsync),
                [ConversionOperation.ImportPdfAttachments] = WithoutOcrQuality(ImportPdfAttachmentsAsync),
                [ConversionOperation.PdfRegionToPng] = WithoutOcrQuality(PdfRegionImagesAsync),
                [ConversionOperation.PdfRegionToJpg] = WithoutOcrQuality(PdfRegionImagesAsync),
                [ConversionOperation.PdfToTiff] = WithoutOcrQuality(PdfToTiffAsync),
                [ConversionOperation.FlattenPdfForms] = WithoutOcrQuality(FlattenPdfFormsAsync),
                [ConversionOperation.AddPdfAnnotations] = WithoutOcrQuality(AddPdfAnnotationsAsync),
                [ConversionOperation.FillPdfForm] = WithoutOcrQuality(FillPdfFormAsync),
                [ConversionOperation.RasterRedactPdf] = WithoutOcrQuality(RasterRedactPdfAsync),
                [ConversionOperation.NumberPdfPages] = WithoutOcrQuality(NumberPdfPagesAsync),
                [ConversionOperation.ComposePdfPages] = WithoutOcrQuality(ComposePdfPagesAsync),
                [ConversionOperation.OrganizePdfPages] = WithoutOcrQuality(OrganizePdfPagesAsync),
                [ConversionOperation.EncryptPdf] = WithoutOcrQuality(EncryptPdfAsync),
                [ConversionOperation.DecryptPdf] = WithoutOcrQuality(DecryptPdfAsync),
                [ConversionOperation.CompressPdf] = WithoutOcrQuality(CompressPdfAsync),
                [ConversionOperation.OptimizePdf] = WithoutOcrQuality(OptimizePdfAsync),
                [ConversionOperation.CleanPdfPages] = WithoutOcrQuality(CleanPdfPagesAsync),
                [ConversionOperation.CreatePdfTableOfContents] = WithoutOcrQuality(CreatePdfTableOfContentsAsync),
                [ConversionOperation.EditPdfPageLabels] = WithoutOcrQuality(EditPdfPageLabelsAsync),
                [ConversionOperation.ExtractPdfAttachments] = WithoutOcrQuality(ExtractPdfAttachmentsAsync),
                [ConversionOperation.ExtractPdfImages] = WithoutOcrQuality(ExtractPdfImagesAsync),
                [ConversionOperation.ExtractPdfTables] = ExtractPdfTablesAsync,
                [ConversionOperation.RotatePdfPages] = WithoutOcrQuality(RotatePdfPagesAsync),
                [ConversionOperation.DeletePdfPages] = WithoutOcrQuality(DeletePdfPagesAsync),
                [ConversionOperation.WatermarkPdf] = WithoutOcrQuality(WatermarkPdfAsync),
                [ConversionOperation.PdfToPng] = (request, log, _, token) =>
                    PdfToImagesAsync(request, PdfImageFormat.Png, log, token),
                [ConversionOperation.PdfToJpg] = (request, log, _, token) =>
                    PdfToImagesAsync(request, PdfImageFormat.Jpeg, log, token),
                [ConversionOperation.PdfToText] = PdfToTextAsync,
                [ConversionOperation.PdfOcrText] = PdfOcrTextAsync,
                [ConversionOperation.PdfOcrSearchablePdf] = PdfOcrSearchablePdfAsync,
                [ConversionOperation.PdfOcrDocx] = PdfOcrDocxAsync,
                [ConversionOperation.ImageOcrText] = ImageOcrAsync,
                [ConversionOperation.ImageOcrSearchablePdf] = ImageOcrAsync,
                [ConversionOperation.PdfToDocx] = (request, log, _, token) =>
                    Task.FromResult(ConvertPdfToEditableDocuments(request, ".docx", log, token)),
                [ConversionOperation.PdfToLegacyDoc] = WithoutOcrQuality(ConvertPdfToLegacyWordAsync),
                [ConversionOperation.PdfToXlsx] = (request, log, _, token) =>
                    Task.FromResult(ConvertPdfToEditableDocuments(request, ".xlsx", log, token)),
                [ConversionOperation.PdfToSwf] = WithoutOcrQuality(PdfToSwfAsync),
                [ConversionOperation.ImageTiffAssembly] = (request, log, _, token) =>
                    Task.FromResult(ImageTiffAssemblyBuilder.Build(request, log, token)),
                [ConversionOperation.ImagesStitchPng] = (request, log, _, token) =>
                    Task.FromResult(ImageStitchBuilder.Build(request, log, token)),
                [ConversionOperation.ImagesStitchJpeg] = (request, log, _, token) =>
                    Task.FromResult(ImageStitchBuilder.Build(request, log, token)),
                [ConversionOperation.ImagesContactSheetPng] = (request, log, _, token) =>
                    Task.FromResult(ImageContactSheetBuilder.Build(request, log, token)),
                [ConversionOperation.ImagesContactSheetJpeg] = (request, log, _, token) =>
                    Task.FromResult(ImageContactSheetBuilder.Build(request, log, token)),
                [ConversionOperation.ImageToPng] = (request, log, _, token) =>
                    Task.FromResult(ConvertImages(request, ImageOutputFormat.Png, log, token)),
                [ConversionOperation.ImageToJpg] = (request, log, _, token) =>
                    Task.FromResult(ConvertImages(request, ImageOutputFormat.Jpeg, log, token)),
                [ConversionOperation.ImageToBmp] = (request, log, _, token) =>
                    Task.FromResult(ConvertImages(request, ImageOutputFormat.Bmp, log, token)),
                [ConversionOperation.ImageToTiff] = (request, log, _, token) =>
                    Task.FromResult(ConvertImages(request, ImageOutputFormat.Tiff, log, token)),
                [ConversionOperation.WordToPdf] = WithoutOcrQuality(ConvertOfficeAsync),
                [ConversionOperation.ExcelToPdf] = WithoutOcrQuality(ConvertOfficeAsync),
                [ConversionOperation.PowerPointToPdf] = WithoutOcrQuality(ConvertOfficeAsync),
                [ConversionOperation.WordToHtml] = WithoutOcrQuality(ConvertOfficeAsync),
                [ConversionOperation.ExcelToHtml] = WithoutOcrQuality(ConvertOfficeAsync),
            };
            // These Office text and RTF operations share the generic Office handler, as the five
            // Office entries above do.
            foreach (var operation in new[]
                     {
                         ConversionOperation.PowerPointToText, ConversionOperation.PowerPointNotesToText, ConversionOperation.ExcelToRtf,
                         ConversionOperation.PowerPointToRtf, ConversionOperation.WordToRtf, ConversionOperation.ExcelToText,
                         ConversionOperation.WordToTxt,
                     })
                handlers[operation] = WithoutOcrQuality(ConvertOfficeAsync);
            // Binary Word and Excel output from PDF first exports OpenXML, then converts that file
            // through the Office converter.
            handlers[ConversionOperation.PdfToDoc] = WithoutOcrQuality(ConvertPdfToBinaryOfficeAsync);
            handlers[ConversionOperation.PdfToXls] = WithoutOcrQuality(ConvertPdfToBinaryOfficeAsync);
            // Every operation the policy lists as an Office-to-image operation is routed through
            // the render pipeline in ConvertOfficeToImagesAsync.
            foreach (var operation in LegacyOfficeFormatPolicy.ImageOperations)
                handlers[operation] = WithoutOcrQuality(ConvertOfficeToImagesAsync);
            return handlers;
        }

        /// <summary>
        /// Not async. An unsupported operation throws while ConvertAsync makes the call, which is
        /// inside its try block, so the job is still marked failed.
        /// </summary>
        private Task<IReadOnlyList<string>> ExecuteOperationAsync(ConversionRequest request, Action<string> log, Action<OcrQualityMetrics> reportOcrQuality, CancellationToken cancellationToken) =>
            _operationHandlers.TryGetValue(request.Operation, out var handler)
                ? handler(request, log, reportOcrQuality, cancellationToken)
                : throw new NotSupportedException($"Unsupported operation: {request.Operation}");

        /// <summary>
        /// Shared signature for all handlers. The second callback receives each OCR quality record
        /// a handler produces.
        /// </summary>
        private delegate Task<IReadOnlyList<string>> ConversionOperationHandler(
            ConversionRequest request,
            Action<string> log,
            Action<OcrQualityMetrics> reportOcrQuality,
            CancellationToken cancellationToken);

        /// <summary>
        /// Adapts a handler that has no use for OCR metrics; the reporting callback is dropped.
        /// </summary>
        private static ConversionOperationHandler WithoutOcrQuality(
            Func<ConversionRequest, Action<string>, CancellationToken, Task<IReadOnlyList<string>>> handler) =>
            (request, log, _, cancellationToken) => handler(request, log, cancellationToken);

        private Task<IReadOnlyList<string>> ConvertOfficeAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken) =>
            _officeComConverter.ConvertAsync(request, log, cancellationToken);

        /// <summary>
        /// Creates a new legacy Word backend for each input. The reserved .doc path is recorded,
        /// not any value the backend returns.
        /// </summary>
        private async Task<IReadOnlyList<string>> ConvertPdfToLegacyWordAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + ".doc");
                await new LegacyPdfWordBackend(_toolRunner).ConvertAsync(request, input, output, log, cancellationToken).ConfigureAwait(false);
                outputs.Add(output);
            }
            return outputs;
        }

        /// <summary>
        /// For each input, a DOCX or XLSX is written into a temporary directory, then converted by
        /// the Office converter with the same operation into the real output directory. The derived
        /// request carries no password. The temporary directory is disposed at the end of each
        /// pass.
        /// </summary>
        private async Task<IReadOnlyList<string>> ConvertPdfToBinaryOfficeAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                token.ThrowIfCancellationRequested();
                using var temporary = SecureTemporaryDirectory.Create("binary-office");
                var word = request.Operation == ConversionOperation.PdfToDoc;
                var openXml = Path.Combine(temporary.Path, PathHelpers.SafeFileStem(input) + (word ? ".docx" : ".xlsx"));
                if (word)
                    _pdfEditableDocumentExporter.ExportToDocx(input, openXml, request.PageRange, request.InputPassword,
                        request.DocxLayoutMode, log, token);
                else
                    _pdfEditableDocumentExporter.ExportToXlsx(input, openXml, request.PageRange, request.InputPassword, log, token);
                var convert = PipelineRequest(request, request.Operation, openXml, request.OutputDirectory, request.OutputPolicy);
                outputs.AddRange(await _officeComConverter.ConvertAsync(convert, log, token).ConfigureAwait(false));
            }
            return outputs;
        }

        /// <summary>
        /// For each input, Office renders a PDF into a temporary directory, and that PDF is turned
        /// into page images in a reserved folder named after the image suffix. JPG renders JPEG and
        /// other suffixes render PNG. BMP is rendered as PNG inside the temporary directory and
        /// then transcoded to BMP in the target folder.
        /// </summary>
        private async Task<IReadOnlyList<string>> ConvertOfficeToImagesAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                token.ThrowIfCancellationRequested();
                using var temporary = SecureTemporaryDirectory.Create("office-images");
                // This intermediate request carries the input password because it opens the Office
                // source. The later render calls pass no password, because they read the
                // intermediate PDF.
                var pdfRequest = PipelineRequest(
                    request,
                    LegacyOfficeFormatPolicy.PdfOperation(request.Operation),
                    input,
                    temporary.Path,
                    OutputPathPolicy.UniqueName,
                    request.InputPassword);
                // Single throws unless Office produced exactly one PDF for this input.
                var pdf = (await _officeComConverter.ConvertAsync(pdfRequest, log, token).ConfigureAwait(false)).Single();
                var suffix = LegacyOfficeFormatPolicy.ImageSuffix(request.Operation);
                var target = ReserveOutputDirectoryPath(request, PathHelpers.SafeFileStem(input) + "_" + suffix + "_pages");
                // For "bmp", raster images go to temp/png-pages and only the transcoded BMP files
                // appear in the target folder. For every other suffix, images are rendered
                // directly into the target.
                var bitmap = suffix == "bmp";
                var raster = bitmap ? Path.Combine(temporary.Path, "png-pages") : target;
                Directory.CreateDirectory(raster);
                var rasterFormat = suffix == "jpg" ? PdfImageFormat.Jpeg : PdfImageFormat.Png;
                IReadOnlyList<string> rendered;
                if (!PdfImageEngineSupport.GetStatus().IsAvailable)
                {
                    var rasterRequest = PipelineRequest(
                        request, rasterFormat == PdfImageFormat.Jpeg ? ConversionOperation.PdfToJpg : ConversionOperation.PdfToPng,
                        pdf, raster, OutputPathPolicy.UniqueName);
                    rendered = await new LegacyPdfRasterBackend(_toolRunner).RenderAsync(rasterRequest, pdf, raster, rasterFormat, log, token).ConfigureAwait(false);
                }
                else
                    rendered = _pdfImageRenderer.RenderToImages(
                        pdf, raster, rasterFormat, request.PageRange, null, request.JpegQuality, request.PdfImageDpi,
                        request.ImageGrayscale, request.ImageFileNamePattern, log, token);
                // For BMP, the transcoder's returned paths are recorded. Otherwise the rendered
                // paths themselves are recorded.
                outputs.AddRange(bitmap
                    ? _imageTranscoder.Transcode(rendered, target, ImageOutputFormat.Bmp, request.JpegQuality,
                        OutputPathPolicy.UniqueName, log, token)
                    : rendered);
            }
            return outputs;
        }

        /// <summary>
        /// Builds a single-input request for one intermediate step. Page range, JPEG quality, DPI,
        /// grayscale, file name pattern and DOCX layout are copied. The per-operation option
        /// objects and the naming template are set to null so the step does not reapply them. Excel
        /// PDF options are kept only when the policy supports the target operation, and the
        /// password is set only when passed.
        /// </summary>
        private static ConversionRequest PipelineRequest(
            ConversionRequest source, ConversionOperation operation, string input, string directory,
            OutputPathPolicy policy, string? password = null) =>
            new()
            {
                Operation=operation, InputFiles=new[]{input}, OutputDirectory=directory, OutputPolicy=policy,
                ToolsDirectory=source.ToolsDirectory, WorkerTimeoutSeconds=source.WorkerTimeoutSeconds,
                InputPassword=password, PageRange=source.PageRange, JpegQuality=source.JpegQuality,
                ExcelPdfOptions = ExcelPdfExportPolicy.Supports(operation) ? source.ExcelPdfOptions : null,
                ImageTransformOptions=null,
                PerPageOcrOptions=null,
                PdfManualTableOptions=null,
                OutputNamingTemplate=null,
                PdfNUpOptions=null,
                PdfCropOptions=null,
                PdfBookmarkOptions=null,
                PdfWatermarkOptions=null,
                PdfSplitOptions=null,
                PdfAttachmentOptions=null,
                PdfPageLabelOptions=null,
                PdfTocOptions=null,
                PdfImageDpi=source.PdfImageDpi,
                ImageGrayscale=source.ImageGrayscale,
                ImageFileNamePattern=source.ImageFileNamePattern,
                DocxLayoutMode=source.DocxLayoutMode,
            };

        /// <summary>
        /// Page label options are required. The same options are applied to every input, each
        /// written to its own _labels.pdf.
        /// </summary>
        private Task<IReadOnlyList<string>> EditPdfPageLabelsAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var options = request.PdfPageLabelOptions ?? throw new ArgumentException(UiText.T("须明确载入或添加页标签区段。"));
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                token.ThrowIfCancellationRequested();
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_labels.pdf");
                PdfPageLabelProcessor.Write(input, output, options, request.InputPassword, log, token);
                outputs.Add(output);
            }
            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Metadata options are required. The same field values are written into each input's
        /// _metadata.pdf copy.
        /// </summary>
        private Task<IReadOnlyList<string>> EditPdfMetadataAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var options = request.PdfMetadataOptions ??
                          throw new ArgumentException(UiText.T("请明确输入元数据字段。"));
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                token.ThrowIfCancellationRequested();
                var output = ReserveOutputFilePath(
                    request,
                    PathHelpers.SafeFileStem(input) + "_metadata.pdf");
                PdfMetadataProcessor.Write(input, output, options, request.InputPassword, log, token);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Produces one output for the whole request. It is named from the first input's stem
        /// unless OutputFileName is set, in which case .pdf is added if missing. The builder reads
        /// the inputs and options from the request.
        /// </summary>
        private Task<IReadOnlyList<string>> NUpPdfAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var fileName = string.IsNullOrWhiteSpace(request.OutputFileName)
                ? PathHelpers.SafeFileStem(request.InputFiles[0]) + "_nup.pdf"
                : EnsureExtension(request.OutputFileName, ".pdf");
            var output = ReserveOutputFilePath(request, fileName);
            PdfNUpBuilder.Write(request, output, log, token);
            return Task.FromResult<IReadOnlyList<string>>(new[] { output });
        }

        /// <summary>
        /// Crop options are required and are applied within PageRange to every input.
        /// </summary>
        private Task<IReadOnlyList<string>> CropPdfMarginsAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var options = request.PdfCropOptions ??
                          throw new ArgumentException(UiText.T("请设置明确的裁切边距。"));
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                token.ThrowIfCancellationRequested();
                var output = ReserveOutputFilePath(
                    request,
                    PathHelpers.SafeFileStem(input) + "_cropped.pdf");
                PdfCropProcessor.Write(input, output, options, request.PageRange, request.InputPassword, log, token);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Bookmark options are required. The same bookmark plan is written into each input's
        /// _bookmarks.pdf copy.
        /// </summary>
        private Task<IReadOnlyList<string>> EditPdfBookmarksAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var options = request.PdfBookmarkOptions ??
                          throw new ArgumentException(UiText.T("请先载入或填写书签计划；明确空列表才清除全部书签。"));
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                token.ThrowIfCancellationRequested();
                var output = ReserveOutputFilePath(
                    request,
                    PathHelpers.SafeFileStem(input) + "_bookmarks.pdf");
                PdfBookmarkProcessor.Write(input, output, options, request.InputPassword, log, token);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Page numbers are written with the configured watermark writer, called once per input
        /// with the whole request. Numbering settings therefore come from whatever that writer
        /// reads from the request.
        /// </summary>
        private Task<IReadOnlyList<string>> NumberPdfPagesAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                token.ThrowIfCancellationRequested();
                var output = ReserveOutputFilePath(
                    request,
                    PathHelpers.SafeFileStem(input) + "_numbered.pdf");
                PdfConfiguredWatermarkWriter.Write(request, input, output, log, token);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Combines every input into a single output file, named from the first input's stem or
        /// from OutputFileName, with PageRange passed to the composition.
        /// </summary>
        private Task<IReadOnlyList<string>> ComposePdfPagesAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var fileName = string.IsNullOrWhiteSpace(request.OutputFileName)
                ? PathHelpers.SafeFileStem(request.InputFiles[0]) + "_composed.pdf"
                : EnsureExtension(request.OutputFileName, ".pdf");
            var output = ReserveOutputFilePath(request, fileName);
            PdfPageComposition.Write(request.InputFiles, output, request.PageRange, request.InputPassword,
                log, token);
            return Task.FromResult<IReadOnlyList<string>>(new[] { output });
        }

        /// <summary>
        /// PageRange is handed to the organizer for each input and describes the page layout of
        /// each _organized.pdf.
        /// </summary>
        private Task<IReadOnlyList<string>> OrganizePdfPagesAsync(ConversionRequest request, Action<string> log, CancellationToken cancellationToken)
        {
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var outputPath = ReserveOutputFilePath(
                    request,
                    PathHelpers.SafeFileStem(input) + "_organized.pdf");
                PdfPageOrganization.Write(input, outputPath, request.PageRange,
                    request.InputPassword, log, cancellationToken);
                outputs.Add(outputPath);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Writes one .tif per input, with the writer reading its settings from the request.
        /// </summary>
        private Task<IReadOnlyList<string>> PdfToTiffAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + ".tif");
                PdfToTiffWriter.Write(request, input, output, log, token);
                outputs.Add(output);
            }

            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }

        /// <summary>
        /// Reserves one output folder for the whole run. The runner produces a request per page and
        /// calls back into this engine for it. The collected metrics are reported after the runner
        /// completes, and the folder is the only returned path.
        /// </summary>
        private async Task<IReadOnlyList<string>> PerPageOcrAsync(ConversionRequest request, Action<string> log, Action<OcrQualityMetrics> report, CancellationToken token)
        {
            var outputFolder = ReserveOutputDirectoryPath(request, PerPageOcrPolicy.OutputFolderName(request));
            foreach (var metric in await PdfPerPageOcrRunner.WriteAsync(request, outputFolder, async (page, quality, cancellation) =>
            {
                // Each page request is checked for runtime capability. Its operation then selects
                // text OCR or searchable PDF OCR, and any operation other than PdfOcrText goes to
                // searchable PDF.
                EnsureRuntimeCapability(page);
                return page.Operation == ConversionOperation.PdfOcrText
                    ? await PdfOcrTextAsync(page, log, quality, cancellation).ConfigureAwait(false)
                    : await PdfOcrSearchablePdfAsync(page, log, quality, cancellation).ConfigureAwait(false);
            }, log, token).ConfigureAwait(false)) report(metric);
            return new[] { outputFolder };
        }

        /// <summary>
        /// Requires exactly one input. The redactor takes its regions and source from the request
        /// and writes to the reserved _redacted.pdf path.
        /// </summary>
        private Task<IReadOnlyList<string>> RasterRedactPdfAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var input = request.InputFiles.Single();
            var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_redacted.pdf");
            PdfRasterRedactor.Write(request, output, log, token);
            return Task.FromResult<IReadOnlyList<string>>(new[] { output });
        }

        /// <summary>
        /// Shared by the PNG and JPG region operations. The exporter chooses the folder name and
        /// returns the list of written image paths.
        /// </summary>
        private Task<IReadOnlyList<string>> PdfRegionImagesAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var output = ReserveOutputDirectoryPath(request, PdfRegionImageExporter.FolderName(request));
            return Task.FromResult<IReadOnlyList<string>>(PdfRegionImageExporter.Write(request, output, log, token));
        }

        /// <summary>
        /// A missing TOC options object is replaced with a default PdfTocOptions for every input
        /// instead of failing.
        /// </summary>
        private Task<IReadOnlyList<string>> CreatePdfTableOfContentsAsync(ConversionRequest request, Action<string> log, CancellationToken token)
        {
            var outputs = new List<string>();
            foreach (var input in request.InputFiles)
            {
                token.ThrowIfCancellationRequested();
                var output = ReserveOutputFilePath(request, PathHelpers.SafeFileStem(input) + "_toc.pdf");
                PdfTocProcessor.Write(input, output, request.PdfTocOptions ??
                    new PdfTocOptions(), request.InputPassword, log, token);
                outputs.Add(output);
            }
            return Task.FromResult<IReadOnlyList<string>>(outputs);
        }
    }
}

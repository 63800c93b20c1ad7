/*
 * Merges conversion settings from a task spec, a preset or a saved batch report into the
 * command-line options, validates how the options combine, and parses single option values. Every
 * merge step asks WasSpecified, which reads the names that MarkSpecified records, so a value given
 * on the command line stays unless ApplyTaskSpec is called with overrideSpecified. The
 * report-based Apply methods and ResolveInputSource each replace the shared _inputFiles list and
 * BatchInputs as a whole rather than adding to them. Validate then checks the merged state for
 * conflicting sources, a missing operation, missing inputs and a missing output directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Office3Convert.Core;

internal static partial class Program {
    private sealed partial class CliOptions {
        /// <summary>
        /// Each setting is copied from the spec only when the caller forces overrides or the option
        /// was not marked as given. Nullable values fall back to the current value through ??, and
        /// strings must be non-blank, so missing spec entries leave fields unchanged. Example:
        /// --transient-retries 1 on the command line and 3 in the spec gives 1 when
        /// overrideSpecified is false and 3 when it is true.
        /// </summary>
        public void ApplyTaskSpec(ConversionTaskSpec spec, bool overrideSpecified = false, bool jsonOutput = false) {
            // The |= lets this call turn JSON output on but never turn it off.
            JsonOutput |= jsonOutput;
            // The range check comes before the specified test, so an out-of-range spec value
            // throws even when the command-line value would have won. A null value does not match
            // the pattern and passes.
            if (spec.ConsecutiveFailureLimit is < 0 or > 10000) {
                throw new ArgumentException("Consecutive failure limit must be 0..10000.");
            }

            if (overrideSpecified || !WasSpecified(nameof(ConsecutiveFailureLimit))) {
                ConsecutiveFailureLimit = spec.ConsecutiveFailureLimit ?? ConsecutiveFailureLimit;
            }

            // Same rule as the failure limit: a spec value outside 0..3 throws whether or not it
            // would be applied.
            if (spec.TransientRetries is < 0 or > 3) {
                throw new ArgumentException("Transient retries must be 0..3.");
            }

            if (overrideSpecified || !WasSpecified(nameof(TransientRetries))) {
                TransientRetries = spec.TransientRetries ?? TransientRetries;
            }

            // Each grouped option set goes to its own Apply helper with the same override flag,
            // before the single-value fields below are merged.
            ApplyPowerPointOptions(spec.PowerPointPdfOptions, overrideSpecified);
            ApplyWordOptions(spec.WordPdfOptions, overrideSpecified);
            ApplyExcelOptions(spec.ExcelPdfOptions, overrideSpecified);
            ApplyImageTransformOptions(spec.ImageTransformOptions, overrideSpecified);
            ApplyPerPageOcrOptions(spec.PerPageOcrOptions, overrideSpecified);
            ApplyManualTableOptions(spec.PdfManualTableOptions, overrideSpecified);
            ApplyDocxReadingOptions(spec.PdfDocxReadingOptions, overrideSpecified);
            ApplyDocxFormattingOptions(spec.DocxFormattingOptions, overrideSpecified);
            ApplyDocxImageOptions(spec.DocxImageOptions, overrideSpecified);
            ApplyNamingTemplate(spec.OutputNamingTemplate, overrideSpecified);
            ApplyNUpOptions(spec.PdfNUpOptions, overrideSpecified);
            ApplyCropOptions(spec.PdfCropOptions, overrideSpecified);
            ApplyBookmarkOptions(spec.PdfBookmarkOptions, overrideSpecified);
            ApplyMetadataOptions(spec.PdfMetadataOptions, overrideSpecified);
            ApplyRedactionOptions(spec.PdfRasterRedactionOptions, overrideSpecified);
            ApplyAnnotationOptions(spec.PdfAnnotationOptions, overrideSpecified);
            ApplyFormFillOptions(spec.PdfFormFillOptions, overrideSpecified);
            ApplyFormFlattenOptions(spec.PdfFormFlattenOptions, overrideSpecified);
            ApplyPdfTiffOptions(spec.PdfTiffOptions, overrideSpecified);
            ApplyRegionImageOptions(spec.PdfRegionImageOptions, overrideSpecified);
            ApplyAttachmentImportOptions(spec.PdfAttachmentImportOptions, overrideSpecified);
            ApplyContactSheetOptions(spec.ImageContactSheetOptions, overrideSpecified);
            ApplyStitchOptions(spec.ImageStitchOptions, overrideSpecified);
            ApplyJpegTargetOptions(spec.ImageJpegTargetOptions, overrideSpecified);
            ApplyImageFrameOrder(spec.ImageFrameOrder, overrideSpecified);
            ApplyWatermarkOptions(spec.PdfWatermarkOptions, overrideSpecified);
            ApplySplitOptions(spec.PdfSplitOptions, overrideSpecified);
            ApplyAttachmentOptions(spec.PdfAttachmentOptions, overrideSpecified);
            ApplyPageLabelOptions(spec.PdfPageLabelOptions, overrideSpecified);
            ApplyTocOptions(spec.PdfTocOptions, overrideSpecified);

            // Blank or whitespace strings in the spec are skipped, so a spec can set text options
            // but cannot clear them.
            if ((overrideSpecified || !WasSpecified(nameof(Operation))) && !string.IsNullOrWhiteSpace(spec.Operation)) {
                Operation = spec.Operation;
            }
            if ((overrideSpecified || !WasSpecified(nameof(PresetName))) && !string.IsNullOrWhiteSpace(spec.PresetName)) {
                PresetName = spec.PresetName;
            }
            if ((overrideSpecified || !WasSpecified(nameof(RetryFailedSource))) && !string.IsNullOrWhiteSpace(spec.RetryFailedSource)) {
                RetryFailedSource = spec.RetryFailedSource;
            }
            if ((overrideSpecified || !WasSpecified(nameof(RetryLowQualitySource))) && !string.IsNullOrWhiteSpace(spec.RetryLowQualitySource)) {
                RetryLowQualitySource = spec.RetryLowQualitySource;
            }
            if ((overrideSpecified || !WasSpecified(nameof(ResumeSource))) && !string.IsNullOrWhiteSpace(spec.ResumeSource)) {
                ResumeSource = spec.ResumeSource;
            }
            // The key is the literal "InputFiles", which must match the name recorded when --input
            // is parsed. A spec list with at least one entry replaces the current list as a whole,
            // with blank entries removed. Example: ["a.pdf", " ", "b.pdf"] leaves two files, and a
            // list made only of blanks leaves the list empty.
            if ((overrideSpecified || !WasSpecified("InputFiles")) && spec.InputFiles is { Count: > 0 }) {
                _inputFiles.Clear();
                _inputFiles.AddRange(spec.InputFiles.Where(input => !string.IsNullOrWhiteSpace(input)));
            }
            if ((overrideSpecified || !WasSpecified(nameof(InputFolder))) && !string.IsNullOrWhiteSpace(spec.InputFolder)) {
                InputFolder = spec.InputFolder;
            }
            if (overrideSpecified || !WasSpecified(nameof(Recursive))) {
                Recursive = spec.Recursive ?? Recursive;
            }
            if (overrideSpecified || !WasSpecified(nameof(PreserveDirectoryStructure))) {
                PreserveDirectoryStructure = spec.PreserveDirectoryStructure ?? PreserveDirectoryStructure;
            }
            if ((overrideSpecified || !WasSpecified(nameof(OutputDirectory))) && !string.IsNullOrWhiteSpace(spec.OutputDirectory)) {
                OutputDirectory = spec.OutputDirectory;
            }
            if ((overrideSpecified || !WasSpecified(nameof(ToolsDirectory))) && !string.IsNullOrWhiteSpace(spec.ToolsDirectory)) {
                ToolsDirectory = spec.ToolsDirectory;
            }
            if ((overrideSpecified || !WasSpecified(nameof(OutputFileName))) && !string.IsNullOrWhiteSpace(spec.OutputFileName)) {
                OutputFileName = spec.OutputFileName;
            }
            if ((overrideSpecified || !WasSpecified(nameof(PageRange))) && !string.IsNullOrWhiteSpace(spec.PageRange)) {
                PageRange = spec.PageRange;
            }
            // Passwords follow the same non-blank rule as the other text fields, so an empty spec
            // password never replaces one already set.
            if ((overrideSpecified || !WasSpecified(nameof(InputPassword))) && !string.IsNullOrWhiteSpace(spec.InputPassword)) {
                InputPassword = spec.InputPassword;
            }
            if ((overrideSpecified || !WasSpecified(nameof(OwnerPassword))) && !string.IsNullOrWhiteSpace(spec.OwnerPassword)) {
                OwnerPassword = spec.OwnerPassword;
            }
            if ((overrideSpecified || !WasSpecified(nameof(UserPassword))) && !string.IsNullOrWhiteSpace(spec.UserPassword)) {
                UserPassword = spec.UserPassword;
            }
            if (overrideSpecified || !WasSpecified(nameof(JpegQuality))) {
                JpegQuality = spec.JpegQuality ?? JpegQuality;
            }
            if (overrideSpecified || !WasSpecified(nameof(PdfImageDpi))) {
                PdfImageDpi = spec.PdfImageDpi ?? PdfImageDpi;
            }
            if (overrideSpecified || !WasSpecified(nameof(ImageGrayscale))) {
                ImageGrayscale = spec.ImageGrayscale ?? ImageGrayscale;
            }
            if ((overrideSpecified || !WasSpecified(nameof(ImageFileNamePattern))) && !string.IsNullOrWhiteSpace(spec.ImageFileNamePattern)) {
                ImageFileNamePattern = spec.ImageFileNamePattern;
            }
            if (overrideSpecified || !WasSpecified(nameof(ImagePdfPaperSize))) {
                ImagePdfPaperSize = spec.ImagePdfPaperSize ?? ImagePdfPaperSize;
            }
            if (overrideSpecified || !WasSpecified(nameof(ImagePdfOrientation))) {
                ImagePdfOrientation = spec.ImagePdfOrientation ?? ImagePdfOrientation;
            }
            if (overrideSpecified || !WasSpecified(nameof(ImagePdfMarginMillimeters))) {
                ImagePdfMarginMillimeters = spec.ImagePdfMarginMillimeters ?? ImagePdfMarginMillimeters;
            }
            if (overrideSpecified || !WasSpecified(nameof(PdfRotationDegrees))) {
                PdfRotationDegrees = spec.PdfRotationDegrees ?? PdfRotationDegrees;
            }
            if ((overrideSpecified || !WasSpecified(nameof(WatermarkText))) && !string.IsNullOrWhiteSpace(spec.WatermarkText)) {
                WatermarkText = spec.WatermarkText;
            }
            if ((overrideSpecified || !WasSpecified(nameof(OcrLanguage))) && !string.IsNullOrWhiteSpace(spec.OcrLanguage)) {
                OcrLanguage = spec.OcrLanguage;
            }
            // Unlike the text fields above, this one skips only null, so an empty string in the
            // spec is copied over the current value.
            if (overrideSpecified || !WasSpecified(nameof(OcrUserWordsFile))) {
                OcrUserWordsFile = spec.OcrUserWordsFile ?? OcrUserWordsFile;
            }
            if (overrideSpecified || !WasSpecified(nameof(OcrEnginePreference))) {
                OcrEnginePreference = spec.OcrEnginePreference ?? OcrEnginePreference;
            }
            if (overrideSpecified || !WasSpecified(nameof(OcrPreprocessingMode))) {
                OcrPreprocessingMode = spec.OcrPreprocessingMode ?? OcrPreprocessingMode;
            }
            if (overrideSpecified || !WasSpecified(nameof(OcrPdfMode))) {
                OcrPdfMode = spec.OcrPdfMode ?? OcrPdfMode;
            }
            if (overrideSpecified || !WasSpecified(nameof(OcrBlankPagePolicy))) {
                OcrBlankPagePolicy = spec.OcrBlankPagePolicy ?? OcrBlankPagePolicy;
            }
            if (overrideSpecified || !WasSpecified(nameof(OcrQualityPolicy))) {
                OcrQualityPolicy = spec.OcrQualityPolicy ?? OcrQualityPolicy;
            }
            if (overrideSpecified || !WasSpecified(nameof(OcrMinimumMeanConfidence))) {
                OcrMinimumMeanConfidence = spec.OcrMinimumMeanConfidence ?? OcrMinimumMeanConfidence;
            }
            if (overrideSpecified || !WasSpecified(nameof(DocxLayoutMode))) {
                DocxLayoutMode = spec.DocxLayoutMode ?? DocxLayoutMode;
            }
            // Concurrency and timeout values are copied without any range check here, unlike the
            // failure limit and retry count above.
            if (overrideSpecified || !WasSpecified(nameof(MaxConcurrency))) {
                MaxConcurrency = spec.MaxConcurrency ?? MaxConcurrency;
            }
            if (overrideSpecified || !WasSpecified(nameof(WorkerTimeoutSeconds))) {
                WorkerTimeoutSeconds = spec.WorkerTimeoutSeconds ?? WorkerTimeoutSeconds;
            }
            if (overrideSpecified || !WasSpecified(nameof(UseWorker))) {
                UseWorker = spec.UseWorker ?? UseWorker;
            }
            if (overrideSpecified || !WasSpecified(nameof(StopOnError))) {
                StopOnError = spec.StopOnError ?? StopOnError;
            }
            if (overrideSpecified || !WasSpecified(nameof(DryRun))) {
                DryRun = spec.DryRun ?? DryRun;
            }
            if (overrideSpecified || !WasSpecified(nameof(OutputPolicy))) {
                OutputPolicy = spec.OutputPolicy ?? OutputPolicy;
            }
        }

        /// <summary>
        /// Presets get no override flag, so options given on the command line always win. Text
        /// fields are filled only while still null or blank, so values set earlier (for example by
        /// ApplyTaskSpec) survive. Value fields such as JpegQuality are replaced whenever they were
        /// not given on the command line. Example: a spec sets JpegQuality 70, the preset holds 90,
        /// and no flag was given; if the preset is applied after the spec, the result is 90.
        /// </summary>
        public void ApplyPreset(ConversionPreset preset) {
            ApplyPowerPointOptions(preset.PowerPointPdfOptions, false);
            ApplyWordOptions(preset.WordPdfOptions, false);
            ApplyExcelOptions(preset.ExcelPdfOptions, false);
            ApplyImageTransformOptions(preset.ImageTransformOptions, false);
            ApplyPerPageOcrOptions(preset.PerPageOcrOptions, false);
            ApplyManualTableOptions(preset.PdfManualTableOptions, false);
            ApplyDocxReadingOptions(preset.PdfDocxReadingOptions, false);
            ApplyDocxFormattingOptions(preset.DocxFormattingOptions, false);
            ApplyDocxImageOptions(preset.DocxImageOptions, false);
            ApplyNamingTemplate(preset.OutputNamingTemplate, false);
            ApplyNUpOptions(preset.PdfNUpOptions, false);
            ApplyCropOptions(preset.PdfCropOptions, false);
            ApplyBookmarkOptions(preset.PdfBookmarkOptions, false);
            ApplyMetadataOptions(preset.PdfMetadataOptions, false);
            ApplyRedactionOptions(preset.PdfRasterRedactionOptions, false);
            ApplyAnnotationOptions(preset.PdfAnnotationOptions, false);
            ApplyFormFillOptions(preset.PdfFormFillOptions, false);
            ApplyFormFlattenOptions(preset.PdfFormFlattenOptions, false);
            ApplyPdfTiffOptions(preset.PdfTiffOptions, false);
            ApplyRegionImageOptions(preset.PdfRegionImageOptions, false);
            ApplyAttachmentImportOptions(preset.PdfAttachmentImportOptions, false);
            ApplyContactSheetOptions(preset.ImageContactSheetOptions, false);
            ApplyStitchOptions(preset.ImageStitchOptions, false);
            ApplyJpegTargetOptions(preset.ImageJpegTargetOptions, false);
            ApplyImageFrameOrder(preset.ImageFrameOrder, false);
            ApplyWatermarkOptions(preset.PdfWatermarkOptions, false);
            ApplySplitOptions(preset.PdfSplitOptions, false);
            ApplyAttachmentOptions(preset.PdfAttachmentOptions, false);
            ApplyPageLabelOptions(preset.PdfPageLabelOptions, false);
            ApplyTocOptions(preset.PdfTocOptions, false);

            // The preset stores the operation as a value whose ToString result becomes the option
            // text.
            if (!WasSpecified(nameof(Operation)) && string.IsNullOrWhiteSpace(Operation)) {
                Operation = preset.Operation.ToString();
            }
            // Only null counts as unset here, so an empty ToolsDirectory already set is kept.
            if (!WasSpecified(nameof(ToolsDirectory)) && ToolsDirectory is null) {
                ToolsDirectory = preset.ToolsDirectory;
            }
            // Both sides must be checked: the current value must be blank and the preset's value
            // non-blank, so a blank preset directory never overwrites.
            if (!WasSpecified(nameof(OutputDirectory)) && string.IsNullOrWhiteSpace(OutputDirectory)
                && !string.IsNullOrWhiteSpace(preset.OutputDirectory)) {
                OutputDirectory = preset.OutputDirectory;
            }
            if (!WasSpecified(nameof(OutputFileName)) && OutputFileName is null) {
                OutputFileName = preset.OutputFileName;
            }
            if (!WasSpecified(nameof(PageRange)) && PageRange is null) {
                PageRange = preset.PageRange;
            }
            // No current-value test, so these fields take the preset's value even if a task spec
            // set them earlier.
            if (!WasSpecified(nameof(JpegQuality))) {
                JpegQuality = preset.JpegQuality;
            }
            if (!WasSpecified(nameof(PdfImageDpi))) {
                PdfImageDpi = preset.PdfImageDpi;
            }
            if (!WasSpecified(nameof(ImageGrayscale))) {
                ImageGrayscale = preset.ImageGrayscale;
            }
            if (!WasSpecified(nameof(ImageFileNamePattern)) && ImageFileNamePattern is null) {
                ImageFileNamePattern = preset.ImageFileNamePattern;
            }
            if (!WasSpecified(nameof(ImagePdfPaperSize))) {
                ImagePdfPaperSize = preset.ImagePdfPaperSize;
            }
            if (!WasSpecified(nameof(ImagePdfOrientation))) {
                ImagePdfOrientation = preset.ImagePdfOrientation;
            }
            if (!WasSpecified(nameof(ImagePdfMarginMillimeters))) {
                ImagePdfMarginMillimeters = preset.ImagePdfMarginMillimeters;
            }
            if (!WasSpecified(nameof(UseWorker))) {
                // The preset names this setting UseWorkerProcess; it feeds the UseWorker option.
                UseWorker = preset.UseWorkerProcess;
            }
            if (!WasSpecified(nameof(TransientRetries))) {
                TransientRetries = preset.TransientRetries;
            }
            if (!WasSpecified(nameof(ConsecutiveFailureLimit))) {
                ConsecutiveFailureLimit = preset.ConsecutiveFailureLimit;
            }
            if (!WasSpecified(nameof(MaxConcurrency))) {
                MaxConcurrency = preset.MaxConcurrency;
            }
            if (!WasSpecified(nameof(PdfRotationDegrees))) {
                PdfRotationDegrees = preset.PdfRotationDegrees;
            }
            if (!WasSpecified(nameof(WatermarkText)) && WatermarkText is null) {
                WatermarkText = preset.WatermarkText;
            }
            if (!WasSpecified(nameof(OcrLanguage)) && OcrLanguage is null) {
                OcrLanguage = preset.OcrLanguage;
            }
            if (!WasSpecified(nameof(OcrUserWordsFile)) && OcrUserWordsFile is null) {
                OcrUserWordsFile = preset.OcrUserWordsFile;
            }
            if (!WasSpecified(nameof(OcrEnginePreference))) {
                OcrEnginePreference = preset.OcrEnginePreference;
            }
            if (!WasSpecified(nameof(OcrPreprocessingMode))) {
                OcrPreprocessingMode = preset.OcrPreprocessingMode;
            }
            if (!WasSpecified(nameof(OcrPdfMode))) {
                OcrPdfMode = preset.OcrPdfMode;
            }
            if (!WasSpecified(nameof(OcrBlankPagePolicy))) {
                OcrBlankPagePolicy = preset.OcrBlankPagePolicy;
            }
            if (!WasSpecified(nameof(OcrQualityPolicy))) {
                OcrQualityPolicy = preset.OcrQualityPolicy;
            }
            if (!WasSpecified(nameof(OcrMinimumMeanConfidence))) {
                OcrMinimumMeanConfidence = preset.OcrMinimumMeanConfidence;
            }
            if (!WasSpecified(nameof(DocxLayoutMode))) {
                DocxLayoutMode = preset.DocxLayoutMode;
            }
            if (!WasSpecified(nameof(WorkerTimeoutSeconds))) {
                WorkerTimeoutSeconds = preset.WorkerTimeoutSeconds;
            }
        }

        /// <summary>
        /// Loads inputs from a failed-items report. Explicit --input or --input-folder conflicts
        /// with this and throws before anything changes. Otherwise folder input is cleared and the
        /// report's file list replaces the current one, and the operation and output directory come
        /// from the report unless given on the command line.
        /// </summary>
        public void ApplyRetryFailed(BatchRetrySelection retrySelection) {
            if (WasSpecified("InputFiles") || WasSpecified(nameof(InputFolder))) {
                throw new InvalidOperationException("--retry-failed cannot be combined with --input or --input-folder.");
            }

            // Clearing the folder and its discovery result makes a later ResolveInputSource return
            // at once and keeps Validate's folder checks from firing.
            InputFolder = null;
            FolderDiscovery = null;
            _inputFiles.Clear();
            _inputFiles.AddRange(retrySelection.InputFiles);
            if (!WasSpecified(nameof(Operation))) {
                Operation = retrySelection.Operation.ToString();
            }
            if (!WasSpecified(nameof(OutputDirectory)) && !string.IsNullOrWhiteSpace(retrySelection.OutputDirectory)) {
                OutputDirectory = retrySelection.OutputDirectory;
            }
            // The report's per-item inputs are kept, and they are re-rooted only when --output was
            // given explicitly.
            BatchInputs = ResolveReportBatchInputs(retrySelection.BatchInputs, retrySelection.OutputDirectory);
        }

        /// <summary>
        /// Same steps as ApplyRetryFailed, fed from a resume selection; the error names --resume
        /// instead.
        /// </summary>
        public void ApplyResume(BatchResumeSelection resumeSelection) {
            if (WasSpecified("InputFiles") || WasSpecified(nameof(InputFolder))) {
                throw new InvalidOperationException("--resume cannot be combined with --input or --input-folder.");
            }

            InputFolder = null;
            FolderDiscovery = null;
            _inputFiles.Clear();
            _inputFiles.AddRange(resumeSelection.InputFiles);
            if (!WasSpecified(nameof(Operation))) {
                Operation = resumeSelection.Operation.ToString();
            }
            if (!WasSpecified(nameof(OutputDirectory)) && !string.IsNullOrWhiteSpace(resumeSelection.OutputDirectory)) {
                OutputDirectory = resumeSelection.OutputDirectory;
            }
            BatchInputs = ResolveReportBatchInputs(resumeSelection.BatchInputs, resumeSelection.OutputDirectory);
        }

        /// <summary>
        /// Same steps as ApplyRetryFailed, fed from a low-quality retry selection; the error names
        /// --retry-low-quality instead.
        /// </summary>
        public void ApplyRetryLowQuality(BatchLowQualityRetrySelection retrySelection) {
            if (WasSpecified("InputFiles") || WasSpecified(nameof(InputFolder))) {
                throw new InvalidOperationException("--retry-low-quality cannot be combined with --input or --input-folder.");
            }

            InputFolder = null;
            FolderDiscovery = null;
            _inputFiles.Clear();
            _inputFiles.AddRange(retrySelection.InputFiles);
            if (!WasSpecified(nameof(Operation))) {
                Operation = retrySelection.Operation.ToString();
            }
            if (!WasSpecified(nameof(OutputDirectory)) && !string.IsNullOrWhiteSpace(retrySelection.OutputDirectory)) {
                OutputDirectory = retrySelection.OutputDirectory;
            }
            BatchInputs = ResolveReportBatchInputs(retrySelection.BatchInputs, retrySelection.OutputDirectory);
        }

        /// <summary>
        /// With no input folder set this returns without touching the inputs. Otherwise the folder
        /// is scanned for the given operation, and both the file list and BatchInputs are replaced
        /// with the scan's result. The scan is passed CancellationToken.None, so it cannot be
        /// cancelled from here.
        /// </summary>
        public void ResolveInputSource(ConversionOperation operation) {
            if (string.IsNullOrWhiteSpace(InputFolder)) {
                return;
            }

            FolderDiscovery = FolderInputDiscovery.Discover(
                operation,
                OutputDirectory,
                new FolderInputOptions(InputFolder, Recursive, PreserveDirectoryStructure),
                CancellationToken.None);
            _inputFiles.Clear();
            _inputFiles.AddRange(FolderDiscovery.InputFiles);
            BatchInputs = FolderDiscovery.ToBatchInputs(operation);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws, so it decides the message the
        /// user sees. Example: --retry-failed with --input-folder passes the exclusivity check and
        /// then fails on the folder-with-selector check.
        /// </summary>
        public void Validate() {
            if (!string.IsNullOrWhiteSpace(RequestJsonPath) && !string.IsNullOrWhiteSpace(BatchJsonPath)) {
                throw new InvalidOperationException("--request-json cannot be combined with --batch-json.");
            }
            if (!string.IsNullOrWhiteSpace(ExportRequestPath) && !string.IsNullOrWhiteSpace(BatchJsonPath)) {
                throw new InvalidOperationException("--export-request cannot be combined with --batch-json.");
            }
            // Category or sequence filters only make sense with --retry-failed; without it the
            // filters are rejected rather than ignored.
            if ((RetryCategories.Count > 0 || RetrySequences.Count > 0) && string.IsNullOrWhiteSpace(RetryFailedSource)) {
                throw new ArgumentException("Failure filters require --retry-failed.");
            }
            // Counts how many report-based sources are non-blank; more than one is a conflict, and
            // any one at all conflicts with a folder.
            int failureSelectorCount = new[] {
                RetryFailedSource,
                RetryLowQualitySource,
                ResumeSource
            }.Count(source => !string.IsNullOrWhiteSpace(source));
            if (failureSelectorCount > 1) {
                throw new InvalidOperationException("--retry-failed, --retry-low-quality, and --resume are mutually exclusive.");
            }
            // A folder together with a non-empty file list throws. ResolveInputSource fills the
            // list but leaves InputFolder set, so this check would throw if that method ran first.
            if (!string.IsNullOrWhiteSpace(InputFolder) && _inputFiles.Count > 0) {
                throw new InvalidOperationException("--input-folder cannot be combined with --input.");
            }
            if (!string.IsNullOrWhiteSpace(InputFolder) && failureSelectorCount > 0) {
                throw new InvalidOperationException("--input-folder cannot be combined with --retry-failed, --retry-low-quality, or --resume.");
            }
            if (string.IsNullOrWhiteSpace(Operation)) {
                throw new InvalidOperationException("--operation is required.");
            }
            // At least one input source must remain after merging: either a file or a folder.
            if (_inputFiles.Count == 0 && string.IsNullOrWhiteSpace(InputFolder)) {
                throw new InvalidOperationException("--input or --input-folder is required.");
            }
            if (string.IsNullOrWhiteSpace(OutputDirectory)) {
                throw new InvalidOperationException("--output is required.");
            }
        }

        /// <summary>
        /// A null report list passes through as null. Otherwise the report's items are re-rooted
        /// from the report's output root to the new OutputDirectory, but only when --output was
        /// given explicitly. In every other case the report's own paths are returned unchanged.
        /// </summary>
        private IReadOnlyList<BatchConversionInput>? ResolveReportBatchInputs(
            IReadOnlyList<BatchConversionInput>? inputs,
            string? sourceOutputRoot) {

            if (inputs is null) {
                return null;
            }

            return WasSpecified(nameof(OutputDirectory))
                ? BatchConversionInputMapper.RemapOutputRoot(inputs, sourceOutputRoot, OutputDirectory)
                : inputs;
        }

        /// <summary>
        /// The index is passed by ref and advanced past the value, so the caller's parsing loop
        /// skips the argument it consumed. An option given as the last argument throws because no
        /// value follows it.
        /// </summary>
        private static string RequireValue(string[] args, ref int index, string optionName, bool allowLeadingDash = false, bool secret = false) {
            // A next argument that starts with "-" is taken as the next option, not a value. Pass
            // allowLeadingDash for values such as negative numbers. A secret (a password) is taken
            // whatever it starts with, and no message names its value.
            if (index + 1 >= args.Length || (!allowLeadingDash && !secret && args[index + 1].StartsWith("-", StringComparison.Ordinal))) {
                throw new InvalidOperationException($"{optionName} requires a value.");
            }

            index++;
            return args[index];
        }

        /// <summary>
        /// A value that names an existing file is returned whole, so a path containing ';' is not
        /// split. Otherwise the value is split on ';', trimmed, and blanks are dropped. Example:
        /// "a.docx; b.docx;;" gives a.docx and b.docx.
        /// </summary>
        private static IEnumerable<string> SplitInputs(string value) {
            if (File.Exists(value)) {
                return new[] { value };
            }

            return value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(input => input.Trim())
                .Where(input => !string.IsNullOrWhiteSpace(input));
        }

        /// <summary>
        /// Parsing uses the invariant culture, and both bounds are inclusive. Text that overflows
        /// an int fails TryParse and gets the same range message.
        /// </summary>
        private static int ParseInt(string value, int minimum, int maximum, string optionName) {
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ||
                parsed < minimum ||
                parsed > maximum) {
                throw new InvalidOperationException($"{optionName} must be an integer between {minimum} and {maximum}.");
            }

            return parsed;
        }

        /// <summary>
        /// NaN and infinities are rejected explicitly. With the invariant culture and
        /// NumberStyles.Float, exponents such as 1e2 are accepted, but a comma decimal such as 1,5
        /// is not.
        /// </summary>
        private static double ParseDouble(string value, double minimum, double maximum, string optionName) {
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ||
                double.IsNaN(parsed) ||
                double.IsInfinity(parsed) ||
                parsed < minimum ||
                parsed > maximum) {
                throw new InvalidOperationException($"{optionName} must be a number between {minimum} and {maximum}.");
            }

            return parsed;
        }

        /// <summary>
        /// Hyphens are stripped and case is ignored, so "rasterize-all" matches a member named
        /// RasterizeAll. Enum.TryParse also accepts numeric text such as "42" even when no member
        /// has that value; ParseDefinedEnum exists to close that gap.
        /// </summary>
        private static TEnum ParseEnum<TEnum>(string value, string optionName) where TEnum : struct {
            if (Enum.TryParse(value.Replace("-", string.Empty), ignoreCase: true, out TEnum parsed)) {
                return parsed;
            }

            throw new InvalidOperationException($"{optionName} has an unsupported value: {value}.");
        }

        /// <summary>
        /// Rejects values that parsed but match no named member. Example: "42" parses but fails
        /// IsDefined and throws.
        /// </summary>
        private static TEnum ParseDefinedEnum<TEnum>(string value, string optionName) where TEnum : struct {
            TEnum parsed = ParseEnum<TEnum>(value, optionName);
            if (!Enum.IsDefined(typeof(TEnum), parsed)) {
                throw new InvalidOperationException($"{optionName} has an unsupported value: {value}.");
            }
            return parsed;
        }

        /// <summary>
        /// Input is trimmed and lower-cased, and both short forms and hyphenated long forms are
        /// accepted.
        /// </summary>
        private static OcrPdfMode ParseOcrPdfMode(string value, string optionName) => value.Trim().ToLowerInvariant() switch {
            "preserve" or "preserveoriginal" or "preserve-original" => OcrPdfMode.PreserveOriginal,
            "rasterize" or "rasterizeall" or "rasterize-all" => OcrPdfMode.RasterizeAll,
            _ => throw new InvalidOperationException($"{optionName} must be preserve or rasterize-all.")
        };

        /// <summary>
        /// Only "keep" and the remove spellings are accepted; anything else throws with the two
        /// canonical names.
        /// </summary>
        private static OcrBlankPagePolicy ParseOcrBlankPagePolicy(string value, string optionName) => value.Trim().ToLowerInvariant() switch {
            "keep" => OcrBlankPagePolicy.Keep,
            "remove" or "removeconfirmed" or "remove-confirmed" => OcrBlankPagePolicy.RemoveConfirmed,
            _ => throw new InvalidOperationException($"{optionName} must be keep or remove-confirmed.")
        };

        /// <summary>
        /// The spelling "fail" and its longer forms map to RequireConfidence.
        /// </summary>
        private static OcrQualityPolicy ParseOcrQualityPolicy(string value, string optionName) => value.Trim().ToLowerInvariant() switch {
            "report" or "reportonly" or "report-only" => OcrQualityPolicy.ReportOnly,
            "fail" or "failbelowthreshold" or "fail-below-threshold" => OcrQualityPolicy.RequireConfidence,
            _ => throw new InvalidOperationException($"{optionName} must be report-only or fail-below-threshold.")
        };

        /// <summary>
        /// A null value stays null so an unset option remains unset. Example: Clamp(150, 1, 100)
        /// gives 100 and Clamp(-3, 1, 100) gives 1. If minimum exceeds maximum, the result is
        /// minimum.
        /// </summary>
        private static int? Clamp(int? value, int minimum, int maximum) {
            if (value is null) {
                return null;
            }

            return Math.Max(minimum, Math.Min(maximum, value.Value));
        }

        /// <summary>
        /// The range check runs first, then the multiple-of-90 check. Example: "45" passes 0..270
        /// but fails the modulo check, while "360" fails the range with the general integer
        /// message.
        /// </summary>
        private static int ParseRotation(string value, string optionName) {
            int parsed = ParseInt(value, 0, 270, optionName);
            if (parsed % 90 != 0) {
                throw new InvalidOperationException($"{optionName} must be 0, 90, 180, or 270.");
            }

            return parsed;
        }

        /// <summary>
        /// "editable" maps to Compatibility and the fixed spellings map to Visual, so the
        /// user-facing names differ from the enum names.
        /// </summary>
        private static DocxLayoutMode ParseDocxLayoutMode(string value, string optionName) => value.Trim().ToLowerInvariant() switch {
            "editable" => DocxLayoutMode.Compatibility,
            "fixed" or "fixedlayout" or "fixed-layout" => DocxLayoutMode.Visual,
            _ => throw new InvalidOperationException($"{optionName} must be editable or fixed.")
        };

        /// <summary>
        /// Names recorded here must match the nameof keys used by WasSpecified, apart from the
        /// literal "InputFiles" key used for --input.
        /// </summary>
        private void MarkSpecified(string optionName) {
            _specifiedOptions.Add(optionName);
        }

        private bool WasSpecified(string optionName) {
            return _specifiedOptions.Contains(optionName);
        }
    }
}

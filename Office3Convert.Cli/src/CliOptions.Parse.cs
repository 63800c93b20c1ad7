/*
 * Turns the raw command-line argument array into one CliOptions instance. Parse walks the array
 * once and matches each flag case-insensitively in a single switch. Flags that take a value read
 * it through RequireValue, which gets the loop index by reference, so the value token is not
 * visited again as a flag. Many cases also call MarkSpecified, recording a name that WasSpecified
 * checks later; flags that skip this call are invisible to that check. Grouped export settings and
 * inspection limits are rebuilt as whole objects on each flag, so related flags combine in any
 * order. After the loop, rules that span several flags for search and inspection run before the
 * options are returned.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Office3Convert.Contracts;
using Office3Convert.Core;
using PDFtoImage;

internal static partial class Program
{
    private sealed partial class CliOptions
    {
        /// <summary>
        /// Failures come back as exceptions rather than a status. Invalid values and invalid flag
        /// combinations throw ArgumentException, and an unrecognised token throws
        /// InvalidOperationException. The parsing and file helpers it calls can throw their own
        /// exceptions, such as FormatException from int.Parse or FileNotFoundException from
        /// FileInfo.Length. When a scalar flag is repeated, the last value wins; list-style flags
        /// such as --input, --workspace-report and --excel-worksheet accumulate instead.
        /// </summary>
        public static CliOptions Parse(string[] args)
        {
            // Starts from the type's defaults; every field not touched by a flag keeps whatever
            // the constructor and initialisers set.
            var options = new CliOptions();
            // The loop index can also move forward inside a case, because RequireValue receives i
            // by reference to consume the value token that follows a flag.
            for (var i = 0; i < args.Length; i++)
            {
                // The original spelling is kept in arg and passed to RequireValue, ParseInt and
                // the other helpers, and it appears in error text; only the switch key is lowered.
                var arg = args[i];
                // Lowering with the invariant culture makes flag matching case-insensitive and
                // independent of the machine's locale, so "--JSON" and "--Json" both hit the
                // "--json" case.
                switch (arg.ToLowerInvariant())
                {
                    // The status, license and legacy-product cases below only set fields and never
                    // call MarkSpecified, so WasSpecified does not report them.
                    case "--license-status":
                        options.LicenseStatus = true;
                        break;
                    case "--import-batchfolio-license":
                        // The license path is stored as given; no file access happens while
                        // parsing this flag.
                        options.ImportBatchFolioLicensePath = RequireValue(args, ref i, arg);
                        break;
                    case "--import-batchfolio-license-stdin":
                        options.ImportBatchFolioLicenseStdin = true;
                        break;
                    case "--edition-status":
                        options.EditionStatus = true;
                        break;
                    case "--list-legacy-products":
                        options.ListLegacyProducts = true;
                        break;
                    case "--import-legacy-registration":
                        // Stored as text only; the legacy registration file and the product name
                        // are not opened or checked here.
                        options.ImportLegacyRegistrationPath = RequireValue(args, ref i, arg);
                        break;
                    case "--legacy-product":
                        options.LegacyProduct = RequireValue(args, ref i, arg);
                        break;
                    case "--operation":
                        // From here on, many cases record the property name through nameof, so the
                        // recorded key stays in step with the property name if it is renamed.
                        options.Operation = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(Operation));
                        break;
                    case "--preset":
                        options.PresetName = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(PresetName));
                        break;
                    case "--config":
                        options.ConfigPath = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(ConfigPath));
                        break;
                    case "--retry-categories":
                        // The value is split on commas and each piece is trimmed: "ocr, timeout"
                        // becomes ["ocr", "timeout"]. An empty piece, as in "a,,b", stays in the
                        // array as an empty string.
                        options.RetryCategories = RequireValue(args, ref i, arg)
                            .Split(',')
                            .Select(value => value.Trim())
                            .ToArray();
                        // The retry filter is validated straight after this assignment, so an
                        // invalid filter stops parsing at this flag rather than at a later stage.
                        options.RetryFilter.Validate();
                        break;
                    case "--retry-sequences":
                        // Each comma-separated piece goes through int.Parse with the invariant
                        // culture. Its default number style allows surrounding whitespace, so "3,
                        // 7" gives [3, 7]. A non-integer piece throws FormatException, and a value
                        // beyond the int range throws OverflowException.
                        options.RetrySequences = RequireValue(args, ref i, arg)
                            .Split(',')
                            .Select(value => int.Parse(
                                value,
                                CultureInfo.InvariantCulture))
                            .ToArray();
                        // Validated again after the sequence list changes, just as after the
                        // category list.
                        options.RetryFilter.Validate();
                        break;
                    case "--retry-failed":
                        // The retry and resume sources are recorded as specified so that later
                        // code can tell an explicit choice apart from a default.
                        options.RetryFailedSource = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(RetryFailedSource));
                        break;
                    case "--retry-low-quality":
                        options.RetryLowQualitySource = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(RetryLowQualitySource));
                        break;
                    case "--resume":
                        options.ResumeSource = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(ResumeSource));
                        break;
                    case "--page-duplicate-review":
                        // The page-duplicate and auto-crop review paths below are stored without
                        // being opened, and none of them is recorded through MarkSpecified.
                        options.PageDuplicateReviewPath = RequireValue(args, ref i, arg);
                        break;
                    case "--apply-page-duplicate-review":
                        options.ApplyPageDuplicateReviewPath = RequireValue(args, ref i, arg);
                        break;
                    case "--export-page-duplicate-task":
                        options.ExportPageDuplicateTaskPath = RequireValue(args, ref i, arg);
                        break;
                    case "--auto-crop-review":
                        options.AutoCropReviewPath = RequireValue(args, ref i, arg);
                        break;
                    case "--apply-auto-crop-review":
                        options.ApplyAutoCropReviewPath = RequireValue(args, ref i, arg);
                        break;
                    case "--export-auto-crop-task":
                        options.ExportAutoCropTaskPath = RequireValue(args, ref i, arg);
                        break;
                    case "--auto-crop-safe-margin-mm":
                        // Parsed with the invariant culture, so "2.5" means two and a half
                        // millimetres on every machine. No range is enforced at this point.
                        options.AutoCropSafeMargin = double.Parse(
                            RequireValue(args, ref i, arg), CultureInfo.InvariantCulture);
                        break;
                    case "--pipeline-report":
                        options.PipelineReportPath = RequireValue(args, ref i, arg);
                        break;
                    case "--pipeline-json":
                        options.PipelineJsonPath = RequireValue(args, ref i, arg);
                        break;
                    // These two switches take no value; they only set flags and are not recorded
                    // through MarkSpecified.
                    case "--pipeline-secrets-stdin": options.PipelineSecretsStdin = true; break;
                    case "--pipeline-resume": options.PipelineResume = true; break;
                    case "--request-json":
                        // Request, batch, export, init and summarize paths are all recorded as
                        // specified, which makes them visible to later WasSpecified checks.
                        options.RequestJsonPath = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(RequestJsonPath)); break;
                    case "--batch-json":
                        options.BatchJsonPath = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(BatchJsonPath)); break;
                    case "--export-request":
                        options.ExportRequestPath = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(ExportRequestPath)); break;
                    case "--init-config":
                        options.InitConfigPath = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(InitConfigPath)); break;
                    case "--init-task":
                        options.InitTaskPath = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(InitTaskPath)); break;
                    case "--init-batch":
                        options.InitBatchPath = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(InitBatchPath)); break;
                    case "--summarize-report":
                        options.SummarizeReportPath = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(SummarizeReportPath)); break;
                    case "--pipeline-cleanup-preview":
                        // The cleanup preview path is stored without being opened; turning cleanup
                        // on needs the separate --enable-pipeline-cleanup flag.
                        options.CleanupCheckpointPath = RequireValue(args, ref i, arg);
                        break;
                    case "--apply-pipeline-cleanup":
                        options.ApplyCleanupPlanPath = RequireValue(args, ref i, arg);
                        break;
                    case "--enable-pipeline-cleanup":
                        options.CleanupEnabled = true;
                        break;
                    case "--cleanup-days":
                        // The day count goes to ParseInt with the bounds 1 and 3650.
                        options.CleanupDays = ParseInt(
                            RequireValue(args, ref i, arg), 1, 3650, arg);
                        break;
                    case "--align-pdf-comparison":
                        // The comparison and search paths are plain strings; the PDF is not opened
                        // during parsing.
                        options.AlignComparisonPath = RequireValue(args, ref i, arg);
                        break;
                    case "--search-pdf":
                        options.SearchPdfPath = RequireValue(args, ref i, arg);
                        break;
                    case "--search-pdfs-stdin":
                        // Choosing stdin search limits the whole command line to this flag and
                        // --json; that check runs after the loop.
                        options.SearchPdfsStdin = true;
                        break;
                    case "--search-query":
                        options.SearchQuery = RequireValue(args, ref i, arg);
                        break;
                    case "--search-query-stdin":
                        options.SearchQueryStdin = true;
                        // The query arrives on stdin, which makes --search-query and this flag
                        // alternatives: exactly one of the two is required once --search-pdf is
                        // given.
                        break;
                    case "--search-match-case":
                        options.SearchMatchCase = true;
                        break;
                    case "--inspect-pdf":
                        options.InspectPdfPath = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(InspectPdfPath));
                        break;
                    case "--inspect-mode":
                        // Enum.TryParse ignores case here, so "metadata" selects Metadata. The
                        // Search member would also parse at this point, but the check after the
                        // loop rejects it.
                        if (!Enum.TryParse<PdfInspectionMode>(
                                RequireValue(args, ref i, arg), true, out var mode))
                        {
                            // The message lists the modes the command accepts for this flag.
                            throw new ArgumentException(
                                "--inspect-mode must be Full, Metadata, Dimensions, Attachments, PageLabels, Bookmarks, Annotations, Forms, Links or "
                                + "Signatures.");
                        }
                        // A record with-expression copies the current inspection options and
                        // changes only Mode. Because of this, --inspect-mode and the limit flags
                        // below can appear in any order without overwriting each other.
                        options.InspectionOptions = options.InspectionOptions with
                        {
                            Mode = mode
                        };
                        break;
                    case "--inspect-first-page":
                        options.InspectionOptions = options.InspectionOptions with
                        {
                            FirstPage = ParseInt(
                                RequireValue(args, ref i, arg), 1, int.MaxValue, arg)
                        };
                        break;
                    case "--inspect-max-pages":
                        options.InspectionOptions = options.InspectionOptions with
                        {
                            MaxPages = ParseInt(RequireValue(args, ref i, arg), 1, 10000, arg)
                        };
                        break;
                    case "--inspect-max-text":
                        options.InspectionOptions = options.InspectionOptions with
                        {
                            MaxTextCharacters = ParseInt(
                                RequireValue(args, ref i, arg), 1, 16_000_000, arg)
                        };
                        break;
                    case "--inspect-max-mb":
                        options.InspectionOptions = options.InspectionOptions with
                        {
                            MaxFileBytes = 1024L * 1024L
                                * ParseInt(RequireValue(args, ref i, arg), 1, 1024, arg)
                        };
                        break;
                    case "--inspect-timeout":
                        options.InspectionOptions = options.InspectionOptions with
                        {
                            TimeoutMilliseconds = 1000
                                * ParseInt(RequireValue(args, ref i, arg), 1, 300, arg)
                        };
                        break;
                    case "--inspect-memory-mb":
                        options.InspectionOptions = options.InspectionOptions with
                        {
                            MaxWorkingSetBytes = 1024L * 1024L
                                * ParseInt(RequireValue(args, ref i, arg), 64, 2048, arg)
                        };
                        break;
                    case "--create-support-package":
                        // The support package path is recorded as specified; the package is not
                        // created during parsing.
                        options.CreateSupportPackagePath = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(CreateSupportPackagePath));
                        break;
                    case "--input":
                        // SplitInputs may turn one value into several entries. Each entry is
                        // appended, so repeated --input flags add to the list instead of replacing
                        // it.
                        foreach (var input in SplitInputs(RequireValue(args, ref i, arg)))
                        {
                            options._inputFiles.Add(input);
                        }
                        // The name is passed as the literal "InputFiles" rather than through
                        // nameof, so any code that looks it up with WasSpecified must use the same
                        // spelling.
                        options.MarkSpecified("InputFiles");
                        break;
                    case "--input-folder":
                        options.InputFolder = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(InputFolder));
                        break;
                    case "--top-level-only":
                        // This flag can only turn recursion off; no case here sets Recursive back
                        // to true.
                        options.Recursive = false;
                        options.MarkSpecified(nameof(Recursive));
                        break;
                    case "--flat-output":
                        // The same one-way pattern applies: this flag can only turn
                        // directory-structure preservation off.
                        options.PreserveDirectoryStructure = false;
                        options.MarkSpecified(nameof(PreserveDirectoryStructure));
                        break;
                    case "--output":
                        options.OutputDirectory = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(OutputDirectory));
                        break;
                    case "--tools":
                        options.ToolsDirectory = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(ToolsDirectory));
                        break;
                    case "--output-template":
                        options.OutputNamingTemplate = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(OutputNamingTemplate));
                        break;
                    case "--output-file":
                        // The output directory, tools directory, naming template and output file
                        // name are stored as given; none of them is checked for existence here.
                        options.OutputFileName = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(OutputFileName));
                        break;
                    case "--save-table-template":
                        // The table-template and cell-review paths below are stored as text only,
                        // and none of them is recorded as specified.
                        options.SaveTableTemplatePath = RequireValue(args, ref i, arg);
                        break;
                    case "--create-cell-review":
                        options.CreateCellReviewPath = RequireValue(args, ref i, arg);
                        break;
                    case "--apply-cell-review":
                        options.ApplyCellReviewPath = RequireValue(args, ref i, arg);
                        break;
                    case "--export-cell-review-task":
                        options.ExportCellReviewTask = RequireValue(args, ref i, arg);
                        break;
                    case "--preview-table-template":
                        options.PreviewTableTemplatePath = RequireValue(args, ref i, arg);
                        break;
                    case "--export-template-task":
                        options.ExportTemplateTask = RequireValue(args, ref i, arg);
                        break;
                    case "--template-pages":
                        options.TemplatePages = RequireValue(args, ref i, arg);
                        break;
                    case "--template-page":
                        // The template page number uses the bounds 1 and 10000; --template-pages,
                        // by contrast, keeps its raw text.
                        options.TemplatePage = ParseInt(
                            RequireValue(args, ref i, arg), 1, 10000, arg);
                        break;
                    case "--template-name":
                        options.TemplateName = RequireValue(args, ref i, arg);
                        break;
                    case "--delivery-report":
                        options.DeliveryReport = RequireValue(args, ref i, arg);
                        break;
                    case "--data-dir":
                        // Parse itself never accepts --data-dir. Whenever that token reaches this
                        // switch, parsing stops with this error.
                        throw new ArgumentException(
                            "--data-dir must be the leading startup option, before other commands.");
                    case "--show-data-paths":
                        options.ShowDataPaths = true;
                        break;
                    case "--export-workspace-metadata":
                        // The four workspace-metadata paths are stored independently; Parse does
                        // not enforce any relation between them.
                        options.ExportWorkspaceMetadata = RequireValue(
                            args, ref i, arg);
                        break;
                    case "--preview-workspace-metadata":
                        options.PreviewWorkspaceMetadata = RequireValue(
                            args, ref i, arg);
                        break;
                    case "--apply-workspace-metadata":
                        options.ApplyWorkspaceMetadata = RequireValue(
                            args, ref i, arg);
                        break;
                    case "--inspect-workspace-metadata":
                        options.InspectWorkspaceMetadata = RequireValue(
                            args, ref i, arg);
                        break;
                    case "--workspace-settings":
                        options.WorkspaceSettings = RequireValue(args, ref i, arg);
                        break;
                    case "--workspace-report":
                        // The report list is appended to, so each repeated --workspace-report adds
                        // one more entry.
                        options.WorkspaceReports.Add(RequireValue(args, ref i, arg));
                        break;
                    case "--workspace-target-settings":
                        options.WorkspaceTargetSettings = RequireValue(args, ref i, arg);
                        break;
                    case "--workspace-old-root":
                        options.WorkspaceOldRoot = RequireValue(args, ref i, arg);
                        break;
                    case "--workspace-new-root":
                        options.WorkspaceNewRoot = RequireValue(args, ref i, arg);
                        break;
                    case "--workspace-preview-hash":
                        // The preview hash is kept as the raw string, without any format check.
                        options.WorkspacePreviewHash = RequireValue(args, ref i, arg);
                        break;
                    case "--delivery-root":
                        // The delivery root, manifest, key, signature and fingerprint values are
                        // stored as strings; no key file or manifest is read during parsing.
                        options.DeliveryRoot = RequireValue(args, ref i, arg);
                        break;
                    case "--export-delivery-manifest":
                        options.ExportDeliveryManifest = RequireValue(args, ref i, arg);
                        break;
                    case "--verify-delivery-manifest":
                        options.VerifyDeliveryManifest = RequireValue(args, ref i, arg);
                        break;
                    case "--create-delivery-key":
                        options.CreateDeliveryKey = RequireValue(args, ref i, arg);
                        break;
                    case "--sign-delivery-manifest":
                        options.SignDeliveryManifest = RequireValue(args, ref i, arg);
                        break;
                    case "--verify-signed-delivery-manifest":
                        options.VerifySignedDeliveryManifest = RequireValue(args, ref i, arg);
                        break;
                    case "--delivery-private-key":
                        options.DeliveryPrivateKey = RequireValue(args, ref i, arg);
                        break;
                    case "--delivery-public-key":
                        options.DeliveryPublicKey = RequireValue(args, ref i, arg);
                        break;
                    case "--delivery-signature":
                        options.DeliverySignature = RequireValue(args, ref i, arg);
                        break;
                    case "--delivery-key-fingerprint":
                        options.DeliveryKeyFingerprint = RequireValue(args, ref i, arg);
                        break;
                    case "--ocr-layout-workspace":
                        // The OCR layout and reading-order paths are stored; how they combine is
                        // left to the code that uses these options.
                        options.OcrLayoutWorkspace = RequireValue(
                            args, ref i, arg);
                        break;
                    case "--ocr-reading-order":
                        options.OcrReadingOrderPath = RequireValue(
                            args, ref i, arg);
                        break;
                    case "--compare-ocr-engines":
                        options.CompareOcrInput = RequireValue(args, ref i, arg);
                        break;
                    case "--ocr-compare-page":
                        // The page number is parsed with int.Parse and the invariant culture, with
                        // no range applied here. Non-numeric text throws FormatException.
                        options.CompareOcrPage = int.Parse(
                            RequireValue(args, ref i, arg), CultureInfo.InvariantCulture);
                        break;
                    case "--ocr-compare-dpi":
                        // The DPI uses the same int.Parse path as the comparison page, with no
                        // bounds at this point.
                        options.CompareOcrDpi = int.Parse(
                            RequireValue(args, ref i, arg), CultureInfo.InvariantCulture);
                        break;
                    case "--ocr-compare-language":
                        options.CompareOcrLanguage = RequireValue(args, ref i, arg);
                        break;
                    case "--export-ocr-reading-text":
                        options.OcrReadingOrderOutput = RequireValue(args, ref i, arg);
                        break;
                    case "--export-ocr-layout":
                        options.OcrLayoutOutput = RequireValue(args, ref i, arg);
                        break;
                    case "--ocr-layout-pages":
                        options.OcrLayoutPages = RequireValue(args, ref i, arg);
                        break;
                    case "--ocr-layout-attempt":
                        options.OcrLayoutAttempt = RequireValue(args, ref i, arg);
                        break;
                    case "--ocr-layout-format":
                        // Enum.TryParse also accepts numeric strings such as "7", which can
                        // produce a value that is not a declared member. Enum.IsDefined rejects
                        // such values, so only the named formats get through.
                        if (!Enum.TryParse<OcrLayoutFormat>(RequireValue(args, ref i, arg), true, out var layoutFormat) || !Enum.IsDefined(typeof(OcrLayoutFormat), layoutFormat))
                        {
                            throw new ArgumentException("--ocr-layout-format must be Hocr or Alto.");
                        }

                        options.OcrLayoutFormat = layoutFormat;
                        break;
                    case "--bookmarks-from-pdf":
                        options.BookmarksFromPdfPath = RequireValue(args, ref i, arg);
                        break;
                    case "--export-bookmarks":
                        options.ExportBookmarksPath = RequireValue(args, ref i, arg);
                        break;
                    case "--import-bookmarks":
                        // PdfBookmarkInterchange.Read is called while parsing, so any exception it
                        // raises ends Parse at this flag.
                        options.PdfBookmarkOptions = PdfBookmarkInterchange.Read(RequireValue(args, ref i, arg));
                        options.MarkSpecified(nameof(PdfBookmarkOptions));
                        break;
                    case "--pdf-toc-json":
                        // The stream is opened for reading with FileShare.Read, so other readers
                        // can hold the file at the same time. A missing file fails here with the
                        // usual FileStream exception.
                        using (var input = new FileStream(
                            RequireValue(args, ref i, arg),
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read))
                        {
                            // The size is checked before any JSON is read. The limit is 16 * 1024
                            // * 1024 = 16,777,216 bytes, so a file of 16,777,217 bytes is
                            // rejected.
                            if (input.Length > 16 * 1024 * 1024)
                            {
                                throw new ArgumentException("Contents JSON exceeds 16MiB.");
                            }

                            // Deserialises straight from the stream with the shared task-import
                            // options. A document that is the JSON literal null yields null, which
                            // is turned into an ArgumentException.
                            options.PdfTocOptions = JsonSerializer.Deserialize<PdfTocOptions>(
                                input,
                                DesktopTaskImport.JsonOptions)
                                ?? throw new ArgumentException("Invalid contents options.");
                        }
                        // Validation runs after the using block, once the file handle is already
                        // closed.
                        PdfTocProcessor.Validate(options.PdfTocOptions);
                        options.MarkSpecified(nameof(PdfTocOptions));
                        break;
                    case "--pdf-labels-json":
                        var labelPath = RequireValue(args, ref i, arg);
                        // FileInfo.Length throws FileNotFoundException for a missing path, so that
                        // error comes before the 1,048,576-byte size check.
                        if (new FileInfo(labelPath).Length > 1024 * 1024)
                        {
                            throw new ArgumentException("Page label JSON exceeds 1MiB.");
                        }

                        // A fresh JsonSerializerOptions is built here, with property names matched
                        // case-insensitively and enums read from their names. These settings
                        // differ from the JsonOptions used for the other plan files.
                        options.PdfPageLabelOptions = JsonSerializer.Deserialize<PdfPageLabelOptions>(
                            File.ReadAllText(labelPath),
                            new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true,
                                Converters = { new JsonStringEnumConverter() }
                            }) ?? throw new ArgumentException("Invalid page label plan.");
                        options.MarkSpecified(nameof(PdfPageLabelOptions));
                        break;
                    case "--attachment-indices":
                        // Rebuilds the attachment options while carrying over any source hash
                        // already given. Because of this, --attachment-indices and
                        // --attachment-source-sha keep each other's value in either order; "2,5"
                        // gives Indices [2, 5].
                        options.PdfAttachmentOptions = new PdfAttachmentOptions
                        {
                            Indices = RequireValue(args, ref i, arg)
                                .Split(',')
                                .Select(v => int.Parse(v, CultureInfo.InvariantCulture))
                                .ToArray(),
                            SourceSha256 = options.PdfAttachmentOptions?.SourceSha256
                        };
                        options.MarkSpecified(nameof(PdfAttachmentOptions));
                        break;
                    case "--attachment-source-sha":
                        // This is the mirror of the indices case: it keeps earlier indices, or an
                        // empty array if none were given, and replaces only the hash.
                        options.PdfAttachmentOptions = new PdfAttachmentOptions
                        {
                            Indices = options.PdfAttachmentOptions?.Indices ?? Array.Empty<int>(),
                            SourceSha256 = RequireValue(args, ref i, arg)
                        };
                        options.MarkSpecified(nameof(PdfAttachmentOptions));
                        break;
                    case "--split-every":
                        // The three split flags all record the same PdfSplitOptions name. This
                        // check therefore makes them mutually exclusive: a second split flag of
                        // any kind, or a repeat of the first, is rejected.
                        if (options.WasSpecified(nameof(PdfSplitOptions)))
                        {
                            throw new ArgumentException(
                                "Select exactly one PDF split rule.");
                        }
                        options.PdfSplitOptions = new PdfSplitOptions
                        {
                            Mode = PdfSplitMode.PerPage,
                            PagesPerPart = int.Parse(
                                RequireValue(args, ref i, arg),
                                CultureInfo.InvariantCulture)
                        };
                        options.MarkSpecified(nameof(PdfSplitOptions));
                        break;
                    case "--split-bookmarks":
                        if (options.WasSpecified(nameof(PdfSplitOptions)))
                        {
                            throw new ArgumentException(
                                "Select exactly one PDF split rule.");
                        }
                        // Bookmark splitting takes no value, so the index does not move forward
                        // for this flag.
                        options.PdfSplitOptions = new PdfSplitOptions
                        {
                            Mode = PdfSplitMode.Bookmark
                        };
                        options.MarkSpecified(nameof(PdfSplitOptions));
                        break;
                    case "--split-max-bytes":
                        if (options.WasSpecified(nameof(PdfSplitOptions)))
                        {
                            throw new ArgumentException(
                                "Select exactly one PDF split rule.");
                        }
                        options.PdfSplitOptions = new PdfSplitOptions
                        {
                            Mode = PdfSplitMode.Size,
                            TargetBytes = long.Parse(
                                RequireValue(args, ref i, arg),
                                CultureInfo.InvariantCulture)
                        };
                        options.MarkSpecified(nameof(PdfSplitOptions));
                        break;
                    case "--page-range":
                        options.PageRange = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(PageRange));
                        break;
                    case "--input-password":
                    // The two spellings are aliases for the same field. secret: true is passed to
                    // RequireValue for all three password flags.
                    case "--password":
                        options.InputPassword = RequireValue(
                            args, ref i, arg, secret: true);
                        options.MarkSpecified(nameof(InputPassword));
                        break;
                    case "--owner-password":
                        options.OwnerPassword = RequireValue(
                            args, ref i, arg, secret: true);
                        options.MarkSpecified(nameof(OwnerPassword));
                        break;
                    case "--user-password":
                        options.UserPassword = RequireValue(
                            args, ref i, arg, secret: true);
                        options.MarkSpecified(nameof(UserPassword));
                        break;
                    case "--jpeg-quality":
                        // JPEG quality goes to ParseInt with the bounds 0 and 100.
                        options.JpegQuality = ParseInt(RequireValue(args, ref i, arg),
                            0, 100, arg);
                        options.MarkSpecified(nameof(JpegQuality));
                        break;
                    case "--ppt-slides":
                        // The PowerPoint settings are rebuilt as a whole object, copying the three
                        // fields this flag does not change from the current settings, or from a
                        // new default instance on first use. That way the four --ppt-* flags
                        // combine in any order.
                        var slideOptions = options.PowerPointPdfOptions ?? new PowerPointPdfExportOptions();
                        options.PowerPointPdfOptions = new PowerPointPdfExportOptions
                        {
                            Slides = RequireValue(args, ref i, arg),
                            Layout = slideOptions.Layout,
                            IncludeHiddenSlides = slideOptions.IncludeHiddenSlides,
                            HandoutOrder = slideOptions.HandoutOrder
                        };
                        // Each PowerPoint sub-setting records its own name ("PptSlides",
                        // "PptHidden", "PptLayout", "PptOrder") instead of a single name for the
                        // whole object.
                        options.MarkSpecified("PptSlides");
                        break;
                    case "--ppt-no-hidden":
                    case "--ppt-hidden":
                        var pptHiddenOptions = options.PowerPointPdfOptions ?? new PowerPointPdfExportOptions();
                        options.PowerPointPdfOptions = new PowerPointPdfExportOptions
                        {
                            Slides = pptHiddenOptions.Slides,
                            Layout = pptHiddenOptions.Layout,
                            IncludeHiddenSlides = arg == "--ppt-hidden",
                            HandoutOrder = pptHiddenOptions.HandoutOrder
                        };
                        options.MarkSpecified("PptHidden");
                        break;
                    case "--ppt-layout":
                        var layoutOptions = options.PowerPointPdfOptions ?? new PowerPointPdfExportOptions();
                        // Matching ignores case, and the IsDefined check rejects numeric strings
                        // that would parse to values that are not declared members.
                        if (!Enum.TryParse<PowerPointPdfLayout>(RequireValue(args, ref i, arg), true, out var pptLayout) ||
                            !Enum.IsDefined(typeof(PowerPointPdfLayout), pptLayout))
                        {
                            throw new ArgumentException(
                                "PowerPoint layout must be SlidePerPage, Handout1/2/3/4/6/9.");
                        }

                        options.PowerPointPdfOptions = new PowerPointPdfExportOptions
                        {
                            Slides = layoutOptions.Slides,
                            Layout = pptLayout,
                            IncludeHiddenSlides = layoutOptions.IncludeHiddenSlides,
                            HandoutOrder = layoutOptions.HandoutOrder
                        };
                        options.MarkSpecified("PptLayout");
                        break;
                    case "--ppt-handout-order":
                        var orderOptions = options.PowerPointPdfOptions ?? new PowerPointPdfExportOptions();
                        // The handout order follows the same parse-then-IsDefined rule; the other
                        // three PowerPoint fields are copied unchanged.
                        if (!Enum.TryParse<PowerPointHandoutOrder>(RequireValue(args, ref i, arg), true, out var pptOrder) ||
                            !Enum.IsDefined(typeof(PowerPointHandoutOrder), pptOrder))
                        {
                            throw new ArgumentException(
                                "PowerPoint handout order must be Horizontal or Vertical.");
                        }

                        options.PowerPointPdfOptions = new PowerPointPdfExportOptions
                        {
                            Slides = orderOptions.Slides,
                            Layout = orderOptions.Layout,
                            IncludeHiddenSlides = orderOptions.IncludeHiddenSlides,
                            HandoutOrder = pptOrder
                        };
                        options.MarkSpecified("PptOrder");
                        break;
                    case "--word-pages":
                        // The Word export settings use the same rebuild-and-copy approach across
                        // --word-pages, --word-view and the comment flags.
                        var wordOptions = options.WordPdfOptions ?? new WordPdfExportOptions();
                        options.WordPdfOptions = new WordPdfExportOptions
                        {
                            Pages = RequireValue(args, ref i, arg),
                            RevisionView = wordOptions.RevisionView,
                            IncludeComments = wordOptions.IncludeComments
                        };
                        options.MarkSpecified("WordPages");
                        break;
                    case "--word-view":
                        var wordViewOptions = options.WordPdfOptions ?? new WordPdfExportOptions();
                        // The revision view accepts declared member names only, matched without
                        // regard to case.
                        if (!Enum.TryParse<WordRevisionView>(RequireValue(args, ref i, arg), true, out var wordView) ||
                            !Enum.IsDefined(typeof(WordRevisionView), wordView))
                        {
                            throw new ArgumentException("Word view must be Final, Original or Markup.");
                        }

                        options.WordPdfOptions = new WordPdfExportOptions
                        {
                            Pages = wordViewOptions.Pages,
                            RevisionView = wordView,
                            IncludeComments = wordViewOptions.IncludeComments
                        };
                        options.MarkSpecified("WordView");
                        break;
                    case "--word-no-comments":
                    case "--word-comments":
                        var commentOptions = options.WordPdfOptions ?? new WordPdfExportOptions();
                        options.WordPdfOptions = new WordPdfExportOptions
                        {
                            Pages = commentOptions.Pages,
                            RevisionView = commentOptions.RevisionView,
                            IncludeComments = arg == "--word-comments"
                        };
                        options.MarkSpecified("WordComments");
                        break;
                    case "--excel-worksheet":
                        var excelOptions = options.ExcelPdfOptions ?? new ExcelPdfExportOptions();
                        // Worksheets are appended, not replaced: "--excel-worksheet Sheet1
                        // --excel-worksheet Totals" gives ["Sheet1", "Totals"] while the other
                        // Excel fields are carried over.
                        options.ExcelPdfOptions = new ExcelPdfExportOptions
                        {
                            Worksheets = excelOptions.Worksheets
                                .Concat(new[] { RequireValue(args, ref i, arg) })
                                .ToArray(),
                            PrintArea = excelOptions.PrintArea,
                            Orientation = excelOptions.Orientation,
                            FitToOnePageWide = excelOptions.FitToOnePageWide
                        };
                        options.MarkSpecified("ExcelWorksheets");
                        break;
                    case "--excel-print-area":
                        var areaOptions = options.ExcelPdfOptions ?? new ExcelPdfExportOptions();
                        // The print area is stored as raw text; only the orientation value is
                        // parsed and checked among the Excel settings.
                        options.ExcelPdfOptions = new ExcelPdfExportOptions
                        {
                            Worksheets = areaOptions.Worksheets,
                            PrintArea = RequireValue(args, ref i, arg),
                            Orientation = areaOptions.Orientation,
                            FitToOnePageWide = areaOptions.FitToOnePageWide
                        };
                        options.MarkSpecified("ExcelPrintArea");
                        break;
                    case "--excel-orientation":
                        var orientationOptions = options.ExcelPdfOptions ?? new ExcelPdfExportOptions();
                        // The orientation value must name a declared member, matched without
                        // regard to case, with numeric strings rejected through IsDefined.
                        if (!Enum.TryParse<ExcelPrintOrientation>(RequireValue(args, ref i, arg), true,
                                out var excelOrientation) ||
                            !Enum.IsDefined(typeof(ExcelPrintOrientation), excelOrientation))
                        {
                            throw new ArgumentException(
                                "Excel orientation must be Preserve, Portrait or " +
                                "Landscape.");
                        }

                        options.ExcelPdfOptions = new ExcelPdfExportOptions
                        {
                            Worksheets = orientationOptions.Worksheets,
                            PrintArea = orientationOptions.PrintArea,
                            Orientation = excelOrientation,
                            FitToOnePageWide = orientationOptions.FitToOnePageWide
                        };
                        options.MarkSpecified("ExcelOrientation");
                        break;
                    case "--excel-fit-one-page-wide":
                        var fitOptions = options.ExcelPdfOptions ?? new ExcelPdfExportOptions();
                        // This flag can only set fit-to-one-page-wide to true; no flag here clears
                        // it.
                        options.ExcelPdfOptions = new ExcelPdfExportOptions
                        {
                            Worksheets = fitOptions.Worksheets,
                            PrintArea = fitOptions.PrintArea,
                            Orientation = fitOptions.Orientation,
                            FitToOnePageWide = true
                        };
                        options.MarkSpecified("ExcelFitWide");
                        break;
                    case "--pdf-image-dpi":
                    case "--dpi":
                        // --dpi is an alias. The value goes to ParseInt with the bounds 36 and
                        // 1200.
                        options.PdfImageDpi = ParseInt(RequireValue(args, ref i, arg),
                            36, 1200, arg);
                        options.MarkSpecified(nameof(PdfImageDpi));
                        break;
                    case "--grayscale":
                        options.ImageGrayscale = true;
                        options.MarkSpecified(nameof(ImageGrayscale));
                        break;
                    case "--image-pattern":
                        options.ImageFileNamePattern = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(ImageFileNamePattern));
                        break;
                    case "--image-pdf-paper":
                        // The paper size and orientation are parsed through ParseDefinedEnum with
                        // the flag name passed along.
                        options.ImagePdfPaperSize = ParseDefinedEnum<ImagePdfPaperSize>(
                            RequireValue(args, ref i, arg), arg);
                        options.MarkSpecified(nameof(ImagePdfPaperSize));
                        break;
                    case "--image-pdf-orientation":
                        options.ImagePdfOrientation = ParseDefinedEnum<ImagePdfOrientation>(
                            RequireValue(args, ref i, arg), arg);
                        options.MarkSpecified(nameof(ImagePdfOrientation));
                        break;
                    case "--image-pdf-margin":
                        // The margin is a double in millimetres, bounded to 0 through 50 through
                        // ParseDouble.
                        options.ImagePdfMarginMillimeters = ParseDouble(
                            RequireValue(args, ref i, arg, true),
                            0, 50, arg);
                        options.MarkSpecified(nameof(ImagePdfMarginMillimeters));
                        break;
                    case "--pdf-rotation":
                    case "--rotation":
                        // --rotation is an alias; ParseRotation receives the raw text and the flag
                        // name.
                        options.PdfRotationDegrees = ParseRotation(
                            RequireValue(args, ref i, arg), arg);
                        options.MarkSpecified(nameof(PdfRotationDegrees));
                        break;
                    case "--watermark":
                        options.WatermarkText = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(WatermarkText));
                        break;
                    case "--ocr-user-words":
                        options.OcrUserWordsFile = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(OcrUserWordsFile));
                        break;
                    case "--ocr-language":
                        options.OcrLanguage = RequireValue(args, ref i, arg);
                        options.MarkSpecified(nameof(OcrLanguage));
                        break;
                    case "--ocr-engine":
                        // The OCR engine and preprocessing choices are parsed through ParseEnum,
                        // while the PDF mode, blank-page policy and quality policy below use their
                        // own parse helpers.
                        options.OcrEnginePreference = ParseEnum<OcrEnginePreference>(
                            RequireValue(args, ref i, arg), arg);
                        options.MarkSpecified(nameof(OcrEnginePreference));
                        break;
                    case "--ocr-preprocess":
                        options.OcrPreprocessingMode = ParseEnum<OcrPreprocessingMode>(
                            RequireValue(args, ref i, arg), arg);
                        options.MarkSpecified(nameof(OcrPreprocessingMode));
                        break;
                    case "--ocr-pdf-mode":
                        options.OcrPdfMode = ParseOcrPdfMode(RequireValue(args, ref i, arg), arg);
                        options.MarkSpecified(nameof(OcrPdfMode));
                        break;
                    case "--ocr-blank-pages":
                        options.OcrBlankPagePolicy = ParseOcrBlankPagePolicy(
                            RequireValue(args, ref i, arg), arg);
                        options.MarkSpecified(nameof(OcrBlankPagePolicy));
                        break;
                    case "--ocr-quality-policy":
                        options.OcrQualityPolicy = ParseOcrQualityPolicy(
                            RequireValue(args, ref i, arg), arg);
                        options.MarkSpecified(nameof(OcrQualityPolicy));
                        break;
                    case "--ocr-min-confidence":
                        // The confidence is a fraction in the range 0 to 1, so 75 percent is
                        // written as 0.75; a value of 75 falls outside the bounds passed to
                        // ParseDouble.
                        options.OcrMinimumMeanConfidence = ParseDouble(
                            RequireValue(args, ref i, arg), 0, 1, arg);
                        options.MarkSpecified(nameof(OcrMinimumMeanConfidence));
                        break;
                    case "--docx-layout":
                        options.DocxLayoutMode = ParseDocxLayoutMode(
                            RequireValue(args, ref i, arg), arg);
                        options.MarkSpecified(nameof(DocxLayoutMode));
                        break;
                    case "--consecutive-failure-limit":
                        // The failure limit accepts 0 through 10000; the transient retry count
                        // below accepts only 0 through 3.
                        options.ConsecutiveFailureLimit = ParseInt(
                            RequireValue(args, ref i, arg), 0, 10000, arg);
                        options.MarkSpecified(nameof(ConsecutiveFailureLimit));
                        break;
                    case "--transient-retries":
                        options.TransientRetries = ParseInt(
                            RequireValue(args, ref i, arg), 0, 3, arg);
                        options.MarkSpecified(nameof(TransientRetries));
                        break;
                    case "--max-concurrency":
                        // Concurrency is bounded to 1 through 16.
                        options.MaxConcurrency = ParseInt(
                            RequireValue(args, ref i, arg), 1, 16, arg);
                        options.MarkSpecified(nameof(MaxConcurrency));
                        break;
                    case "--worker-timeout":
                    case "--worker-timeout-seconds":
                        // Both spellings set the same field. The timeout is in seconds, from 0 to
                        // 86400, which is 24 hours.
                        options.WorkerTimeoutSeconds = ParseInt(
                            RequireValue(args, ref i, arg), 0, 86400, arg);
                        options.MarkSpecified(nameof(WorkerTimeoutSeconds));
                        break;
                    case "--use-worker":
                        options.UseWorker = true;
                        options.MarkSpecified(nameof(UseWorker));
                        break;
                    case "--stop-on-error":
                        options.StopOnError = true;
                        options.MarkSpecified(nameof(StopOnError));
                        break;
                    case "--unique-name":
                        // --unique-name, --overwrite and --skip-existing all write OutputPolicy,
                        // so the last one given wins: "--overwrite --skip-existing" ends with
                        // SkipExisting.
                        options.OutputPolicy = OutputPathPolicy.UniqueName;
                        options.MarkSpecified(nameof(OutputPolicy));
                        break;
                    case "--jpeg-target-json":
                        // From this point, each JSON plan file follows the same steps: check the
                        // file size through FileInfo.Length, read the whole text, deserialise it
                        // with the shared JsonOptions, turn a null result into an
                        // ArgumentException, then run the matching validator so a bad plan fails
                        // during parsing.
                        var jpegTargetPath = RequireValue(args, ref i, arg);
                        // The limit here is 65,536 bytes, so a file of 65,537 bytes is rejected
                        // before it is read.
                        if (new FileInfo(jpegTargetPath).Length > 65_536)
                            throw new ArgumentException("JPEG目标参数文件超过64KiB。");
                        options.ImageJpegTargetOptions = JsonSerializer.Deserialize<ImageJpegTargetOptions>(
                                File.ReadAllText(jpegTargetPath), JsonOptions)
                            ?? throw new ArgumentException("JPEG目标参数为空。");
                        ImageJpegTargetEncoder.ValidateOptions(options.ImageJpegTargetOptions);
                        options.MarkSpecified(nameof(ImageJpegTargetOptions));
                        break;
                    case "--image-frames":
                        options.ImageFrameOrder = RequireValue(args, ref i, arg);
                        // Only the syntax of the frame list is checked at parse time; the raw text
                        // is kept as given.
                        ImageFrameSelectionPolicy.ValidateSyntax(options.ImageFrameOrder);
                        options.MarkSpecified(nameof(ImageFrameOrder));
                        break;
                    case "--stitch-json":
                        var stitchPath = RequireValue(args, ref i, arg);
                        // This file has the same 65,536-byte limit as the JPEG target file.
                        if (new FileInfo(stitchPath).Length > 65_536)
                            throw new ArgumentException("拼接参数文件超过64KiB。");
                        options.ImageStitchOptions = JsonSerializer.Deserialize<ImageStitchOptions>(
                                File.ReadAllText(stitchPath), JsonOptions)
                            ?? throw new ArgumentException("拼接参数为空。");
                        ImageStitchBuilder.ValidateOptions(options.ImageStitchOptions);
                        options.MarkSpecified(nameof(ImageStitchOptions));
                        break;
                    case "--contact-sheet-json":
                        var contactSheetPath = RequireValue(args, ref i, arg);
                        // The limit is again 65,536 bytes, and it is checked before the file is
                        // read.
                        if (new FileInfo(contactSheetPath).Length > 65_536)
                            throw new ArgumentException("联系表参数文件超过64KiB。");
                        options.ImageContactSheetOptions = JsonSerializer.Deserialize<ImageContactSheetOptions>(
                                File.ReadAllText(contactSheetPath), JsonOptions)
                            ?? throw new ArgumentException("联系表参数为空。");
                        ImageContactSheetBuilder.ValidateOptions(options.ImageContactSheetOptions);
                        options.MarkSpecified(nameof(ImageContactSheetOptions));
                        break;
                    case "--attachment-import-json":
                        var attachmentImportPath = RequireValue(args, ref i, arg);
                        // Attachment import plans have a larger limit of 256 * 1024 = 262,144
                        // bytes.
                        if (new FileInfo(attachmentImportPath).Length > 256 * 1024)
                            throw new ArgumentException("附件导入参数文件超过256KiB。");
                        options.PdfAttachmentImportOptions = JsonSerializer.Deserialize<PdfAttachmentImportOptions>(
                                File.ReadAllText(attachmentImportPath), JsonOptions)
                            ?? throw new ArgumentException("附件导入参数为空。");
                        PdfAttachmentImporter.ValidateOptions(options.PdfAttachmentImportOptions, true);
                        options.MarkSpecified(nameof(PdfAttachmentImportOptions));
                        break;
                    case "--region-images-json":
                        var regionImagesPath = RequireValue(args, ref i, arg);
                        // Region image plans share the 262,144-byte limit.
                        if (new FileInfo(regionImagesPath).Length > 256 * 1024)
                            throw new ArgumentException("区域图片参数文件超过256KiB。");
                        options.PdfRegionImageOptions = JsonSerializer.Deserialize<PdfRegionImageOptions>(
                                File.ReadAllText(regionImagesPath), JsonOptions)
                            ?? throw new ArgumentException("区域图片参数为空。");
                        PdfRegionImageExporter.ValidateOptions(options.PdfRegionImageOptions, true);
                        options.MarkSpecified(nameof(PdfRegionImageOptions));
                        break;
                    case "--pdf-tiff-json":
                        var pdfTiffPath = RequireValue(args, ref i, arg);
                        // The PDF TIFF settings are deserialised as ImageTiffOptions and checked
                        // by ImageTiffPolicy.
                        if (new FileInfo(pdfTiffPath).Length > 65_536)
                            throw new ArgumentException("PDF TIFF参数文件超过64KiB。");
                        options.PdfTiffOptions = JsonSerializer.Deserialize<ImageTiffOptions>(
                                File.ReadAllText(pdfTiffPath), JsonOptions)
                            ?? throw new ArgumentException("PDF TIFF参数为空。");
                        ImageTiffPolicy.Validate(options.PdfTiffOptions);
                        options.MarkSpecified(nameof(PdfTiffOptions));
                        break;
                    case "--form-flatten-json":
                        var formFlattenPath = RequireValue(args, ref i, arg);
                        // Form flattening plans are limited to 65,536 bytes.
                        if (new FileInfo(formFlattenPath).Length > 65_536)
                            throw new ArgumentException("扁平化参数文件超过64KiB。");
                        options.PdfFormFlattenOptions = JsonSerializer.Deserialize<PdfFormFlattenOptions>(
                                File.ReadAllText(formFlattenPath), JsonOptions)
                            ?? throw new ArgumentException("扁平化参数为空。");
                        PdfFormFlattener.ValidateOptions(options.PdfFormFlattenOptions);
                        options.MarkSpecified(nameof(PdfFormFlattenOptions));
                        break;
                    case "--annotations-json":
                        var annotationsPath = RequireValue(args, ref i, arg);
                        // Annotation plans are allowed up to 1024 * 1024 = 1,048,576 bytes.
                        if (new FileInfo(annotationsPath).Length > 1024 * 1024)
                            throw new ArgumentException("批注计划超过1MiB。");
                        options.PdfAnnotationOptions = JsonSerializer.Deserialize<PdfAnnotationOptions>(
                                File.ReadAllText(annotationsPath), JsonOptions)
                            ?? throw new ArgumentException("批注计划为空。");
                        PdfAnnotationWriter.ValidateOptions(options.PdfAnnotationOptions);
                        options.MarkSpecified(nameof(PdfAnnotationOptions));
                        break;
                    case "--form-fill-json":
                        var formFillPath = RequireValue(args, ref i, arg);
                        // Form fill plans share the 1,048,576-byte limit.
                        if (new FileInfo(formFillPath).Length > 1024 * 1024)
                            throw new ArgumentException("填写参数文件超过1MiB。");
                        options.PdfFormFillOptions = JsonSerializer.Deserialize<PdfFormFillOptions>(
                                File.ReadAllText(formFillPath), JsonOptions)
                            ?? throw new ArgumentException("填写参数为空。");
                        PdfFormFiller.ValidateOptions(options.PdfFormFillOptions);
                        options.MarkSpecified(nameof(PdfFormFillOptions));
                        break;
                    case "--redaction-json":
                        var redactionPath = RequireValue(args, ref i, arg);
                        // Redaction plans are limited to 262,144 bytes.
                        if (new FileInfo(redactionPath).Length > 256 * 1024)
                            throw new ArgumentException("遮盖参数文件超过256KiB。");
                        options.PdfRasterRedactionOptions = JsonSerializer.Deserialize<PdfRasterRedactionOptions>(
                                File.ReadAllText(redactionPath), JsonOptions)
                            ?? throw new ArgumentException("遮盖参数为空。");
                        PdfRasterRedactor.ValidateOptions(
                            options.PdfRasterRedactionOptions,
                            true);
                        options.MarkSpecified(nameof(PdfRasterRedactionOptions));
                        break;
                    case "--metadata-json":
                        var metadataPath = RequireValue(args, ref i, arg);
                        // Metadata plans are limited to 65,536 bytes and are checked by
                        // PdfMetadataProcessor.Validate.
                        if (new FileInfo(metadataPath).Length > 65_536)
                            throw new ArgumentException("元数据参数文件超过64KiB。");
                        options.PdfMetadataOptions = JsonSerializer.Deserialize<PdfMetadataOptions>(
                                File.ReadAllText(metadataPath), JsonOptions)
                            ?? throw new ArgumentException("元数据参数为空。");
                        PdfMetadataProcessor.Validate(options.PdfMetadataOptions);
                        options.MarkSpecified(nameof(PdfMetadataOptions));
                        break;
                    case "--overwrite":
                        options.OutputPolicy = OutputPathPolicy.Overwrite;
                        options.MarkSpecified(nameof(OutputPolicy));
                        break;
                    case "--skip-existing":
                        options.OutputPolicy = OutputPathPolicy.SkipExisting;
                        options.MarkSpecified(nameof(OutputPolicy));
                        break;
                    case "--plan":
                        // The plan, dry-run, listing, worker-check, version and JSON switches take
                        // no value and are all recorded through MarkSpecified.
                        options.PlanOnly = true;
                        options.MarkSpecified(nameof(PlanOnly));
                        break;
                    case "--dry-run":
                        options.DryRun = true;
                        options.MarkSpecified(nameof(DryRun));
                        break;
                    case "--list-operations":
                        options.ListOperations = true;
                        options.MarkSpecified(nameof(ListOperations));
                        break;
                    case "--list-capabilities":
                        options.ListCapabilities = true;
                        options.MarkSpecified(nameof(ListCapabilities));
                        break;
                    case "--check-worker":
                        options.CheckWorker = true;
                        options.MarkSpecified(nameof(CheckWorker));
                        break;
                    case "--version":
                        options.VersionInfo = true;
                        options.MarkSpecified(nameof(VersionInfo));
                        break;
                    case "--json":
                        options.JsonOutput = true;
                        options.MarkSpecified(nameof(JsonOutput));
                        break;
                    default:
                        // An unknown flag lands here, and so does a bare value that no flag
                        // consumed, such as a stray file name. This case throws
                        // InvalidOperationException, unlike the ArgumentException used for bad
                        // values.
                        throw new InvalidOperationException($"Unknown argument: {arg}");
                }
            }

            // The checks from here on run after every token has been read, so they apply no matter
            // where a flag appeared.
            if (options.SearchPdfsStdin)
            {
                // The whole args array is scanned, values included. "--search-pdfs-stdin --json"
                // passes, while adding "--search-match-case" or any path throws.
                if (args.Any(arg => !arg.Equals("--search-pdfs-stdin",
                        StringComparison.OrdinalIgnoreCase) &&
                    !arg.Equals("--json", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ArgumentException(
                        "--search-pdfs-stdin accepts only --json; selected paths, query, passwords and limits belong in the bounded stdin JSON.");
                }
            }
            // Rejected after the loop, so "--inspect-mode search" fails wherever it appears on the
            // command line.
            if (options.InspectionOptions.Mode == PdfInspectionMode.Search)
            {
                throw new ArgumentException("Use --search-pdf for text search.");
            }

            // Any search-only option given without --search-pdf is an error, even when no search
            // path was intended.
            if (options.SearchPdfPath == null &&
                (options.SearchQuery != null ||
                 options.SearchQueryStdin ||
                 options.SearchMatchCase))
            {
                throw new ArgumentException(
                    "Search options require --search-pdf.");
            }
            if (options.SearchPdfPath != null)
            {
                // A search and an inspection cannot run in the same invocation.
                if (options.InspectPdfPath != null)
                {
                    throw new ArgumentException(
                        "Choose one PDF inspection command.");
                }
                // The comparison is true when both or neither source was given. With
                // --search-query x and no stdin flag it becomes true == false, which passes; with
                // neither it becomes false == false, which throws.
                if ((options.SearchQuery != null) == options.SearchQueryStdin)
                {
                    throw new ArgumentException(
                        "Specify exactly one --search-query or --search-query-stdin.");
                }
                if (options.SearchQuery != null)
                {
                    // Only a query given on the command line is checked here; a query read from
                    // stdin is not seen at parse time.
                    PdfTextSearchInspector.ValidateQuery(options.SearchQuery);
                }
            }
            // This runs on every parse, even with no inspection flags, so the default inspection
            // options must also pass validation.
            options.InspectionOptions.Validate();
            // Any token starting with "--inspect-" other than --inspect-workspace-metadata counts
            // as an inspection setting, values included. "--inspect-max-pages 5" alone throws, but
            // it is accepted next to --inspect-pdf or --search-pdf.
            if (options.InspectPdfPath == null &&
                options.SearchPdfPath == null && args.Any(
                value => value.StartsWith(
                    "--inspect-",
                    StringComparison.OrdinalIgnoreCase) &&
                !value.Equals(
                    "--inspect-workspace-metadata",
                    StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    "PDF inspection limits require --inspect-pdf.");
            }

            // The options are returned only after every cross-flag rule above has passed.
            return options;
        }
    }
}

/*
 * Prints the command-line help text and the version report to standard output. PrintUsage writes a
 * fixed block of literal lines: usage examples, options and operation notes, then a licensing
 * summary. It ends with a table built at run time from every ConversionOperation value, so that
 * section follows the enum rather than hand-written text. WriteVersion loads the build information
 * once and prints it either as a JSON envelope through the class's WriteJson helper or as
 * formatted text. Neither method reads arguments, keeps state or depends on call order; both only
 * write to the console.
 */
using System;
using System.Linq;
using System.Text.Json;
using Office3Convert.Contracts;
using Office3Convert.Core;

internal static partial class Program
{
    /// <summary>
    /// Writes the whole help screen in one pass and returns nothing. Only the final operations
    /// section is computed. Every other line is a literal, so nothing here reads, parses or
    /// validates arguments. An option renamed or added elsewhere must be updated in this text by
    /// hand.
    /// </summary>
    private static void PrintUsage()
    {
        // The header and the empty WriteLine calls below only shape the layout. A call with no
        // argument writes just a line terminator, which separates the Usage, Options and
        // Operations sections.
        Console.WriteLine("Office3Convert.Cli");
        Console.WriteLine();
        // The examples use the executable name as a literal. The file name that actually runs does
        // not change this text.
        Console.WriteLine("Usage:");
        Console.WriteLine("  Office3Convert.Cli.exe --operation PdfToText --input input.pdf --output out");
        // This example combines an OCR language tag with Worker execution. The following indented
        // note explains how page ranges apply to multi-frame images for the OCR operations.
        Console.WriteLine("  Office3Convert.Cli.exe --operation ImageOcrText --input scan.tiff --output out --ocr-language en-US --use-worker");
        Console.WriteLine("  ImageOcrText / ImageOcrSearchablePdf use native image pixels; --page-range selects frames.");
        // Shows the folder-input form. The Options section later states that --input-folder cannot
        // be combined with --input.
        Console.WriteLine("  Office3Convert.Cli.exe --operation WordToPdf --input-folder archive --output converted");
        Console.WriteLine();
        // Most option lines pad the option name to a fixed width so the descriptions line up. The
        // longer, self-describing lines do not follow that padding, so the column layout is only
        // approximate.
        Console.WriteLine("Options:");
        Console.WriteLine("  --license-status        Show registration status, without private registration data.");
        // The text promises that a failed import leaves the current license in place. Keep this
        // wording consistent with the import behaviour if either changes.
        Console.WriteLine("  --import-batchfolio-license <file.bflicense>  Verify and import an independent offline BatchFolio license; invalid input preserves the current license.");
        Console.WriteLine("  --import-batchfolio-license-stdin  Read bounded license text from redirected stdin, never from command arguments.");
        // These two lines say that status and capability queries report permissions and
        // environment readiness separately, and that tool readiness grants no license. The summary
        // lines at the end of the method repeat that separation.
        Console.WriteLine("  --edition-status --json Show public free/legacy purchase permissions by input type, separately from Modern/Net48 platform and runtime capabilities; status query exits 0 even when unregistered.");
        Console.WriteLine("  --list-operations/--list-capabilities --json retain existing fields and add isFree/requiresRegistration/permissionAllowed plus separate environmentAvailable/environmentReason and input-extension permissions. Tool readiness does not grant a license.");
        Console.WriteLine("  --list-legacy-products  List old paid product names and aliases.");
        Console.WriteLine("  --import-legacy-registration <ini> --legacy-product <id or name>  Import old registration.");
        Console.WriteLine("  --operation <name>       Required. Example: PdfToText, WordToPdf, ImageToPng.");
        // The %APPDATA% token is printed literally. This single-argument WriteLine overload
        // performs no environment expansion and no formatting.
        Console.WriteLine("  --preset <name>          Load a saved preset from %APPDATA%\\Office3Convert\\presets.json.");
        Console.WriteLine("  --config <path>          Load CLI defaults from a JSON config file.");
        Console.WriteLine("  --retry-failed <path>    Retry failed inputs from batch-summary JSONL or history.jsonl.");
        Console.WriteLine("  --retry-low-quality <p>  Retry successful OCR items below the report confidence threshold.");
        Console.WriteLine("  --resume <path>          Resume pending items from batch-summary JSONL or history.jsonl.");
        Console.WriteLine("  --pipeline-json <file>  Run saved ordered pipeline; --plan previews compatible step types. Ctrl+C cancels dependents.");
        // The braces in this schema description are printed as written. The single-string
        // WriteLine overload does not treat them as format placeholders, unlike the string.Format
        // call in the operations loop.
        Console.WriteLine("  --pipeline-secrets-stdin Read schema 1 JSON credentials from redirected stdin: {schemaVersion:1,steps:[{step:1,inputPassword:...,ownerPassword:...,userPassword:...}]}. Never save this secret payload.");
        // The resume help notes that passwords for pending steps must be entered again. This
        // matches the instruction above never to save the secrets payload.
        Console.WriteLine("  --pipeline-resume       With --pipeline-json, verify checkpoint fingerprints and reuse only completed unchanged steps; enter pending-step passwords again.");
        Console.WriteLine("  --inspect-transactions <output-folder>  Read-only transaction states, ownership and recovery reasons.");
        // The inspect and recover pair is described as read-only versus recovering only verified
        // inactive transactions, with active and unknown entries retained.
        Console.WriteLine("  --recover-transactions <output-folder>  Recover verified inactive transactions; active and unknown entries are retained.");
        Console.WriteLine("  --request-json <path>    Load one conversion task from JSON.");
        Console.WriteLine("  --batch-json <path>      Load conversion tasks from JSONL / NDJSON.");
        Console.WriteLine("  --export-request <path>  Write resolved CLI arguments as task JSON. Passwords are omitted.");
        Console.WriteLine("  --init-config <path>     Write an editable CLI defaults JSON file.");
        Console.WriteLine("  --init-task <path>       Write an editable task JSON template.");
        Console.WriteLine("  --init-batch <path>      Write an editable task JSONL template.");
        Console.WriteLine("  --summarize-report <p>   Summarize a batch-summary JSONL report.");
        // Describes a two-stage workflow. A preview produces a plan, the user fills confirmedPaths
        // explicitly, and only then does --apply-pipeline-cleanup act. The default keeps
        // everything.
        Console.WriteLine("  --pipeline-cleanup-preview <pipeline-checkpoint.json> [--enable-pipeline-cleanup --cleanup-days 30] --json. Default keep all; only expired verified intermediate single files eligible. Save returned plan, explicitly fill confirmedPaths, then --apply-pipeline-cleanup <plan.json> --json.");
        Console.WriteLine("  ImageToJpg task JSON: imageTransformOptions.jpegBackgroundColor = #RRGGBB. Explicit opaque sRGB background; empty/omitted retains old behavior. Preview shares actual alpha compositing.");
        Console.WriteLine("  Image task JSON: imageTransformOptions.metadata { exif: Remove|PreserveSupported (JPEG/TIFF), icc: Preserve|ConvertToSrgbAndRemove }. Explicit RGB ICC/EXIF policy; omitted retains legacy behavior.");
        Console.WriteLine("  --align-pdf-comparison <comparison.json> --output <root> [--json]. Derived page/translation candidates and overlays; original physical-page reports preserved; up to 40 pages, unique output directory.");
        // The search help states that results carry page and bounds but neither the query nor the
        // body text. The --search-query-stdin alternative keeps the query off the command line.
        Console.WriteLine("  --search-pdf <path> --search-query <text> | --search-query-stdin [--search-match-case] [--inspect-first-page N --inspect-max-pages N] [--json]. Native text only; no OCR; results contain page/bounds, no query/body.");
        Console.WriteLine("  --inspect-pdf <path>     Print PDF metadata such as pages, text, images, and sizes.");
        Console.WriteLine("  --search-pdfs-stdin [--json]  Read JSON {schemaVersion:1,query,inputs:[{path,password?}],matchCase?,limits?} from stdin; only explicit PDF paths, no folder scan. JSON results include native-text context; passwords are never saved.");
        Console.WriteLine("  --preview-table-form <mapping.json> [--password-stdin] [--json]  Read-only CSV/XLSX mapping and row preview.");
        // The --confirm value is the confirmationSha256 returned by the preview command. Running
        // the fill therefore depends on a preview having been run first.
        Console.WriteLine("  --fill-table-form <mapping.json> --confirm <preview confirmationSha256> [--tools <dir>] [--password-stdin] [--json]  Paid FillPdfForm per row; new output folders and rows.jsonl.");
        Console.WriteLine("  --list-ocr-models --tools <existing Tesseract directory> [--json]");
        Console.WriteLine("  --preview-ocr-models <local package.json> --tools <directory> --languages eng,chi_sim --save-preview <new.json> [--json]");
        // The OCR model commands form a sequence: list, preview with --save-preview, then apply
        // the saved preview. The apply step activates only the previewed languages.
        Console.WriteLine("  --apply-ocr-models <saved preview.json> [--json]  Validate actual model loading and activate only the previewed languages; no downloads.");
        Console.WriteLine("  --page-duplicate-review <JSON> --request-json <PDF task> checks up to 40 source pages, all retained by default.");
        Console.WriteLine("  --apply-page-duplicate-review <JSON> --request-json <PDF task> --export-page-duplicate-task <JSON> exports explicitly confirmed source-bound page deletion; run separately.");
        Console.WriteLine("  --auto-crop-review <JSON> --request-json <crop task> [--auto-crop-safe-margin-mm 3] detects unconfirmed page suggestions only.");
        Console.WriteLine("  --apply-auto-crop-review <JSON> --request-json <crop task> --export-auto-crop-task <JSON> binds explicitly confirmed pages; run the exported task separately.");
        Console.WriteLine("  --pipeline-report <attempt.json> [--json] reads actual step/item provenance; it does not run the pipeline.");
        Console.WriteLine("  WebP input: Modern only, installed WIC decoder must decode lossy/lossless/alpha probes. Still images only; no automatic codec installation, WebP output or animated first-frame fallback. Missing codec and Net48 disable WebP input. Free image outputs retain public rights; paid WebP inputs require existing full-suite registration because no historical WebP single-product token exists.");
        Console.WriteLine("  Signatures inspection: readonly signature field names and locations only; no signing, certificate/private-key access, CMS/digest/chain/time validation or legal certification. All verification statuses remain NotVerified; normal text contains metadata only, --json explicitly includes field names.");
        Console.WriteLine("  Links inspection: explicitly requested --json reports include targets; normal text contains counts/status only. Link targets are never opened. Page location uses existing PDF image preview permissions and runtime capability.");
        // Gives the accepted range for --inspect-max-pages and its default of 500. The limits on
        // the next three lines are stated the same way, as inclusive bounds.
        Console.WriteLine("  --inspect-mode <Full|Metadata|Dimensions|Attachments|PageLabels|Bookmarks|Annotations|Forms|Links|Signatures> --inspect-first-page <n> --inspect-max-pages <1..10000> (default 500).");
        Console.WriteLine("  Forms: read-only AcroForm names/types/values/widget locations in explicit --json reports; password-field values omitted, XFA/unknown structures reported, no signature trust validation.");
        Console.WriteLine("  --inspect-max-text <1..16000000> --inspect-max-mb <1..1024> --inspect-timeout <1..300 seconds> --inspect-memory-mb <64..2048>.");
        // Documents the inspection defaults and exit code 2 for partial or unreadable results.
        // Scripts may depend on that exit code.
        Console.WriteLine("  PDF inspection runs in Worker; defaults: 8 million characters, 256 MiB file/working set, 30 seconds. Partial/unreadable results return exit 2.");
        Console.WriteLine("  --create-support-package <zip>  Export redacted environment and recent log diagnostics.");
        Console.WriteLine("  --input <path>           Input file. Repeat for multiple files.");
        Console.WriteLine("  --input-folder <path>    Scan one input folder recursively; cannot be combined with --input.");
        Console.WriteLine("  --top-level-only         Do not scan input-folder subdirectories.");
        Console.WriteLine("  --flat-output            Do not preserve input-folder relative directories.");
        Console.WriteLine("  --output <folder>        Required output folder.");
        Console.WriteLine("  --tools <folder>         Tools folder. Defaults to the legacy CMD directory.");
        // The {name}, {stem}, {folder} and {index:000} tokens are literal text here, not format
        // items, because this overload does no formatting. The :000 suffix describes zero-padding
        // that the template feature applies.
        Console.WriteLine("  --output-template <text> Stem template: {name}, {stem}, {folder}, {index:000}; extension is retained.");
        Console.WriteLine("  --output-file <name>     Output file name for PDF merge, ComposePdfPages or ImagesToPdf.");
        // The three split rules are mutually exclusive, as "(one rule)" states. The byte bounds
        // run from 1024 to 536870912, which is 512 × 1024 × 1024.
        Console.WriteLine("  BurstPdf: --split-every <N> | --split-bookmarks | --split-max-bytes <1024..536870912> (one rule). Top-level local bookmarks; all pages covered.");
        Console.WriteLine("  --page-range <range>     Example: 1-3 or 1,4,8-10.");
        // The JPEG target mode is bounded by attempts: maximumAttempts defaults to 8 within 2..12,
        // and --jpeg-quality stays the ceiling. If no attempt meets targetBytes, the item fails
        // rather than writing an oversized file.
        Console.WriteLine("  Free ImageToJpg: --jpeg-target-json <options.json> with targetBytes, minimumQuality (1 default) and maximumAttempts (8 default, 2..12). --jpeg-quality remains the ceiling; bounded attempts retain the highest successful quality tried. Each output must meet the byte target or the item fails with existing outputs preserved. Does not resize automatically or claim losslessness/global optimality; original background/ICC/metadata policies continue. Actual quality/bytes/attempts are logged.");
        // Frame order examples such as "3,1,end" or "4-2" show reordering, reversal and repeats. A
        // blank value keeps every frame, within the stated limits on characters, segments and
        // exported frames.
        Console.WriteLine("  Free ImageToPng/Jpg/Bmp/Tiff: --image-frames <order> selects 1-based TIFF/GIF frames, e.g. 3,1,end or 4-2; repeats allowed. Blank preserves all frames. PNG/JPEG/BMP names follow export order; TIFF writes selected frames in one file. Existing transform/metadata/TIFF settings and source/transaction safeguards still apply. Explicit order safety budget: 32K characters, 1024 segments, 4096 exported frames. GIF reports retain original frame metadata plus explicit exportedFrameNumbers.");
        // Unlike the per-input ImageToTiff, this assembly numbers frames globally across all
        // inputs in queue order. --image-frames then selects from that combined sequence.
        Console.WriteLine("  ImageTiffAssembly (paid): selected inputs and all their frames form one global sequence in queue order; --image-frames can select/reverse/repeat those global frame numbers. One output .tif/.tiff; --plan --json includes source inventory and ordered frames. imageTransformOptions.tiff in --request-json controls None/Lzw/Zip or strictly monochrome Ccitt3/Ccitt4/Rle, optional dpiX/dpiY; absent DPI retains each frame. Reuses transforms/metadata and transactional output policies. Max 4096 source/output frames, 16M pixels/frame, 64M output pixels. The original free ImageToTiff remains per input.");
        Console.WriteLine("  ImagesStitchPng/Jpeg: --stitch-json <options.json>; direction Horizontal/Vertical, alignment Start/Center/End, optional crossSize (horizontal height / vertical width; blank keeps native size), spacing, explicit jpegBackgroundColor and --jpeg-quality. Queue order and all visible frames; independent paid output, transparent PNG, sRGB JPEG composite. No extra directory scan; same image composition safety budgets as contact sheets, <=16M canvas pixels and dimensions <=16384. Source EXIF is not copied; RGB ICC converted to sRGB.");
        Console.WriteLine("  ImagesContactSheetPng/Jpeg: --contact-sheet-json <options.json>; explicit columns/optional rows, thumbnailWidth/thumbnailHeight, padding, optional showFileNames (default false), JPEG background and --jpeg-quality. Queue order, every visible frame; transparent PNG or explicit JPEG composite. Paid rights required; no extra directory scan. Output <=16M pixels, sources <=16M/frame and 128M total, 4096 frame safety budget. Source EXIF is not copied; RGB profiles are converted to sRGB.");
        Console.WriteLine("  ImportPdfAttachments: --attachment-import-json <confirmed-selection.json>. Source SHA256, explicit local files, safe names and individual SHA256 required; 100 combined attachments, 32 MiB each/128 MiB total safety budgets. Preserve supported existing attachments and pages; no directory scan or attachment execution. The new PDF is unencrypted by default; use EncryptPdf afterward for password protection.");
        Console.WriteLine("  PdfRegionToPng/PdfRegionToJpg: --region-images-json <confirmed-plan.json>, --dpi <36..600>. Source SHA256 and visible-page physical-point rectangles required; outward-rounded crops exported in listed order. JPEG quality/grayscale supported. Modern renderer only, Win7 not certified.");
        Console.WriteLine("  PdfToTiff: --pdf-tiff-json <compression-dpi.json>, --page-range <range>, --dpi <render-dpi>. Optional TIFF DPI retags resolution; fax/RLE requires opaque pure black/white. Modern renderer only, Win7 not certified.");
        Console.WriteLine("  FlattenPdfForms: --form-flatten-json <confirmed-plan.json>. Source SHA256, reviewed visible appearances, ordinary single-line text/checkbox only; forms become native page content in a new PDF.");
        Console.WriteLine("  CropPdfMargins spread split: task pdfCropOptions.spreadSplit requires sourceSha256, confirmed, splitFraction 0.01..0.99 and optional rightToLeft. --plan --json lists output pages; unselected pages keep physical order.");
        Console.WriteLine("  CropPdfMargins poster: task pdfCropOptions.poster requires sourceSha256 and confirmed; columns/rows 1..8, A4/A3/Letter/Legal, Portrait/Landscape, marginMillimeters 0..30, overlapMillimeters 0..25, showMarks (margin >=5), RowsFirst/ColumnsFirst. --plan --json lists fixed paper and native tile coverage; only selected pages are output; at most 10000 sheets.");
        // Both adjustments accept -100..100, and zero leaves the image unchanged. The text also
        // notes that the adjustment runs after resizing.
        Console.WriteLine("  Image brightness/contrast: task imageTransformOptions.colorAdjustment {brightness,contrast}, each -100..100; zero is neutral. Applies to RGB after resize, alpha follows existing interpolation. PNG/TIFF previews match lossless outputs; JPEG retains lossy encoding.");
        Console.WriteLine("  NUpPdf booklet: task pdfNUpOptions.booklet {rightToLeft,backSideRotationDegrees:0|180}; landscape two columns/one row. --plan --json lists source mapping, explicit blanks and front/back pairs.");
        Console.WriteLine("  AddPdfAnnotations: --annotations-json <confirmed-plan.json>. Source SHA256 and visible-page rectangles in points required. Text/Highlight only; independent output is unencrypted. Use EncryptPdf afterwards if required.");
        Console.WriteLine("  FillPdfForm: --form-fill-json <confirmed-plan.json>. Source SHA256 and explicit field updates required; ordinary single-line text/checkbox only. XFA, signatures and unsupported fields reject.");
        // Warns that raster redaction discards all original text, vector and interactive content.
        // The DPI range here, 36..300, is narrower than the general --dpi range of 36-1200.
        Console.WriteLine("  RasterRedactPdf: --redaction-json <confirmed-plan.json>, --dpi <36..300>. Source SHA256 and visible-page rectangles required; all pages become raster images and original text/vector/interactive data is discarded. Modern renderer required.");
        Console.WriteLine("  EditPdfMetadata: --metadata-json <file>; null retains and empty clears title/author/subject/keywords. Standard XMP sync; unsupported XML/forms/signatures reject before publication.");
        Console.WriteLine("  --save-table-template <JSON> --request-json <manual task> --template-page <source page> [--template-name <name>]");
        Console.WriteLine("  --create-cell-review <JSON> --request-json <manual task> creates an independent original-cell snapshot.");
        Console.WriteLine("  --apply-cell-review <JSON> --request-json <manual task> --export-cell-review-task <JSON> binds reviewed values; run the exported task separately.");
        Console.WriteLine("  --preview-table-template <JSON> --input <PDF> --template-pages <range> [--export-template-task <JSON> --output <dir> --use-worker]");
        Console.WriteLine("  --delivery-report <batch JSONL> --delivery-root <dir> --export-delivery-manifest <JSON>");
        // --data-dir is marked as a leading startup option, so it is documented as coming before
        // the other arguments.
        Console.WriteLine("  [leading startup option] --data-dir <local directory> ...  (portable settings/logs; account-bound license/review data stays local)");
        Console.WriteLine("  --show-data-paths [--json]");
        Console.WriteLine("  --export-workspace-metadata <JSON> [--workspace-settings <settings JSON>] [--workspace-report <pipeline result JSON> ...]");
        Console.WriteLine("  --preview-workspace-metadata <JSON> [--workspace-target-settings <JSON>] [--workspace-old-root <dir> --workspace-new-root <dir>] --json");
        Console.WriteLine("  --apply-workspace-metadata <JSON> [same target/rebinding options] --workspace-preview-hash <reviewed preview SHA256>");
        Console.WriteLine("  --inspect-workspace-metadata <imported workspace-metadata.json> --json");
        Console.WriteLine("  --verify-delivery-manifest <JSON> --delivery-root <moved or original dir> [--json]");
        Console.WriteLine("  --create-delivery-key <new dir outside delivery root> --delivery-root <dir> [--json]");
        Console.WriteLine("  --sign-delivery-manifest <JSON> --delivery-root <dir> --delivery-private-key <o3key> --delivery-signature <JSON>");
        // Signed manifest verification takes a trusted key fingerprint separately from the public
        // key file. The key JSON alone is not treated as the trust anchor.
        Console.WriteLine("  --verify-signed-delivery-manifest <JSON> --delivery-root <dir> --delivery-signature <JSON> --delivery-public-key <JSON> --delivery-key-fingerprint <trusted SHA256>");
        Console.WriteLine("  --ocr-layout-workspace <dir> --export-ocr-layout <file> --ocr-layout-format Hocr|Alto");
        Console.WriteLine("  --ocr-layout-pages <physical range> [--ocr-layout-attempt <N GUID for one page>]");
        Console.WriteLine("  --ocr-reading-order <confirmed review.json> --export-ocr-reading-text <file.txt>");
        Console.WriteLine("  --compare-ocr-engines <PDF> --ocr-compare-page <physical page> --ocr-compare-dpi <36..600> --ocr-compare-language <BCP47>");
        Console.WriteLine("  --bookmarks-from-pdf <pdf> --export-bookmarks <csv|json> Export local bookmark plan. Unknown targets are listed and refuse partial export. EditPdfBookmarks --import-bookmarks <csv|json> uses the plan.");
        Console.WriteLine("  CreatePdfTableOfContents: --pdf-toc-json <file> optional; default uses original local bookmarks. Explicit entries use source physical pages and preserve original bookmarks.");
        Console.WriteLine("  EditPdfPageLabels: --pdf-labels-json <file> with ranges [{physicalPage:1,style:RomanLower,prefix:...,startNumber:1}]. Physical page ranges never use logical labels.");
        Console.WriteLine("  ExtractPdfAttachments: --attachment-indices 1,3 --attachment-source-sha <SHA256>. Inspect first with --inspect-pdf <file> --inspect-mode Attachments --json. No default selection.");
        Console.WriteLine("  --ocr-user-words <file> Local UTF-8 user words, one token per line; <=2MiB/10000 words/512 chars. Requires Tesseract; unsupported engines are rejected.");
        Console.WriteLine("  Per-page OCR task JSON: pages[].manualRotationDegrees 0/90/180/270; explicit 0 overrides automatic orientation, null inherits. Requires the modern raster engine.");
        Console.WriteLine("  --retry-categories <a,b> --retry-sequences <1,3> Filter --retry-failed by both category and original report sequence; unselected attempts remain unchanged.");
        // These deeply indented lines are continuation notes for the page-organizing operations,
        // not separate options. The @ suffix gives a per-page rotation, for example 3@90.
        Console.WriteLine("                          OrganizePdfPages: ordered pages with rotation, e.g. 3@90,1,2@180.");
        Console.WriteLine("                          ComposePdfPages: input:page with rotation, e.g. 1:2@90,2:1,1:1. Repeats allowed; input order is significant.");
        // The blank and pad-even entries take an explicit width x height in PDF points, with an
        // optional @ rotation on blank.
        Console.WriteLine("                          Both page organizers accept blank:595.27559055x841.88976378@90 (PDF points), and final pad-even:595.27559055x841.88976378.");
        // Duplex mode expects exactly two inputs, fronts then backs. reverse changes only the
        // backs' order, and append keeps unequal tails where reject refuses them.
        Console.WriteLine("                          ComposePdfPages: duplex:forward:reject or duplex:reverse:append (two inputs: fronts, backs; reverse affects backs; append keeps unequal tails).");
        Console.WriteLine("  --input-password <pw>    PDF or Word/Excel input password.");
        Console.WriteLine("  --password <pw>          Alias for --input-password.");
        Console.WriteLine("  --owner-password <pw>    PDF owner password for encryption.");
        Console.WriteLine("  --user-password <pw>     PDF user password for encryption.");
        Console.WriteLine("  --jpeg-quality <0-100>   JPEG quality.");
        Console.WriteLine("  PowerPointNotesToText exports speaker notes as Unicode TXT with source slide numbers; --ppt-slides / --ppt-hidden selection, no handout layout.");
        Console.WriteLine("  --ppt-slides <1-3,5,end>, --ppt-layout <SlidePerPage|Handout1|Handout2|Handout3|Handout4|Handout6|Handout9>, --ppt-hidden / --ppt-no-hidden, --ppt-handout-order <Horizontal|Vertical> (Office2010+) ");
        Console.WriteLine("  --word-pages <1-3,5,end>, --word-view <Final|Original|Markup>, --word-comments / --word-no-comments (Word PDF; private copy, Office 2010+) ");
        Console.WriteLine("  --excel-worksheet <name> (repeat), --excel-print-area <A1:D8>, --excel-orientation <Preserve|Portrait|Landscape>, --excel-fit-one-page-wide");
        Console.WriteLine("  --dpi <36-1200>          PDF image output DPI.");
        Console.WriteLine("  --grayscale              Grayscale PDF image output.");
        Console.WriteLine("  --image-pattern <text>   Tokens: {stem}, {page}, {page:0000}.");
        Console.WriteLine("  --image-pdf-paper <size> A4 (default), A3, Letter, Legal, or FitImage.");
        Console.WriteLine("  --image-pdf-orientation <value> Automatic (default), Portrait, or Landscape.");
        Console.WriteLine("  --image-pdf-margin <mm>  Image-to-PDF margin from 0 to 50 mm (default 10).");
        Console.WriteLine("  --rotation <degrees>     PDF rotate pages: 0, 90, 180, or 270.");
        Console.WriteLine("  --watermark <text>       PDF watermark text.");
        Console.WriteLine("  --ocr-language <tag>     Windows OCR language, for example en-US or zh-CN.");
        Console.WriteLine("  --ocr-engine <value>     auto, tesseract, or windows.");
        Console.WriteLine("  --ocr-preprocess <value> archive or none.");
        Console.WriteLine("  --ocr-pdf-mode <value>   preserve (default) or rasterize-all.");
        Console.WriteLine("  --ocr-blank-pages <mode> keep (default) or remove-confirmed.");
        Console.WriteLine("  --ocr-quality-policy <p> report-only (default) or fail-below-threshold.");
        Console.WriteLine("  --ocr-min-confidence <n> OCR page confidence threshold from 0 to 1.");
        Console.WriteLine("  --docx-layout <mode>     PDF-to-DOCX mode: editable (default) or fixed.");
        // Retries default to 0 and are capped at 3. The text excludes Office/SWF items, unknown
        // rollback states and changed inputs from retrying.
        Console.WriteLine("  --transient-retries <0..3>  Opt-in sharing/lock retries after safe rollback; defaults to 0. Office/SWF, unknown rollback and changed inputs are never retried.");
        // Zero disables the failure limit. A success resets the count and skips are not counted.
        // Items already scheduled still finish, so more than N failures can appear in the results.
        Console.WriteLine("  --consecutive-failure-limit <0..10000>  Stop scheduling after N completed failures (0 disables). Success resets; skips do not count. Already scheduled items finish; retries count only their final result. A triggered task also stops later JSONL tasks; --stop-on-error remains stricter.");
        Console.WriteLine("  --max-concurrency <n>    Parallel file conversions for non-Office batches.");
        Console.WriteLine("  --worker-timeout <sec>   Kill a Worker item after this many seconds. 0 disables.");
        Console.WriteLine("  --use-worker             Run through Worker process.");
        Console.WriteLine("  --stop-on-error          Stop after the first failed item.");
        // --unique-name, --overwrite and --skip-existing are the three output-collision choices.
        // Unique naming is described as the default.
        Console.WriteLine("  --unique-name            Use unique output names when target exists. This is the default.");
        Console.WriteLine("  --overwrite              Overwrite existing planned outputs.");
        Console.WriteLine("  --skip-existing          Skip items when planned output already exists.");
        Console.WriteLine("  --plan                   Print planned output paths without converting.");
        Console.WriteLine("  --dry-run                Validate and print the resolved request without converting.");
        Console.WriteLine("  --list-operations        Print supported operations.");
        Console.WriteLine("  --list-capabilities      Print detected capabilities.");
        Console.WriteLine("  --check-worker           Print Worker executable and dependency health.");
        Console.WriteLine("  --version                Print version, build, commit, runtime, and path info.");
        // --json is the switch that WriteVersion receives as jsonOutput, and it also changes list,
        // dry-run and summary output to JSON.
        Console.WriteLine("  --json                   Print list/dry-run/batch summary as JSON.");
        Console.WriteLine();
        // The closing summary separates free and paid operations. It says read-only queries and
        // plans do not authorize paid execution. The Free/Paid tags in the operations table below
        // come from the same permission service rather than from this text.
        Console.WriteLine("Public free: ten operations and their ordinary batching/CLI, without product file/page quotas or product watermarks.");
        Console.WriteLine("Paid operations require the original purchased scope; pipeline/watch/schedule execution requires valid legacy registration even with free steps.");
        Console.WriteLine("Read-only queries, plans and configuration editing do not authorize actual paid execution; tools and supported systems are checked separately.");
        Console.WriteLine("Start with examples/tasks/free/README.md and schemas/task.schema.json. Relative task paths use the CLI working directory; never save passwords in exported examples.");
        Console.WriteLine();
        // From here the output is generated, so the count and order of listed operations follow
        // the enum and not hand-written lines.
        Console.WriteLine("Operations:");
        // Enum.GetValues returns an untyped Array. The Cast from System.Linq turns it into typed
        // ConversionOperation values so the extension call and the permission check can take them
        // directly. Values come out in ascending order of their underlying numbers, not in source
        // or alphabetical order.
        foreach (var operation in Enum.GetValues(typeof(ConversionOperation)).Cast<ConversionOperation>())
        {
            // {0,-18} left-aligns the enum name in an 18-character field. For example, a
            // 9-character name gets 9 trailing spaces before the display name. A name longer than
            // 18 characters is not cut off and pushes that row's later columns right. The
            // bracketed tag is "Free" only when ProductPermissionService.IsFree returns true for
            // that value; otherwise it is "Paid".
            Console.WriteLine(string.Format("  {0,-18} {1} [{2}]", operation, operation.DisplayName(), ProductPermissionService.IsFree(operation) ? "Free" : "Paid"));
        }
    }

    /// <summary>
    /// Prints build details either for people or for machines, depending on jsonOutput.
    /// Office3BuildInfo.Load is called on every call, and exactly one of the two outputs is
    /// produced.
    /// </summary>
    private static void WriteVersion(bool jsonOutput)
    {
        // The same loaded object feeds both branches, so the JSON and text forms describe the same
        // build data.
        var build = Office3BuildInfo.Load();
        if (jsonOutput)
        {
            // The anonymous object adds a fixed envelope, schemaVersion 1 and kind "version", and
            // nests the build data under a build property. Consumers can check the kind and
            // version before reading fields. The return stops the text form from also being
            // printed, which would append non-JSON lines to machine-readable output.
            WriteJson(new { schemaVersion = 1, kind = "version", build });
            return;
        }

        // The text branch relies on FormatText for the whole layout, so any change to the
        // human-readable version output belongs there rather than here.
        Console.WriteLine(build.FormatText());
    }
}

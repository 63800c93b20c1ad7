/*
 * Builds, saves, loads and checks JSON review documents that pair the cells extracted from one
 * PDF's manual table regions with corrections to single cells, then applies those corrections to
 * extracted tables. A snapshot records the source PDF hash, a hash of the region plan, the
 * coordinate space and every original cell with its bounds. Save writes the document and returns
 * its full path and file hash. Later loads re-hash the file against that reference and compare the
 * stored source, plan and cells with a fresh snapshot, throwing IOException on any drift so stale
 * corrections are never applied. Validate bounds counts, sizes and identifiers on every path
 * before a document is returned or written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace Office3Convert.Core;

/// <summary>Handles bounded review files and snapshot drift before output. The source is never modified here.</summary>
public static class ManualTableReviewStore
{
    /// <summary>
    /// Upper bound on review file size, checked on the UTF-8 byte count of the JSON before writing
    /// and on file length when opening.
    /// </summary>
    public const int MaxBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Cell limit shared by Snapshot, for all extracted cells together, and Validate, for original
    /// cells and for corrections separately.
    /// </summary>
    public const int MaxCells = 50_000;

    /// <summary>
    /// Requires exactly one input file and manual table options, extracts the tables from that PDF
    /// and turns them into a review snapshot with no corrections.
    /// </summary>
    public static ManualTableReviewDocument Create(ConversionRequest request, CancellationToken token = default)
    {
        if (request.InputFiles.Count != 1 || request.PdfManualTableOptions is null) throw new ArgumentException(UiText.T("单元格复核须有一份PDF和明确人工区域。"));
        // Opening the source enforces the 256 MiB cap and, with read-only sharing, keeps other
        // writers off the file until extraction finishes.
        using var stream = OpenSource(request.InputFiles.Single());
        var tables = PdfManualTableExtractor.Extract(request, _ => { }, token);
        return Snapshot(request, tables);
    }

    internal static ManualTableReviewDocument Snapshot(
        ConversionRequest request,
        IReadOnlyList<PdfManualTable> tables
    )
    {
        // Cells are counted as long before any are built, so an oversized region fails here
        // instead of after allocating a large array.
        if (tables.Sum(table => table.Rows.Sum(row => (long)row.Count)) > MaxCells)
            throw new InvalidDataException(UiText.T("单元格复核最多50000格，请缩小区域。"));
        // Rows and columns become 1-based, and bounds come from column edges and row geometry: the
        // second cell of the first row gets Row 1, Column 2, Left Edges[1], Right Edges[2], and
        // Bottom and Top from RowGeometry[0].
        var cells = tables.SelectMany(table => table.Rows.SelectMany(
            (row, index) => row.Select((value, column) => new ManualTableSourceCell(
                table.Page, table.Region, index + 1, column + 1,
                table.Edges[column], table.RowGeometry[index].Bottom,
                table.Edges[column + 1], table.RowGeometry[index].Top, value))
        )).ToArray();
        var candidates = ManualTableMergePolicy.Candidates(tables);
        // Schema version is 1 and corrections start empty; merge candidates are stored as null
        // rather than as an empty list when none are found.
        var document = new ManualTableReviewDocument(
            1,
            ConversionInputFingerprint.Capture(request.InputFiles.Single()).Sha256,
            PlanFingerprint(request.PdfManualTableOptions),
            request.PdfManualTableOptions.CoordinateSpace.GetValueOrDefault(),
            cells, Array.Empty<ManualTableCellCorrection>()) { MergeCandidates = candidates.Count == 0 ? null : candidates };
        // Validating the fresh snapshot makes a snapshot that a later load would reject fail at
        // creation instead.
        Validate(document);
        return document;
    }

    public static PdfManualTableReviewReference Save(string path, ManualTableReviewDocument document)
    {
        Validate(document);
        if (!Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(UiText.T("单元格复核使用.json文件。"));
        // Copies the shared JSON options so indentation is turned on without changing the shared
        // instance.
        var json = JsonSerializer.Serialize(document, new JsonSerializerOptions(DesktopTaskImport.JsonOptions) { WriteIndented = true });
        if (System.Text.Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new InvalidDataException(UiText.T("单元格复核文件超过16MiB。"));
        AtomicFile.WriteAllText(path, json);
        // The returned SHA-256 is of the file as written; Load(reference) and OpenBound compare
        // against it to detect later edits.
        return new(Path.GetFullPath(path), Fingerprint(path));
    }

    /// <summary>
    /// Loads by path only, without a hash check; the document still has to pass Validate.
    /// </summary>
    public static ManualTableReviewDocument Load(string path)
    {
        using var stream = Open(path);
        var document = JsonSerializer.Deserialize<ManualTableReviewDocument>(stream, DesktopTaskImport.JsonOptions)
            ?? throw new InvalidDataException(UiText.T("单元格复核文件为空。"));
        Validate(document);
        return document;
    }

    public static ManualTableReviewDocument Load(PdfManualTableReviewReference reference)
    {
        using var stream = Open(reference.Path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        // Hex produces lowercase digits, so the comparison ignores case to accept a reference hash
        // written in either case.
        if (!Hex(sha.ComputeHash(stream)).Equals(reference.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException(UiText.T("单元格复核文件已变化，请重新载入。"));
        // Rewinds after hashing so deserialization reads exactly the bytes that were hashed.
        stream.Position = 0;
        var document = JsonSerializer.Deserialize<ManualTableReviewDocument>(stream, DesktopTaskImport.JsonOptions)
            ?? throw new InvalidDataException(UiText.T("单元格复核文件为空。"));
        Validate(document);
        return document;
    }

    public static string Fingerprint(string path)
    {
        using var stream = Open(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        return Hex(sha.ComputeHash(stream));
    }

    /// <summary>
    /// The plan hash covers the coordinate space and regions, plus the OCR directory and
    /// fingerprint when an OCR source is set, so changing any region or the OCR source invalidates
    /// earlier reviews.
    /// </summary>
    public static string PlanFingerprint(PdfManualTableOptions options)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var plan = JsonSerializer.Serialize(new { CoordinateSpace = options.CoordinateSpace.GetValueOrDefault(), options.Regions }, DesktopTaskImport.JsonOptions);
        if (options.OcrSource is { } ocr) plan += "\nOCR:" + ocr.Directory + ":" + ocr.Fingerprint;
        return Hex(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(plan)));
    }

    public static void Confirm(
        ManualTableReviewDocument document,
        ConversionRequest request,
        CancellationToken token = default
    )
    {
        // Re-extracts the tables from the PDF and requires the stored original cells to match the
        // fresh extraction exactly.
        ValidateAgainst(document, Create(request, token));
    }

    /// <summary>
    /// Checks the source hash, plan hash and coordinate space without re-extracting, so unlike
    /// Confirm it does not compare the original cells.
    /// </summary>
    public static void ConfirmSource(ManualTableReviewDocument document, ConversionRequest request, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested(); Validate(document);
        if (request.InputFiles.Count != 1 || request.PdfManualTableOptions is null)
            throw new ArgumentException(UiText.T("单元格复核须有一份PDF和明确人工区域。"));
        // The stream enforces the 256 MiB cap and keeps the file open with read-only sharing while
        // it is fingerprinted.
        using var stream = OpenSource(request.InputFiles.Single());
        var current = ConversionInputFingerprint.Capture(request.InputFiles.Single());
        if (!document.SourceSha256.Equals(current.Sha256, StringComparison.OrdinalIgnoreCase)
            || !document.RegionPlanSha256.Equals(PlanFingerprint(request.PdfManualTableOptions), StringComparison.OrdinalIgnoreCase)
            || document.CoordinateSpace != request.PdfManualTableOptions.CoordinateSpace.GetValueOrDefault())
            throw new IOException(UiText.T("单元格复核的源或区域已变化，请重新复核。"));
        token.ThrowIfCancellationRequested();
    }

    public static void ValidateAgainst(ManualTableReviewDocument document, ManualTableReviewDocument current)
    {
        // Cells are compared in order, so a reordered extraction also counts as drift.
        if (!document.SourceSha256.Equals(current.SourceSha256, StringComparison.OrdinalIgnoreCase)
            || !document.RegionPlanSha256.Equals(current.RegionPlanSha256, StringComparison.OrdinalIgnoreCase)
            || document.CoordinateSpace != current.CoordinateSpace
            || !document.OriginalCells.SequenceEqual(current.OriginalCells))
            throw new IOException(UiText.T("单元格复核的源、区域或原始提取结果已变化，请重新复核。"));
        Validate(document);
    }

    /// <summary>
    /// Yields the review file path when a review is referenced, followed by the OCR source inputs.
    /// </summary>
    public static IEnumerable<string> Inputs(ConversionRequest request)
    {
        var review = request.PdfManualTableOptions?.Review;
        return (review is null ? Array.Empty<string>() : new[] { review.Path }).Concat(
            PdfManualTableOcrSource.Inputs(request.PdfManualTableOptions?.OcrSource));
    }

    /// <summary>
    /// Returns null when no review is referenced; otherwise verifies the file hash, validates the
    /// document and compares it with a snapshot of the given tables, keeping the review file open
    /// inside the returned BoundReview until the caller disposes it.
    /// </summary>
    internal static BoundReview? OpenBound(
        ConversionRequest request,
        IReadOnlyList<PdfManualTable> tables,
        CancellationToken token)
    {
        var reference = request.PdfManualTableOptions?.Review;
        if (reference is null) return null;
        var stream = Open(reference.Path);
        try
        {
            token.ThrowIfCancellationRequested();
            using var sha = System.Security.Cryptography.SHA256.Create();
            if (!Hex(sha.ComputeHash(stream)).Equals(reference.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException(UiText.T("单元格复核文件已变化，请重新载入和明确应用。"));
            stream.Position = 0;
            var document = JsonSerializer.Deserialize<ManualTableReviewDocument>(stream, DesktopTaskImport.JsonOptions)
                ?? throw new InvalidDataException(UiText.T("复核文件为空。"));
            Validate(document);
            var expected = Snapshot(request, tables);
            if (!document.SourceSha256.Equals(expected.SourceSha256, StringComparison.OrdinalIgnoreCase)
                || !document.RegionPlanSha256.Equals(expected.RegionPlanSha256, StringComparison.OrdinalIgnoreCase)
                || document.CoordinateSpace != expected.CoordinateSpace
                || !document.OriginalCells.SequenceEqual(expected.OriginalCells))
                throw new IOException(UiText.T("单元格修订对应的来源、区域或原始单元格已变化，请重新复核。"));
            // The stream now belongs to BoundReview; the catch below disposes it on any failure
            // before this point.
            return new(stream, document);
        }
        catch { stream.Dispose(); throw; }
    }

    internal static IReadOnlyList<PdfManualTable> Apply(IReadOnlyList<PdfManualTable> tables, ManualTableReviewDocument document)
    {
        // Validate rejects duplicate (Region, Row, Column) keys, so ToDictionary cannot throw for
        // a validated document.
        var edits = document.Corrections.ToDictionary(edit => (edit.Region, edit.Row, edit.Column));
        // A correction with Region 2, Row 3, Column 1 replaces index [2][0] in every table whose
        // Region is 2; corrections are applied first, then merges, then column projection.
        var result = tables.Select(table => table with
        {
            Rows = table.Rows.Select((row, index) => row.Select((value, column) =>
                edits.TryGetValue((table.Region, index + 1, column + 1), out var edit) ? OutputValue(edit) : value).ToArray()).ToArray()
        }).ToArray();
        return ManualTableColumnPolicy.Project(
            ManualTableMergePolicy.Apply(result, document.Merges ?? Array.Empty<ManualTableMergeRange>()), document);
    }

    /// <summary>
    /// A Number correction with a rule yields the parsed number, or the raw text when the rule
    /// fails; a Number without a rule must parse or this throws; every other kind passes the text
    /// through.
    /// </summary>
    internal static string OutputValue(ManualTableCellCorrection correction) => correction.Kind switch
    {
        ManualTableCellKind.Number when correction.NumberRule is { } rule =>
            ManualTableNumberRules.TryNumber(correction.Value, rule, out var number) ? number : correction.Value,
        ManualTableCellKind.Number when PdfEditableWorkbookExporter.TryNumber(correction.Value, out var number) => number,
        ManualTableCellKind.Number => throw new ArgumentException(
            UiText.T("修订数字不能可靠写入Excel；长编号、前导零或不明确的数字格式请选择文本。")),
        _ => correction.Value
    };

    /// <summary>
    /// Reports Text when a Date does not parse or a Number fails its rule, matching the raw text
    /// that OutputValue falls back to.
    /// </summary>
    internal static ManualTableCellKind OutputKind(ManualTableCellCorrection correction) =>
        correction.Kind == ManualTableCellKind.Date && !ManualTableDateRules.TryDate(correction.Value, out _) ? ManualTableCellKind.Text :
        correction.Kind == ManualTableCellKind.Number && correction.NumberRule is { } rule
            && !ManualTableNumberRules.TryNumber(correction.Value, rule, out _) ? ManualTableCellKind.Text : correction.Kind;

    public static void Validate(ManualTableReviewDocument document)
    {
        // Hex here is the string overload, requiring 64 hex digits, the length of a SHA-256
        // digest.
        if (document.SchemaVersion != 1
            || !Hex(document.SourceSha256) || !Hex(document.RegionPlanSha256)
            || !Enum.IsDefined(typeof(PdfManualTableCoordinateSpace), document.CoordinateSpace) || document.OriginalCells is null
            || document.OriginalCells.Count is < 1 or > MaxCells || document.Corrections is null
            || document.Corrections.Count > MaxCells)
            throw new InvalidDataException(UiText.T("单元格复核版本、来源、区域或数量无效。"));
        var origins = new HashSet<(int, int, int)>();
        long size = 0;
        foreach (var cell in document.OriginalCells)
        {
            // Each original cell needs page 1 to 10,000, region 1 to 100, column 1 to 100, text up
            // to 32,767 characters, coordinates finite and within 0 to 100,000, positive width and
            // height, and a unique (Region, Row, Column).
            if (cell is null || cell.Page is < 1 or > 10_000 || cell.Region is < 1 or > 100
                || cell.Row < 1 || cell.Column is < 1 or > 100 || cell.Value is null
                || cell.Value.Length > 32_767 || !origins.Add((cell.Region, cell.Row, cell.Column))
                || new[] { cell.Left, cell.Bottom, cell.Right, cell.Top }.Any(value =>
                    double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 100_000)
                || cell.Left >= cell.Right || cell.Bottom >= cell.Top)
                throw new InvalidDataException(UiText.T("原始单元格标识、位置或文字无效。"));
            size += cell.Value.Length;
        }
        var edited = new HashSet<(int, int, int)>();
        foreach (var edit in document.Corrections)
        {
            // A correction must target an existing cell only once, and row 1 is the header, which
            // may not be typed as Number or Date.
            if (edit is null || !origins.Contains((edit.Region, edit.Row, edit.Column))
                || !edited.Add((edit.Region, edit.Row, edit.Column)) || edit.Value is null
                || edit.Value.Length > 32_767 || !Enum.IsDefined(typeof(ManualTableCellKind), edit.Kind)
                || edit.Row == 1 && edit.Kind is ManualTableCellKind.Number or ManualTableCellKind.Date)
                throw new InvalidDataException(UiText.T("修订单元格或类型无效；表头保持文本。"));
            if (edit.NumberRule is { } rule)
            {
                if (!Enum.IsDefined(typeof(ManualTableNumberRule), rule) || edit.Kind != ManualTableCellKind.Number)
                    throw new InvalidDataException(UiText.T("地区规则只用于明确数字类型，未知规则拒绝。"));
            }
            // Calling OutputValue makes a Number without a rule that cannot be parsed fail
            // validation instead of failing later during output.
            size += edit.Value.Length; OutputValue(edit);
        }
        // The limit covers the text of original cells and corrections together.
        if (size > 4_000_000) throw new InvalidDataException(UiText.T("单元格复核文字总量超过400万字符。"));
        ManualTableMergePolicy.Validate(document);
        ManualTableColumnPolicy.Validate(document);
    }

    private static FileStream Open(string path)
    {
        // Read-only sharing lets others read the file but blocks writers while it is open.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= MaxBytes) return stream;
        stream.Dispose(); throw new InvalidDataException(UiText.T("单元格复核文件超过16MiB。"));
    }

    private static FileStream OpenSource(string path)
    {
        const long Max = 256L * 1024 * 1024;
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= Max) return stream;
        stream.Dispose(); throw new InvalidDataException(UiText.T("复核源PDF最多256MiB。"));
    }

    /// <summary>
    /// Formats bytes as lowercase two-digit hex, giving 64 characters for a SHA-256 hash.
    /// </summary>
    private static string Hex(IEnumerable<byte> bytes) => string.Concat(bytes.Select(value => value.ToString("x2")));
    internal static bool Hex(string value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Holds the review file open for as long as the bound document is in use; disposing releases
    /// the file.
    /// </summary>
    internal sealed class BoundReview(FileStream stream, ManualTableReviewDocument document) : IDisposable
    {
        public ManualTableReviewDocument Document { get; } = document;
        public void Dispose() => stream.Dispose();
    }
}

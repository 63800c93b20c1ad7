/*
 * Runs one PDF page through the Windows and Tesseract OCR engines using a supplied conversion
 * callback. It checks that each saved per-page workspace belongs to the same unchanged source
 * page, the expected engine and the computed raster size, then packages both attempts as one
 * comparison result. Save writes that result as indented JSON through an output transaction while
 * holding read locks on the source and on the workspace inputs. Load reads such an index back.
 * Both rely on ReadPage, which rejects any index whose structure, fingerprints, hashes or page
 * data no longer match what is on disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Office3Convert.Core;

public static class PdfOcrEngineComparison
{
    /// <summary>
    /// Returns "unavailable" with a fixed reason for every argument combination; neither parameter
    /// is read.
    /// </summary>
    public static OcrEngineComparisonAvailability GetAvailability(
        string language, string tools)
    { return new OcrEngineComparisonAvailability(false, "双OCR引擎仅支持Modern，Net48/Win7不解禁Windows OCR。"); }

    public static async Task<OcrEngineComparisonResult> RunAsync(
        string input, int page, int dpi, string language,
        string tools, string output, string worker,
        string? password = null, CancellationToken token = default)
    {
        // The availability check runs before the permission demand and before any file access, so
        // an unavailable result throws NotSupportedException with its reason without touching the
        // input.
        var availability=GetAvailability(language,tools);
        if(!availability.Available)
            throw new NotSupportedException(availability.Reason);
        IndependentContentPermissions.DemandCurrent(IndependentContentKind.OcrText,input,output);
        // Each engine attempt goes through a new LegacyBridgeClient for the given worker.
        // RunCoreAsync takes the conversion as a delegate and does not depend on which converter
        // does the work.
        return await RunCoreAsync(input,page,dpi,language,tools,output,password,
            (request,cancellation)=>new LegacyBridgeClient().ConvertAsync(
                request,worker,null,cancellation),token).ConfigureAwait(false);
    }

    internal static async Task<OcrEngineComparisonResult> RunCoreAsync(
        string input, int page, int dpi, string language,
        string tools, string output, string? password,
        Func<ConversionRequest,CancellationToken,Task<ConversionResult>> convert,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Both paths are made absolute so that later comparisons against the InputFile recorded in
        // each workspace compare full paths.
        input=Path.GetFullPath(input);
        output=Path.GetFullPath(output);
        // Only the lower page bound is checked here; the upper bound comes from the loaded page
        // geometry and document below.
        if(dpi<36 || dpi>600 || page<1 || string.IsNullOrWhiteSpace(language) ||
            language.Length>80)
            throw new ArgumentException(UiText.T("双引擎页号、DPI或语言无效；DPI范围36～600。"));
        // The stream stays open with FileShare.Read for the whole method, so other processes can
        // read the source but not write it while both engines run.
        using var source=new FileStream(input,FileMode.Open,
            FileAccess.Read,FileShare.Read);
        if(source.Length>256L*1024*1024)
            throw new NotSupportedException(UiText.T("双引擎源PDF安全上限256MiB。"));
        var sourceBefore=ConversionInputFingerprint.Capture(input);
        var geometry=PdfManualTableGeometry.Load(input,page,password);
        // The expected raster in pixels is PDF points at 72 per inch, rounded up. A 612×792 pt
        // page at 300 DPI gives 2550×3300 = 8,415,000 pixels and passes. At 600 DPI it gives
        // 5100×6600 = 33,660,000, which exceeds the 16,000,000 limit and is rejected.
        double expectedWidth=Math.Ceiling(geometry.Width*dpi/72d);
        double expectedHeight=Math.Ceiling(geometry.Height*dpi/72d);
        if(geometry.PageCount>500 ||
            expectedWidth>16384||expectedHeight>16384||
            expectedWidth*expectedHeight>16000000)
            throw new NotSupportedException(
                UiText.T("双引擎源限500页；所选页每次渲染限1600万像素、各轴16384。"));

        // Builds two requests that differ only in engine, Windows first. The attempts list keeps
        // this order, and the result takes attempts[0] as Windows and attempts[1] as Tesseract.
        // Preprocessing is off, blank pages are kept and quality is only reported, so both engines
        // see the same raster.
        var requests=new OcrEnginePreference[]{OcrEnginePreference.Windows,
            OcrEnginePreference.Tesseract}
        .Select(engine=>new ConversionRequest
        {
            Operation=ConversionOperation.PdfOcrText,
            InputFiles=[input],OutputDirectory=output,ToolsDirectory=tools,
            InputPassword=password,
            OcrEnginePreference=engine,
            OcrLanguage=language,
            OcrPreprocessingMode=OcrPreprocessingMode.None,
            OcrBlankPagePolicy=OcrBlankPagePolicy.Keep,
            OcrQualityPolicy=OcrQualityPolicy.ReportOnly,
            PdfImageDpi=dpi,PageRange=page.ToString(CultureInfo.InvariantCulture),
            OutputPolicy=OutputPathPolicy.UniqueName,
            PerPageOcrOptions=new PerPageOcrOptions{ Pages=[new OcrPageParameters {
                Page=page,Language=language,Dpi=dpi,
                Preprocessing=OcrPreprocessingMode.None }] },
            WorkerTimeoutSeconds=60
        }).ToArray();
        var attempts=new List<OcrEngineComparisonAttempt>();
        foreach(var request in requests)
        {
            token.ThrowIfCancellationRequested();
            // The source fingerprint is re-checked before each engine, so a source that changes
            // between the two runs stops the comparison.
            if(!sourceBefore.MatchesCurrent())
                throw new IOException(UiText.T("源已变化，停止双引擎识别。"));
            var conversion=await convert(request,token).ConfigureAwait(false);
            if(!conversion.Succeeded)
                throw new InvalidDataException(UiText.T("独立OCR尝试未成功，不能组成双引擎结果。"));
            // Single throws unless the conversion returned exactly one output file, which is then
            // loaded as the OCR workspace.
            var workspace=conversion.OutputFiles.Single();
            var document=PdfPerPageOcrRunner.Load(workspace);
            var sourcePage=document.Pages[page-1];
            var expectedEngine=request.OcrEnginePreference==OcrEnginePreference.Tesseract?
                OcrEngineKind.Tesseract:OcrEngineKind.Windows;
            // Binds the workspace to this run. It must have the same source hash and full path,
            // the requested engine recorded on the page, and word geometry at the requested DPI
            // and computed raster size. Confidence must be available for Tesseract only.
            if(document.SourceSha256!=sourceBefore.Sha256 ||
                !string.Equals(Path.GetFullPath(document.InputFile),input,
                StringComparison.OrdinalIgnoreCase) ||
                sourcePage.Quality?.Engine!=expectedEngine ||
                sourcePage.WordGeometry is not{} wordGeometry ||
                wordGeometry.Dpi!=dpi ||
                wordGeometry.RasterWidth!=expectedWidth ||
                wordGeometry.RasterHeight!=expectedHeight ||
                wordGeometry.ConfidenceAvailable!=
                    (expectedEngine==OcrEngineKind.Tesseract))
                throw new InvalidDataException(
                    UiText.T("双引擎结果未绑定同一源页、预期引擎或真实评分能力。"));
            // The workspace fingerprint is captured now so ReadPage can later detect a modified
            // workspace. Mean confidence is kept for Tesseract and stored as null for Windows.
            attempts.Add(new OcrEngineComparisonAttempt(
                expectedEngine,Path.GetFullPath(workspace),
                PerPageOcrPolicy.WorkspaceFingerprint(
                    new PerPageOcrOptions{ PreviousWorkspaceDirectory=workspace }),
                wordGeometry.AttemptId,wordGeometry.Words.Count,
                expectedEngine==OcrEngineKind.Tesseract?(double?)sourcePage.Quality.MeanConfidence:null));
        }
        token.ThrowIfCancellationRequested();
        // A last source check after both engines, so the combined result never spans a changed
        // source.
        if(!sourceBefore.MatchesCurrent())
            throw new IOException(UiText.T("源已变化，不能组合两引擎结果。"));
        // Two attempts that share an attempt id or a workspace path, compared case-insensitively,
        // are not independent and are rejected.
        if(attempts[0].AttemptId==attempts[1].AttemptId ||
            attempts[0].Workspace.Equals(attempts[1].Workspace,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                UiText.T("两引擎必须保存独立尝试和工作区。"));
        return new OcrEngineComparisonResult(input,sourceBefore.Sha256,page,dpi,
            language,attempts[0],attempts[1]);
    }

    public static string Save(OcrEngineComparisonResult result,
        string path, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        path=Path.GetFullPath(path);
        if(!Path.GetExtension(path).Equals(".json",StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(UiText.T("双引擎索引须保存JSON。"));
        var attempts=new[]{result.Windows,result.Tesseract};
        foreach(var attempt in attempts)
        {
            // Each attempt is validated against its workspace before any lock is taken. A trailing
            // separator is then appended to the workspace path, so a workspace at C:\ws rejects
            // C:\ws\index.json but not C:\ws2\index.json.
            ReadPage(result,attempt);
            var protectedWorkspace=Path.GetFullPath(attempt.Workspace)
                .TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            if(path.StartsWith(protectedWorkspace,StringComparison.OrdinalIgnoreCase))
                throw new IOException(UiText.T("双引擎索引须放在原识别工作区之外。"));
        }
        // The protected set is the source PDF plus each workspace's auxiliary inputs; the
        // transaction is also given this set.
        var protectedInputs=new[]{result.InputFile}
            .Concat(attempts.SelectMany(a=>PerPageOcrPolicy
                .AuxiliaryInputs(new PerPageOcrOptions
                {
                    PreviousWorkspaceDirectory=a.Workspace
                }))).ToArray();
        var protectedLocks=new List<FileStream>();
        try
        {
            // Every protected input is opened read-only with FileShare.Read. If one open throws,
            // the finally block releases those already opened.
            foreach(var protectedInput in protectedInputs)
                protectedLocks.Add(new FileStream(protectedInput,
                    FileMode.Open,FileAccess.Read,FileShare.Read));
            // Validation is repeated under the locks, so the state written out is the state that
            // stays locked until commit.
            foreach(var attempt in attempts)
                ReadPage(result,attempt);
            using var transaction=new ConversionOutputTransaction(
                Path.GetDirectoryName(path), OutputPathPolicy.UniqueName,
                protectedInputs);
            // The file is written into the transaction's staging directory. Commit uses the
            // UniqueName policy, so the returned path may differ from the requested one.
            var staged=Path.Combine(transaction.StagingDirectory,Path.GetFileName(path));
            Directory.CreateDirectory(transaction.StagingDirectory);
            File.WriteAllText(staged,JsonSerializer.Serialize(result,new JsonSerializerOptions(DesktopTaskImport.JsonOptions){ WriteIndented=true }));
            // Reloading the staged file runs it through deserialization and ReadPage again, so an
            // index that Load would reject is never committed.
            Load(staged);
            token.ThrowIfCancellationRequested();
            return transaction.Commit(new[]{staged},null).Single();
        }
        finally
        { foreach(var protectedLock in protectedLocks) protectedLock.Dispose(); }
    }

    public static OcrEngineComparisonResult Load(string path)
    {
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        // The 1 MiB size cap is checked before deserializing anything.
        if(stream.Length>1024*1024)
            throw new InvalidDataException(UiText.T("双引擎索引超过1MiB。"));
        var result=JsonSerializer.Deserialize<OcrEngineComparisonResult>(
            stream,DesktopTaskImport.JsonOptions)??throw new InvalidDataException(
            UiText.T("双引擎索引为空。"));
        // Both attempts are validated; each call re-hashes the source file and reloads its
        // workspace.
        ReadPage(result,result.Windows);
        ReadPage(result,result.Tesseract);
        return result;
    }

    public static PdfPerPageOcrPage ReadPage(
        OcrEngineComparisonResult result, OcrEngineComparisonAttempt attempt)
    {
        // These checks hold whichever attempt is passed. Tesseract's mean confidence must be
        // present, finite and within 0 to 1.
        if(result.SchemaVersion!=1 || result.Windows is null ||
            result.Tesseract is null || attempt is null || result.InputFile is null ||
            result.SourceSha256 is null || result.SourceSha256.Length!=64 ||
            result.Page<1 || result.Page>500 || result.Dpi<36 || result.Dpi>600 ||
            result.Language is null || result.Language.Length<1 ||
            result.Language.Length>80 ||
            result.Windows.Workspace is null || result.Tesseract.Workspace is null ||
            attempt.WorkspaceFingerprint is null || attempt.AttemptId is null ||
            result.Tesseract.MeanConfidence is not{ } tesseractMeanConfidence ||
            Double.IsNaN(tesseractMeanConfidence) ||
            Double.IsInfinity(tesseractMeanConfidence) ||
            tesseractMeanConfidence<0 || tesseractMeanConfidence>1)
            throw new InvalidDataException(
                UiText.T("双引擎索引结构或真实评分无效。"));
        // The Windows attempt must carry no mean confidence; the two attempts must have distinct
        // ids and workspaces.
        if(result.Windows.Engine!=OcrEngineKind.Windows ||
            result.Tesseract.Engine!=OcrEngineKind.Tesseract ||
            result.Windows.AttemptId==result.Tesseract.AttemptId ||
            result.Windows.Workspace.Equals(result.Tesseract.Workspace,
                StringComparison.OrdinalIgnoreCase) ||
            result.Windows.MeanConfidence is not null)
            throw new InvalidDataException(
                UiText.T("双引擎索引没有独立尝试或伪造了Windows置信度。"));
        // The attempt is compared with the result's attempt for its own Engine. One that does not
        // match that member is rejected.
        if(attempt!=(attempt.Engine==OcrEngineKind.Windows ?
                result.Windows:result.Tesseract))
            throw new InvalidDataException(
                UiText.T("此尝试不属于当前双引擎索引。"));
        var document=PdfPerPageOcrRunner.Load(attempt.Workspace);
        // The fingerprint is recomputed from the workspace on disk and compared with the one
        // captured when the index was built.
        if(PerPageOcrPolicy.WorkspaceFingerprint(new PerPageOcrOptions
        {
            PreviousWorkspaceDirectory=attempt.Workspace
        })!=attempt.WorkspaceFingerprint)
            throw new IOException(UiText.T("已有OCR工作区已变化，不能复用旧双引擎索引。"));
        // The source hash is recomputed from the file on disk, not taken from the workspace. The
        // page must also fall within the workspace's page count.
        if(document.SourceSha256!=result.SourceSha256 ||
            ConversionInputFingerprint.Capture(result.InputFile)
                .Sha256!=result.SourceSha256 ||
            !string.Equals(Path.GetFullPath(document.InputFile),
                Path.GetFullPath(result.InputFile),StringComparison.OrdinalIgnoreCase) ||
            result.Page<1 || result.Page>document.PageCount)
            throw new IOException(UiText.T("双引擎索引的源或页已变化。"));
        var page=document.Pages[result.Page-1];
        var geometry=page.WordGeometry;
        // Checks that the stored page still matches the attempt: engine, attempt id, DPI, word
        // count, confidence availability and Tesseract mean confidence (null for Windows).
        if(page.Quality?.Engine!=attempt.Engine || geometry is null ||
            geometry.AttemptId!=attempt.AttemptId ||
            geometry.Dpi!=result.Dpi ||
            geometry.Words.Count!=attempt.WordCount ||
            geometry.ConfidenceAvailable!=
                (attempt.Engine==OcrEngineKind.Tesseract) ||
            attempt.MeanConfidence!=(attempt.Engine==OcrEngineKind.Tesseract ?
                (double?)page.Quality.MeanConfidence:null))
            throw new IOException(
                UiText.T("双引擎索引与已有尝试不一致。"));
        return page;
    }
}

/// <summary>
/// One OCR page loaded from a workspace; its Quality and WordGeometry may be null, and ReadPage
/// rejects a null WordGeometry.
/// </summary>
public sealed class PdfPerPageOcrPage
{
    public int Page { get; init; }
    public string Text { get; init; } = "";
    public OcrPageParameters Parameters { get; init; } = new();
    public OcrQualityMetrics? Quality { get; init; }
    public OcrWordGeometry? WordGeometry { get; init; }
}

/// <summary>
/// A per-page OCR workspace document; this file indexes Pages by page number minus one and compares
/// SourceSha256 and InputFile against the comparison index.
/// </summary>
public sealed class PdfPerPageOcrDocument
{
    public int SchemaVersion { get; init; } = 1;
    public string InputFile { get; init; } = "";
    public string SourceSha256 { get; init; } = "";
    public string DocumentSha256 { get; init; } = "";
    public ConversionOperation Operation { get; init; }
    public int PageCount { get; init; }
    public IReadOnlyList<PdfPerPageOcrPage> Pages { get; init; } =
        Array.Empty<PdfPerPageOcrPage>();
}

/*
 * Scans one OCR page's text with regular expressions for currency amounts, decimals with several
 * separators, date-shaped strings and digit tokens, and groups each flagged character span with
 * the set of rules that flagged it. OCR words are first aligned to text offsets in order, so that
 * confidence for a span can be found by binary search. Each candidate gets an id hashed from the
 * source hash, attempt id, page, offsets and fragment hash. Accept recomputes that id against the
 * stored original text, applies a human replacement to the page's current revision and appends a
 * decision record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

/// <summary>基于OCR按词几何生成的完整数字复核候选。</summary>
public static class OcrNumericReviewRules
{
    /// <summary>
    /// Every pattern is culture-invariant and times out after 250 ms, so a pathological page throws
    /// a regex timeout instead of hanging.
    /// </summary>
    private static Regex Pattern(string expression) => new(expression,RegexOptions.CultureInvariant,TimeSpan.FromMilliseconds(250));
    private static readonly Regex Amount=Pattern(@"(?:[¥￥$€£]|CNY|RMB|USD|EUR)[ \t]*[+-]?[0-9OoIl][0-9OoIl,.]*");
    /// <summary>
    /// Needs at least two separators, e.g. "1.234,5" or "1,2,3", where the decimal mark is
    /// ambiguous; a single separator such as "3.14" does not match.
    /// </summary>
    private static readonly Regex Decimal=Pattern(@"(?<![\w])\d+(?:[.,]\d*){2,}(?![\w])");
    private static readonly Regex Date=Pattern(@"(?<!\d)\d{4}[-/.]\d{1,2}[-/.]\d{1,2}(?!\d)");
    private static readonly Regex Token=Pattern(@"[A-Za-z0-9]+(?:[.,][A-Za-z0-9]+)*");
    public static IReadOnlyList<OcrNumericReviewCandidate> Analyze(PdfPerPageOcrDocument document,int pageNumber,OcrNumericReviewOptions? options=null,CancellationToken token=default)
    {
        // The threshold must lie in 0..1, and NaN is rejected explicitly because every comparison
        // with it is false.
        options??=new(); token.ThrowIfCancellationRequested();
        if(double.IsNaN(options.ConfidenceThreshold)||options.ConfidenceThreshold<0||options.ConfidenceThreshold>1) throw new ArgumentException(UiText.T("置信度阈值必须为0～1。"));
        var page=document.Pages.SingleOrDefault(p=>p.Page==pageNumber)??throw new ArgumentException(UiText.T("OCR源页不存在。"));
        if(page.Text.Length>8_000_000) throw new InvalidDataException(UiText.T("OCR正文过大。"));
        var candidates=new Dictionary<(int Start,int Length),HashSet<OcrNumericReviewRule>>();
        var located=new List<(int Start,int Length,double? Confidence)>();int search=0;
        // Words are searched left to right from a moving offset, so each must occur after the
        // previous one. The first word not found stops alignment, and later words get no offsets
        // or confidence. Confidence is null when the geometry says none is available.
        foreach(var word in page.WordGeometry?.Words??Array.Empty<OcrLocatedWord>()){token.ThrowIfCancellationRequested();int start=page.Text.IndexOf(word.Text,search,StringComparison.Ordinal);if(start<0)break;located.Add((start,word.Text.Length,page.WordGeometry.ConfidenceAvailable?word.Confidence:null));search=start+word.Text.Length;}
        // located is ordered by Start. The binary search leaves high on the last word starting at
        // or before start, and the scan yields every word overlapping the span. Example: words at
        // 0 (length 3) and 4 (length 5), query start 5 length 2: high=1, and the word at 4 ends at
        // 9>5, so it is yielded.
        IEnumerable<(int Start,int Length,double? Confidence)> Words(int start,int length)
        {
            // 二分定位起点后只扫描交集。
            int low=0,high=located.Count-1;while(low<=high){int mid=low+(high-low)/2;if(located[mid].Start<=start)low=mid+1;else high=mid-1;}
            for(int index=Math.Max(0,high);index<located.Count&&located[index].Start<start+length;index++)if(located[index].Start+located[index].Length>start)yield return located[index];
        }
        // Rules merge per exact (Index, Length) span. Only new spans count toward the limit of
        // 5000, so repeated rules on a known span never throw.
        void Add(Match match,OcrNumericReviewRule rule)
        {
            token.ThrowIfCancellationRequested();
            if(!candidates.TryGetValue((match.Index,match.Length),out var rules))
            {
                if(candidates.Count>=5000)throw new InvalidDataException(UiText.T("单页数字复核候选超过5000条。"));
                candidates[(match.Index,match.Length)]=rules=new();
            }
            rules.Add(rule);
        }
        if(options.Amounts)foreach(Match match in Amount.Matches(page.Text))Add(match,OcrNumericReviewRule.Amount);
        // A decimal match is skipped only when the whole match is a date that parses; a
        // date-shaped match with an impossible month or day is still flagged as an ambiguous
        // decimal.
        if(options.Decimals)foreach(Match match in Decimal.Matches(page.Text))if(!Date.IsMatch(match.Value) || Date.Match(match.Value).Length!=match.Length || !ValidDate(match.Value))Add(match,OcrNumericReviewRule.AmbiguousDecimal);
        // Only date-shaped strings that fail parsing are flagged, such as month 13 or day 32.
        if(options.Dates)foreach(Match match in Date.Matches(page.Text))if(!ValidDate(match.Value))Add(match,OcrNumericReviewRule.InvalidDate);
        // Tokens without any real digit are skipped, so a plain word made of O or l is never a
        // candidate.
        foreach(Match match in Token.Matches(page.Text)){token.ThrowIfCancellationRequested();if(!match.Value.Any(char.IsDigit))continue;
            if(options.ConfusableDigits&&match.Value.Any(c=>"OoIl".Contains(c))&&match.Value.All(c=>char.IsDigit(c)||"OoIl.,".Contains(c)))Add(match,OcrNumericReviewRule.ConfusableDigit);
            // A single located word must contain the whole token and score below the threshold. A
            // null confidence compares false, so words without confidence never trigger this rule.
            if(options.LowConfidenceNumbers&&Words(match.Index,match.Length).Any(word=>word.Start<=match.Index&&word.Start+word.Length>=match.Index+match.Length&&word.Confidence < options.ConfidenceThreshold))Add(match,OcrNumericReviewRule.LowConfidenceNumber);
        }
        // Candidates are ordered by start, then length. The reported confidence is the minimum
        // over overlapping words, or null if no word overlaps or any of them lacks a confidence.
        return candidates.OrderBy(pair=>pair.Key.Start).ThenBy(pair=>pair.Key.Length).Select(pair=>
        {
            string fragment=page.Text.Substring(pair.Key.Start,pair.Key.Length);
            var confidences=Words(pair.Key.Start,pair.Key.Length).Select(word=>word.Confidence).ToArray();
            string id=Id(document.SourceSha256,page.Quality?.AttemptId,page.Page,pair.Key.Start,pair.Key.Length,fragment);
            return new OcrNumericReviewCandidate(id,page.Page,pair.Key.Start,pair.Key.Length,fragment,page.Quality?.AttemptId,pair.Value.OrderBy(rule=>rule).ToArray(),confidences.Length==0||confidences.Any(value=>value==null)?null:confidences.Min());
        }).ToArray();
    }
    /// <summary>
    /// Slashes and dots become hyphens before the padded and unpadded formats are tried, so
    /// impossible calendar days fail to parse.
    /// </summary>
    private static bool ValidDate(string value)=>DateTime.TryParseExact(value.Replace('/','-').Replace('.','-'),new[]{"yyyy-M-d","yyyy-MM-dd","yyyy-M-dd","yyyy-MM-d"},System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _);
    /// <summary>
    /// The fragment is hashed first, then joined with the other fields by "|" and hashed again;
    /// Accept rebuilds the same string to verify a candidate.
    /// </summary>
    internal static string Id(string source,string attempt,int page,int start,int length,string text)=>Hash(string.Join("|",source,attempt,page.ToString(System.Globalization.CultureInfo.InvariantCulture),start.ToString(System.Globalization.CultureInfo.InvariantCulture),length.ToString(System.Globalization.CultureInfo.InvariantCulture),Hash(text)));
    internal static string Hash(string text)
    {
        using var sha=SHA256.Create();
        // Gives lowercase hexadecimal with no dashes, 64 characters for SHA-256.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();
    }
    public static OcrTextCorrectionDocument Accept(OcrTextCorrectionDocument document,OcrNumericReviewCandidate candidate,string replacement)
    {
        var original=OcrTextCorrectionStore.ReadOriginal(document);
        // Each candidate id may be accepted once; a second attempt throws instead of stacking
        // edits.
        if(document.NumericReviewDecisions.Any(decision=>decision.CandidateId==candidate.Id))throw new IOException(UiText.T("此候选已有人工作用记录，请在文字校正窗口继续核对。"));
        var page=original.Pages.SingleOrDefault(p=>p.Page==candidate.Page)??throw new ArgumentException(UiText.T("OCR源页不存在。"));
        // Checks the candidate against the original OCR text: offsets in range, the same fragment,
        // the same attempt, a recomputed id that matches, and a non-empty set of defined rules.
        if(candidate.Start<0||candidate.Length<=0||candidate.Start>page.Text.Length-candidate.Length||page.Text.Substring(candidate.Start,candidate.Length)!=candidate.Fragment||candidate.AutomaticAttemptId!=page.Quality?.AttemptId||candidate.Id!=Id(original.SourceSha256,candidate.AutomaticAttemptId,candidate.Page,candidate.Start,candidate.Length,candidate.Fragment)||candidate.Rules.Count==0||candidate.Rules.Any(rule=>!Enum.IsDefined(typeof(OcrNumericReviewRule),rule)))throw new IOException(UiText.T("复核候选与原OCR正文或尝试不匹配。"));
        if(replacement==null||replacement.Length>10_000||replacement==candidate.Fragment)throw new ArgumentException(UiText.T("请明确输入不同的人工修订文字（最多1万字符）。"));
        // The working text is the page's existing revision if there is one, otherwise the
        // original. The fragment must still sit at the same offset, so edits that shift or change
        // it block this candidate.
        string current=document.Revisions.SingleOrDefault(r=>r.Page==page.Page)?.Text??page.Text;
        if(candidate.Start>current.Length-candidate.Length||current.Substring(candidate.Start,candidate.Length)!=candidate.Fragment)throw new IOException(UiText.T("此候选位置已被修订；请在文字校正窗口继续核对，不能套用旧位置。"));
        // Splices the replacement in place of the fragment; the page grows or shrinks by the
        // length difference.
        string next=current.Substring(0,candidate.Start)+replacement+current.Substring(candidate.Start+candidate.Length);
        var revised=OcrTextCorrectionStore.WithRevision(document,page.Page,next);
        var decisions=document.NumericReviewDecisions.Concat(new[]{new OcrNumericReviewDecision{DecisionId=Guid.NewGuid().ToString("N"),CandidateId=candidate.Id,Page=page.Page,Start=candidate.Start,OriginalLength=candidate.Length,AutomaticAttemptId=candidate.AutomaticAttemptId,OriginalFragmentSha256=Hash(candidate.Fragment),ReplacementSha256=Hash(replacement),ResultingPageSha256=Hash(next),AcceptedAtUtc=DateTimeOffset.UtcNow,Rules=candidate.Rules}}).ToArray();
        if(decisions.Length>5000)throw new InvalidDataException(UiText.T("人工数字复核记录超过5000条。"));
        // Builds a new document from the revised fields plus the extended decision list, leaving
        // the input document's decision list untouched.
        return new OcrTextCorrectionDocument{InputFile=revised.InputFile,SourceSha256=revised.SourceSha256,WorkspaceDirectory=revised.WorkspaceDirectory,WorkspaceFingerprint=revised.WorkspaceFingerprint,Revisions=revised.Revisions,NumericReviewDecisions=decisions};
    }
}

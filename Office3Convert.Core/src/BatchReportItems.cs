/*
 * Defines three immutable report entries: a failed conversion, a low-quality OCR result and a
 * failure suggestion. Each record takes all its values through its constructor, keeps them in
 * init-only properties and returns them in the same order through Deconstruct. None of the three
 * types validates or computes anything.
 */
using System.Collections.Generic;

namespace Office3Convert.Core
{
    /// <summary>
    /// A single failed conversion with its error context.
    /// </summary>
    public sealed record BatchReportFailedItem
    {
        public int Sequence { get; init; }

        public string Status { get; init; }

        public string ErrorCategory { get; init; }

        /// <summary>
        /// Record equality compares this list by reference, so two items whose lists hold the same
        /// file names in different list instances are not equal.
        /// </summary>
        public IReadOnlyList<string> InputFiles { get; init; }

        public string? ErrorMessage { get; init; }

        public string? DiagnosticPackagePath { get; init; }

        /// <summary>
        /// Stores each argument as given, with no null or range checks; the parameter order must
        /// match Deconstruct so that deconstructing an item and rebuilding it round-trips.
        /// </summary>
        public BatchReportFailedItem(
            int Sequence,
            string Status,
            string ErrorCategory,
            IReadOnlyList<string> InputFiles,
            string? ErrorMessage,
            string? DiagnosticPackagePath)
        {
            // The this. prefix is needed because the parameters share the property names; without
            // it each line would assign a parameter to itself and leave the property at its
            // default.
            this.Sequence = Sequence;
            this.Status = Status;
            this.ErrorCategory = ErrorCategory;
            this.InputFiles = InputFiles;
            this.ErrorMessage = ErrorMessage;
            this.DiagnosticPackagePath = DiagnosticPackagePath;
        }

        /// <summary>
        /// Allows var (seq, status, category, files, message, package) = item; adding a property
        /// means extending both this method and the constructor by hand.
        /// </summary>
        public void Deconstruct(
            out int Sequence,
            out string Status,
            out string ErrorCategory,
            out IReadOnlyList<string> InputFiles,
            out string? ErrorMessage,
            out string? DiagnosticPackagePath)
        {
            Sequence = this.Sequence;
            Status = this.Status;
            ErrorCategory = this.ErrorCategory;
            InputFiles = this.InputFiles;
            ErrorMessage = this.ErrorMessage;
            DiagnosticPackagePath = this.DiagnosticPackagePath;
        }
    }

    /// <summary>
    /// A low-quality OCR result with its reliability metrics.
    /// </summary>
    public sealed record BatchReportLowQualityItem
    {
        public int Sequence { get; init; }

        public IReadOnlyList<string> InputFiles { get; init; }

        public IReadOnlyList<string> OutputFiles { get; init; }

        /// <summary>
        /// Held separately from InputFiles; nothing here ties it to any entry of that list.
        /// </summary>
        public string InputFile { get; init; }

        public OcrEngineKind Engine { get; init; }

        public string Language { get; init; }

        /// <summary>
        /// Any double is accepted; no range is enforced here.
        /// </summary>
        public double MeanConfidence { get; init; }

        public int LowConfidencePageCount { get; init; }

        /// <summary>
        /// Because the setters are init-only, a with expression can still build a copy with some of
        /// these eight values replaced.
        /// </summary>
        public BatchReportLowQualityItem(
            int Sequence,
            IReadOnlyList<string> InputFiles,
            IReadOnlyList<string> OutputFiles,
            string InputFile,
            OcrEngineKind Engine,
            string Language,
            double MeanConfidence,
            int LowConfidencePageCount)
        {
            this.Sequence = Sequence;
            this.InputFiles = InputFiles;
            this.OutputFiles = OutputFiles;
            this.InputFile = InputFile;
            this.Engine = Engine;
            this.Language = Language;
            this.MeanConfidence = MeanConfidence;
            this.LowConfidencePageCount = LowConfidencePageCount;
        }

        public void Deconstruct(
            out int Sequence,
            out IReadOnlyList<string> InputFiles,
            out IReadOnlyList<string> OutputFiles,
            out string InputFile,
            out OcrEngineKind Engine,
            out string Language,
            out double MeanConfidence,
            out int LowConfidencePageCount)
        {
            Sequence = this.Sequence;
            InputFiles = this.InputFiles;
            OutputFiles = this.OutputFiles;
            InputFile = this.InputFile;
            Engine = this.Engine;
            Language = this.Language;
            MeanConfidence = this.MeanConfidence;
            LowConfidencePageCount = this.LowConfidencePageCount;
        }
    }

    /// <summary>
    /// A failure suggestion entry in the batch/report manifest.
    /// </summary>
    public sealed record FailureSuggestion
    {
        public string ErrorCategory { get; init; }

        /// <summary>
        /// Any int is stored as given, including zero or negative values.
        /// </summary>
        public int Count { get; init; }

        public string Suggestion { get; init; }

        public FailureSuggestion(string ErrorCategory, int Count, string Suggestion)
        {
            this.ErrorCategory = ErrorCategory;
            this.Count = Count;
            this.Suggestion = Suggestion;
        }

        /// <summary>
        /// Returns the three values in constructor order, for example var (category, count, text) =
        /// suggestion;
        /// </summary>
        public void Deconstruct(out string ErrorCategory, out int Count, out string Suggestion)
        {
            ErrorCategory = this.ErrorCategory;
            Count = this.Count;
            Suggestion = this.Suggestion;
        }
    }
}

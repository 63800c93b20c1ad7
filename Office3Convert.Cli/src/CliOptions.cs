/*
 * Holds the settings the CLI reads from its command line, as one part of a nested options class
 * whose properties all have private setters, so values change only through members of the class
 * itself. Each property starts at the default shown, so an option the user leaves out still has a
 * usable value when a request is built from it.
 */
using System;
using System.Collections.Generic;
using Office3Convert.Core;

internal static partial class Program
{
    private sealed partial class CliOptions
    {
        private readonly List<string> _inputFiles = [];

        /// <summary>Names of the options typed on the command line (see MarkSpecified).</summary>
        private readonly HashSet<string> _specifiedOptions = new(StringComparer.Ordinal);

        /// <summary>
        /// Null until an operation is given; RunTableTemplateAsync falls back to PdfToXlsx while it
        /// stays null.
        /// </summary>
        public string? Operation { get; private set; }

        public string? OutputDirectory { get; private set; }

        /// <summary>--top-level-only and --flat-output turn these off.</summary>
        public bool Recursive { get; private set; } = true;

        public bool PreserveDirectoryStructure { get; private set; } = true;

        public PdfInspectionOptions InspectionOptions { get; private set; } = new();

        public double AutoCropSafeMargin { get; private set; } = 3;

        public int CleanupDays { get; private set; } = 30;

        public int TemplatePage { get; private set; }

        public string? TemplateName { get; private set; }

        public int CompareOcrPage { get; private set; }

        public int CompareOcrDpi { get; private set; }

        public string CompareOcrLanguage { get; private set; } = "";

        /// <summary>
        /// Only the list reference is read-only; callers can still add to and remove from its
        /// contents.
        /// </summary>
        public List<string> WorkspaceReports { get; } = [];

        // The scalar defaults are ConversionRequest's, so a value left unset behaves as in a
        // request built without it.
        public int JpegQuality { get; private set; } = 85;

        public int PdfImageDpi { get; private set; } = 144;

        public int PdfRotationDegrees { get; private set; } = 90;

        public double ImagePdfMarginMillimeters { get; private set; } = 10;

        public OcrPreprocessingMode OcrPreprocessingMode { get; private set; } = OcrPreprocessingMode.Archive;

        public double OcrMinimumMeanConfidence { get; private set; } = 0.6;

        public int MaxConcurrency { get; private set; } = 1;

        /// <summary>
        /// Copied into the request by BuildRequest; 300 seconds is five minutes.
        /// </summary>
        public int WorkerTimeoutSeconds { get; private set; } = 300;
    }
}

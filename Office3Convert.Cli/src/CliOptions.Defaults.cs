/*
 * Merges defaults from a CliDefaultConfig into options already parsed from the command line, and
 * makes per-task copies of those options. Each Apply helper, and each scalar block in
 * ApplyDefaultConfig, asks WasSpecified whether a key was set on the command line; a value set
 * there wins unless the caller passes overrideSpecified true. A null incoming value leaves the
 * current setting alone. The PowerPoint, Word and Excel export options are merged one property at
 * a time, while the other option objects are swapped in whole. CloneForTask carries the
 * specified-option keys across, so defaults applied to a clone still respect the user's explicit
 * choices.
 */
using System;
using System.Text.Json;
using Office3Convert.Core;

internal static partial class Program
{
    private sealed partial class CliOptions
    {
        /// <summary>
        /// Shared pattern for the whole-object helpers: incoming replaces the current object only
        /// when it is non-null and either overrideSpecified is true or the key was not specified.
        /// For example, if the user set ImageTransformOptions on the command line, a config value
        /// is ignored when overrideSpecified is false and applied when it is true.
        /// </summary>
        private void ApplyImageTransformOptions(ImageTransformOptions incoming, bool overrideSpecified = false)
        {
            // The null check comes first, so an absent config section never clears a value, even
            // when overrideSpecified is true.
            if (incoming != null && (overrideSpecified || !WasSpecified("ImageTransformOptions")))
            {
                ImageTransformOptions = incoming;
            }
        }

        /// <summary>
        /// Follows the same rule, keyed on "PerPageOcrOptions".
        /// </summary>
        private void ApplyPerPageOcrOptions(PerPageOcrOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PerPageOcrOptions")))
            {
                PerPageOcrOptions = incoming;
            }
        }

        /// <summary>
        /// Follows the same rule, keyed on "DocxImageOptions".
        /// </summary>
        private void ApplyDocxImageOptions(DocxImageOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("DocxImageOptions")))
            {
                DocxImageOptions = incoming;
            }
        }

        /// <summary>
        /// Follows the same rule, keyed on "DocxFormattingOptions".
        /// </summary>
        private void ApplyDocxFormattingOptions(DocxFormattingOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("DocxFormattingOptions")))
            {
                DocxFormattingOptions = incoming;
            }
        }

        /// <summary>
        /// The WasSpecified key is "PdfDocxReadingOptions", not the method's own name, so the key
        /// must match whatever name the parser records for this setting.
        /// </summary>
        private void ApplyDocxReadingOptions(PdfDocxReadingOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfDocxReadingOptions")))
            {
                PdfDocxReadingOptions = incoming;
            }
        }

        /// <summary>
        /// Keyed on "PdfManualTableOptions", which matches the property rather than the method
        /// name.
        /// </summary>
        private void ApplyManualTableOptions(PdfManualTableOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfManualTableOptions")))
            {
                PdfManualTableOptions = incoming;
            }
        }

        /// <summary>
        /// Only null is skipped here. An empty or whitespace template is not null, so it still
        /// replaces the current template when the key was not specified.
        /// </summary>
        private void ApplyNamingTemplate(string incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("OutputNamingTemplate")))
            {
                OutputNamingTemplate = incoming;
            }
        }

        /// <summary>
        /// Follows the same rule, keyed on "PdfNUpOptions".
        /// </summary>
        private void ApplyNUpOptions(PdfNUpOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfNUpOptions")))
            {
                PdfNUpOptions = incoming;
            }
        }

        /// <summary>
        /// Follows the same rule, keyed on "PdfCropOptions".
        /// </summary>
        private void ApplyCropOptions(PdfCropOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfCropOptions")))
            {
                PdfCropOptions = incoming;
            }
        }

        private void ApplyMetadataOptions(PdfMetadataOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfMetadataOptions")))
            {
                PdfMetadataOptions = incoming;
            }
        }

        /// <summary>
        /// Keyed on "PdfRasterRedactionOptions", the property name, although the method is named
        /// for redaction in general.
        /// </summary>
        private void ApplyRedactionOptions(PdfRasterRedactionOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfRasterRedactionOptions")))
            {
                PdfRasterRedactionOptions = incoming;
            }
        }

        private void ApplyFormFillOptions(PdfFormFillOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfFormFillOptions")))
            {
                PdfFormFillOptions = incoming;
            }
        }

        private void ApplyAnnotationOptions(PdfAnnotationOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfAnnotationOptions")))
            {
                PdfAnnotationOptions = incoming;
            }
        }

        private void ApplyFormFlattenOptions(PdfFormFlattenOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfFormFlattenOptions")))
            {
                PdfFormFlattenOptions = incoming;
            }
        }

        /// <summary>
        /// This is a plain string like the naming template, so an empty value from config is
        /// applied just as a non-empty one would be.
        /// </summary>
        private void ApplyImageFrameOrder(string incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("ImageFrameOrder")))
            {
                ImageFrameOrder = incoming;
            }
        }

        private void ApplyJpegTargetOptions(ImageJpegTargetOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("ImageJpegTargetOptions")))
            {
                ImageJpegTargetOptions = incoming;
            }
        }

        private void ApplyStitchOptions(ImageStitchOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("ImageStitchOptions")))
            {
                ImageStitchOptions = incoming;
            }
        }

        private void ApplyContactSheetOptions(ImageContactSheetOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("ImageContactSheetOptions")))
            {
                ImageContactSheetOptions = incoming;
            }
        }

        private void ApplyAttachmentImportOptions(PdfAttachmentImportOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfAttachmentImportOptions")))
            {
                PdfAttachmentImportOptions = incoming;
            }
        }

        private void ApplyRegionImageOptions(PdfRegionImageOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfRegionImageOptions")))
            {
                PdfRegionImageOptions = incoming;
            }
        }

        /// <summary>
        /// The key and target are "PdfTiffOptions", even though the parameter type is
        /// ImageTiffOptions.
        /// </summary>
        private void ApplyPdfTiffOptions(ImageTiffOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfTiffOptions")))
            {
                PdfTiffOptions = incoming;
            }
        }

        private void ApplyBookmarkOptions(PdfBookmarkOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfBookmarkOptions")))
            {
                PdfBookmarkOptions = incoming;
            }
        }

        private void ApplyWatermarkOptions(PdfWatermarkOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfWatermarkOptions")))
            {
                PdfWatermarkOptions = incoming;
            }
        }

        private void ApplyTocOptions(PdfTocOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfTocOptions")))
            {
                PdfTocOptions = incoming;
            }
        }

        private void ApplyPageLabelOptions(PdfPageLabelOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfPageLabelOptions")))
            {
                PdfPageLabelOptions = incoming;
            }
        }

        private void ApplyAttachmentOptions(PdfAttachmentOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfAttachmentOptions")))
            {
                PdfAttachmentOptions = incoming;
            }
        }

        /// <summary>
        /// Follows the same rule, keyed on "PdfSplitOptions".
        /// </summary>
        private void ApplySplitOptions(PdfSplitOptions incoming, bool overrideSpecified = false)
        {
            if (incoming != null && (overrideSpecified || !WasSpecified("PdfSplitOptions")))
            {
                PdfSplitOptions = incoming;
            }
        }

        /// <summary>
        /// Merges property by property rather than swapping the whole object, because each
        /// PowerPoint setting has its own key. For example, if only PptSlides was given on the
        /// command line, the result keeps the current Slides and takes IncludeHiddenSlides, Layout
        /// and HandoutOrder from incoming.
        /// </summary>
        private void ApplyPowerPointOptions(PowerPointPdfExportOptions incoming, bool overrideSpecified = false)
        {
            if (incoming == null)
            {
                return;
            }

            // A fresh default object stands in when nothing is set yet, so the ternaries below
            // have something to read for specified keys.
            PowerPointPdfExportOptions current = PowerPointPdfOptions ?? new PowerPointPdfExportOptions();
            // A new object is always assigned, even when every key was specified. Only these four
            // properties are carried into it from either source.
            PowerPointPdfOptions = new PowerPointPdfExportOptions
            {
                Slides = overrideSpecified || !WasSpecified("PptSlides") ? incoming.Slides : current.Slides,
                IncludeHiddenSlides = overrideSpecified || !WasSpecified("PptHidden") ? incoming.IncludeHiddenSlides : current.IncludeHiddenSlides,
                Layout = overrideSpecified || !WasSpecified("PptLayout") ? incoming.Layout : current.Layout,
                HandoutOrder = overrideSpecified || !WasSpecified("PptOrder") ? incoming.HandoutOrder : current.HandoutOrder
            };
        }

        /// <summary>
        /// Same per-property merge as PowerPoint, using the keys WordPages, WordView and
        /// WordComments for the three Word properties.
        /// </summary>
        private void ApplyWordOptions(WordPdfExportOptions incoming, bool overrideSpecified = false)
        {
            if (incoming == null)
            {
                return;
            }

            // The fallback object supplies values for specified keys when no Word options exist
            // yet.
            WordPdfExportOptions current = WordPdfOptions ?? new WordPdfExportOptions();
            WordPdfOptions = new WordPdfExportOptions
            {
                Pages = overrideSpecified || !WasSpecified("WordPages") ? incoming.Pages : current.Pages,
                RevisionView = overrideSpecified || !WasSpecified("WordView") ? incoming.RevisionView : current.RevisionView,
                IncludeComments = overrideSpecified || !WasSpecified("WordComments") ? incoming.IncludeComments : current.IncludeComments
            };
        }

        /// <summary>
        /// Same per-property merge for the four Excel properties, keyed on ExcelWorksheets,
        /// ExcelPrintArea, ExcelOrientation and ExcelFitWide.
        /// </summary>
        private void ApplyExcelOptions(ExcelPdfExportOptions incoming, bool overrideSpecified = false)
        {
            if (incoming == null)
            {
                return;
            }

            ExcelPdfExportOptions current = ExcelPdfOptions ?? new ExcelPdfExportOptions();
            ExcelPdfOptions = new ExcelPdfExportOptions
            {
                Worksheets = overrideSpecified || !WasSpecified("ExcelWorksheets") ? incoming.Worksheets : current.Worksheets,
                PrintArea = overrideSpecified || !WasSpecified("ExcelPrintArea") ? incoming.PrintArea : current.PrintArea,
                Orientation = overrideSpecified || !WasSpecified("ExcelOrientation") ? incoming.Orientation : current.Orientation,
                FitToOnePageWide = overrideSpecified || !WasSpecified("ExcelFitWide") ? incoming.FitToOnePageWide : current.FitToOnePageWide
            };
        }

        /// <summary>
        /// Builds a new CliOptions whose properties are set by assignment from this instance, then
        /// copies the input file list and the set of specified-option keys.
        /// </summary>
        public CliOptions CloneForTask()
        {
            // Option objects are assigned here rather than rebuilt, so this code creates no new
            // option objects for the clone.
            CliOptions clone = new CliOptions
            {
                PowerPointPdfOptions = PowerPointPdfOptions,
                WordPdfOptions = WordPdfOptions,
                ExcelPdfOptions = ExcelPdfOptions,
                ImageTransformOptions = ImageTransformOptions,
                PerPageOcrOptions = PerPageOcrOptions,
                PdfManualTableOptions = PdfManualTableOptions,
                PdfDocxReadingOptions = PdfDocxReadingOptions,
                DocxFormattingOptions = DocxFormattingOptions,
                DocxImageOptions = DocxImageOptions,
                OutputNamingTemplate = OutputNamingTemplate,
                PdfNUpOptions = PdfNUpOptions,
                PdfCropOptions = PdfCropOptions,
                PdfBookmarkOptions = PdfBookmarkOptions,
                PdfMetadataOptions = PdfMetadataOptions,
                PdfRasterRedactionOptions = PdfRasterRedactionOptions,
                PdfFormFillOptions = PdfFormFillOptions,
                PdfAnnotationOptions = PdfAnnotationOptions,
                PdfFormFlattenOptions = PdfFormFlattenOptions,
                PdfTiffOptions = PdfTiffOptions,
                PdfRegionImageOptions = PdfRegionImageOptions,
                PdfAttachmentImportOptions = PdfAttachmentImportOptions,
                ImageContactSheetOptions = ImageContactSheetOptions,
                ImageStitchOptions = ImageStitchOptions,
                ImageJpegTargetOptions = ImageJpegTargetOptions,
                ImageFrameOrder = ImageFrameOrder,
                PdfWatermarkOptions = PdfWatermarkOptions,
                PdfSplitOptions = PdfSplitOptions,
                PdfAttachmentOptions = PdfAttachmentOptions,
                PdfPageLabelOptions = PdfPageLabelOptions,
                PdfTocOptions = PdfTocOptions,
                JsonOutput = JsonOutput,
                UseWorker = UseWorker,
                StopOnError = StopOnError,
                DryRun = DryRun,
                PlanOnly = PlanOnly,
                TransientRetries = TransientRetries,
                ConsecutiveFailureLimit = ConsecutiveFailureLimit,
                MaxConcurrency = MaxConcurrency,
                WorkerTimeoutSeconds = WorkerTimeoutSeconds,
                ToolsDirectory = ToolsDirectory,
                ExportRequestPath = ExportRequestPath,
                ConfigPath = ConfigPath,
                RetryFailedSource = RetryFailedSource,
                RetryCategories = RetryCategories,
                RetrySequences = RetrySequences,
                RetryLowQualitySource = RetryLowQualitySource,
                ResumeSource = ResumeSource,
                OutputPolicy = OutputPolicy,
                DocxLayoutMode = DocxLayoutMode,
                ImagePdfPaperSize = ImagePdfPaperSize,
                ImagePdfOrientation = ImagePdfOrientation,
                ImagePdfMarginMillimeters = ImagePdfMarginMillimeters,
                OcrEnginePreference = OcrEnginePreference,
                OcrUserWordsFile = OcrUserWordsFile,
                OcrPreprocessingMode = OcrPreprocessingMode,
                OcrPdfMode = OcrPdfMode,
                OcrBlankPagePolicy = OcrBlankPagePolicy,
                OcrQualityPolicy = OcrQualityPolicy,
                OcrMinimumMeanConfidence = OcrMinimumMeanConfidence,
                Recursive = Recursive,
                OutputDirectory = OutputDirectory,
                JpegQuality = JpegQuality,
                PdfImageDpi = PdfImageDpi,
                ImageGrayscale = ImageGrayscale,
                ImageFileNamePattern = ImageFileNamePattern,
                OcrLanguage = OcrLanguage,
                PreserveDirectoryStructure = PreserveDirectoryStructure,
                Operation = Operation,
                PresetName = PresetName,
                InputFolder = InputFolder,
                OutputFileName = OutputFileName,
                PageRange = PageRange,
                InputPassword = InputPassword,
                OwnerPassword = OwnerPassword,
                UserPassword = UserPassword,
                PdfRotationDegrees = PdfRotationDegrees,
                WatermarkText = WatermarkText
            };
            // Input files are added entry by entry into the clone's own list field, not assigned
            // as a reference.
            clone._inputFiles.AddRange(_inputFiles);

            // Copying the specified keys matters: without them, a later ApplyDefaultConfig on the
            // clone would treat every setting as unspecified and overwrite the user's command-line
            // values.
            foreach (string option in _specifiedOptions)
            {
                clone._specifiedOptions.Add(option);
            }

            return clone;
        }

        /// <summary>
        /// Applies config in a fixed order: option objects through the Apply helpers with
        /// overrideSpecified false, then the scalar settings. A config value fills a setting only
        /// when its key was not specified and the config value is non-null (or, for clamped values,
        /// when Clamp returns non-null).
        /// </summary>
        public void ApplyDefaultConfig(CliDefaultConfig config)
        {
            // config is dereferenced right away, so it must not be null.
            ApplyPowerPointOptions(config.PowerPointPdfOptions, overrideSpecified: false);
            ApplyWordOptions(config.WordPdfOptions, overrideSpecified: false);
            ApplyExcelOptions(config.ExcelPdfOptions, overrideSpecified: false);
            ApplyImageTransformOptions(config.ImageTransformOptions, overrideSpecified: false);
            ApplyPerPageOcrOptions(config.PerPageOcrOptions, overrideSpecified: false);
            ApplyManualTableOptions(config.PdfManualTableOptions, overrideSpecified: false);
            ApplyDocxReadingOptions(config.PdfDocxReadingOptions, overrideSpecified: false);
            ApplyDocxFormattingOptions(config.DocxFormattingOptions, overrideSpecified: false);
            ApplyDocxImageOptions(config.DocxImageOptions, overrideSpecified: false);
            ApplyNamingTemplate(config.OutputNamingTemplate, overrideSpecified: false);
            ApplyNUpOptions(config.PdfNUpOptions, overrideSpecified: false);
            ApplyCropOptions(config.PdfCropOptions, overrideSpecified: false);
            ApplyBookmarkOptions(config.PdfBookmarkOptions, overrideSpecified: false);
            ApplyMetadataOptions(config.PdfMetadataOptions, overrideSpecified: false);
            ApplyRedactionOptions(config.PdfRasterRedactionOptions, overrideSpecified: false);
            ApplyAnnotationOptions(config.PdfAnnotationOptions, overrideSpecified: false);
            ApplyFormFillOptions(config.PdfFormFillOptions, overrideSpecified: false);
            ApplyFormFlattenOptions(config.PdfFormFlattenOptions, overrideSpecified: false);
            ApplyPdfTiffOptions(config.PdfTiffOptions, overrideSpecified: false);
            ApplyRegionImageOptions(config.PdfRegionImageOptions, overrideSpecified: false);
            ApplyAttachmentImportOptions(config.PdfAttachmentImportOptions, overrideSpecified: false);
            ApplyContactSheetOptions(config.ImageContactSheetOptions, overrideSpecified: false);
            ApplyStitchOptions(config.ImageStitchOptions, overrideSpecified: false);
            ApplyJpegTargetOptions(config.ImageJpegTargetOptions, overrideSpecified: false);
            ApplyImageFrameOrder(config.ImageFrameOrder, overrideSpecified: false);
            ApplyWatermarkOptions(config.PdfWatermarkOptions, overrideSpecified: false);
            ApplySplitOptions(config.PdfSplitOptions, overrideSpecified: false);
            ApplyAttachmentOptions(config.PdfAttachmentOptions, overrideSpecified: false);
            ApplyPageLabelOptions(config.PdfPageLabelOptions, overrideSpecified: false);
            ApplyTocOptions(config.PdfTocOptions, overrideSpecified: false);

            // Unlike the other scalar settings, OutputDirectory also requires the current value to
            // be null, empty or whitespace. A directory already set by any means other than a
            // specified option is kept.
            if (!WasSpecified("OutputDirectory") && string.IsNullOrWhiteSpace(OutputDirectory))
            {
                // When config.OutputDirectory is null, the current, blank value is written back,
                // so nothing changes.
                OutputDirectory = config.OutputDirectory ?? OutputDirectory;
            }
            if (!WasSpecified("ToolsDirectory"))
            {
                ToolsDirectory = config.ToolsDirectory ?? ToolsDirectory;
            }
            if (!WasSpecified("JpegQuality"))
            {
                // The bounds 0 and 100 go to Clamp; a null result keeps the current JpegQuality.
                JpegQuality = Clamp(config.JpegQuality, 0, 100) ?? JpegQuality;
            }
            if (!WasSpecified("PdfImageDpi"))
            {
                // The DPI bounds are 36 and 1200; a null result keeps the current PdfImageDpi.
                PdfImageDpi = Clamp(config.PdfImageDpi, 36, 1200) ?? PdfImageDpi;
            }
            if (!WasSpecified("ImageGrayscale"))
            {
                // The ?? keeps the current value when config leaves this nullable setting null.
                // The same pattern runs through the blocks below.
                ImageGrayscale = config.ImageGrayscale ?? ImageGrayscale;
            }
            if (!WasSpecified("ImageFileNamePattern"))
            {
                ImageFileNamePattern = config.ImageFileNamePattern ?? ImageFileNamePattern;
            }
            if (!WasSpecified("ImagePdfPaperSize"))
            {
                ImagePdfPaperSize = config.ImagePdfPaperSize ?? ImagePdfPaperSize;
            }
            if (!WasSpecified("ImagePdfOrientation"))
            {
                ImagePdfOrientation = config.ImagePdfOrientation ?? ImagePdfOrientation;
            }
            if (!WasSpecified("ImagePdfMarginMillimeters"))
            {
                ImagePdfMarginMillimeters = config.ImagePdfMarginMillimeters ?? ImagePdfMarginMillimeters;
            }
            // This range check runs before the WasSpecified test. An out-of-range config value,
            // such as 20000, throws even when the user gave ConsecutiveFailureLimit on the command
            // line.
            if (config.ConsecutiveFailureLimit.HasValue &&
                (config.ConsecutiveFailureLimit.Value < 0 || config.ConsecutiveFailureLimit.Value > 10000))
            {
                // Everything assigned earlier in this method stays applied when this throws, so
                // the instance is left partly merged.
                throw new ArgumentException("Consecutive failure limit must be 0..10000.");
            }

            if (!WasSpecified("ConsecutiveFailureLimit"))
            {
                ConsecutiveFailureLimit = config.ConsecutiveFailureLimit ?? ConsecutiveFailureLimit;
            }
            // Retries are checked against 0..3 whether or not the key was specified. For example,
            // a config value of 5 throws here.
            if (config.TransientRetries.HasValue && (config.TransientRetries.Value < 0 || config.TransientRetries.Value > 3))
            {
                throw new ArgumentException("Transient retries must be 0..3.");
            }

            if (!WasSpecified("TransientRetries"))
            {
                TransientRetries = config.TransientRetries ?? TransientRetries;
            }
            // Concurrency goes through Clamp with bounds 1 and 16, rather than throwing like the
            // two checks above.
            if (!WasSpecified("MaxConcurrency"))
            {
                MaxConcurrency = Clamp(config.MaxConcurrency, 1, 16) ?? MaxConcurrency;
            }
            if (!WasSpecified("WorkerTimeoutSeconds"))
            {
                // The timeout bounds are 0 and 86400 seconds.
                WorkerTimeoutSeconds = Clamp(config.WorkerTimeoutSeconds, 0, 86400) ?? WorkerTimeoutSeconds;
            }
            if (!WasSpecified("UseWorker"))
            {
                // Boolean settings come from nullable config values, so leaving them out of the
                // config keeps the current true or false.
                UseWorker = config.UseWorker ?? UseWorker;
            }
            if (!WasSpecified("StopOnError"))
            {
                StopOnError = config.StopOnError ?? StopOnError;
            }
            if (!WasSpecified("OcrLanguage"))
            {
                OcrLanguage = config.OcrLanguage ?? OcrLanguage;
            }
            if (!WasSpecified("OcrUserWordsFile"))
            {
                OcrUserWordsFile = config.OcrUserWordsFile ?? OcrUserWordsFile;
            }
            if (!WasSpecified("OcrEnginePreference"))
            {
                OcrEnginePreference = config.OcrEnginePreference ?? OcrEnginePreference;
            }
            if (!WasSpecified("OcrPreprocessingMode"))
            {
                OcrPreprocessingMode = config.OcrPreprocessingMode ?? OcrPreprocessingMode;
            }
            if (!WasSpecified("OcrPdfMode"))
            {
                OcrPdfMode = config.OcrPdfMode ?? OcrPdfMode;
            }
            if (!WasSpecified("OcrBlankPagePolicy"))
            {
                OcrBlankPagePolicy = config.OcrBlankPagePolicy ?? OcrBlankPagePolicy;
            }
            if (!WasSpecified("OcrQualityPolicy"))
            {
                OcrQualityPolicy = config.OcrQualityPolicy ?? OcrQualityPolicy;
            }
            if (!WasSpecified("OcrMinimumMeanConfidence"))
            {
                // The confidence threshold is taken as given, with no bounds applied here.
                OcrMinimumMeanConfidence = config.OcrMinimumMeanConfidence ?? OcrMinimumMeanConfidence;
            }
            if (!WasSpecified("DocxLayoutMode"))
            {
                DocxLayoutMode = config.DocxLayoutMode ?? DocxLayoutMode;
            }
            if (!WasSpecified("OutputPolicy"))
            {
                // OutputPolicy is the last scalar merged. Any config setting not handled in this
                // method is never applied to the options.
                OutputPolicy = config.OutputPolicy ?? OutputPolicy;
            }
        }
    }
}

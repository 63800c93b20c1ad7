/*
 * Exposes each per-operation property as an extension method on ConversionOperation, so callers
 * can write operation.RequiresOffice() instead of fetching the catalog entry themselves. Each
 * method is a one-line lookup of the operation's entry in OperationCatalog. What happens for an
 * operation without an entry depends on OperationCatalog.Get.
 */
namespace Office3Convert.Core;

public static class ConversionOperationExtensions
    {
        /// <summary>
        /// Every call here does a fresh catalog lookup. Code that needs several flags for the same
        /// operation can call OperationCatalog.Get once and read the fields from that entry.
        /// </summary>
        public static string DisplayName(this ConversionOperation operation) => OperationCatalog.Get(operation).DisplayName;

        public static bool UsesBuiltInPdfEngine(this ConversionOperation operation) => OperationCatalog.Get(operation).UsesBuiltInPdfEngine;

        public static bool UsesBuiltInPdfTextEngine(this ConversionOperation operation) => OperationCatalog.Get(operation).UsesBuiltInPdfTextEngine;
        public static bool UsesBuiltInPdfImageEngine(this ConversionOperation operation) => OperationCatalog.Get(operation).UsesBuiltInPdfImageEngine;

        public static bool UsesBuiltInImageTranscoder(this ConversionOperation operation) => OperationCatalog.Get(operation).UsesBuiltInImageTranscoder;

        public static bool RequiresSwfTool(this ConversionOperation operation) => OperationCatalog.Get(operation).RequiresSwfTool;
        public static bool RequiresOffice(this ConversionOperation operation) => OperationCatalog.Get(operation).RequiresOffice;
        public static string RequiredOfficeProgramId(this ConversionOperation operation) => OperationCatalog.Get(operation).RequiredOfficeProgramId;
        public static bool SupportsParallelBatch(this ConversionOperation operation) => OperationCatalog.Get(operation).SupportsParallelBatch;
        public static bool CombinesInputs(this ConversionOperation operation) => OperationCatalog.Get(operation).CombinesInputs;
    }

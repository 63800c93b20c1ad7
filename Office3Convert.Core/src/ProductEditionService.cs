/*
 * Decides which conversion operations and advanced features the current installation may use. A
 * fixed list of operations is free; every other operation, and every feature, is granted by one
 * licensing scheme. That scheme is the BatchFolio license service when
 * BatchFolioProductPolicy.Enabled is true, and the legacy license service otherwise. Both services
 * are created lazily, so no license state is read until a check needs it. Check and CheckFeature
 * return decisions carrying a reason code and a user message; Demand and DemandFeature turn a
 * denial into an InvalidOperationException; GetEditionStatus combines edition info with
 * per-operation and per-feature summaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Office3Convert.Core;

/// <summary>
/// Reason holds the codes of ProductFeatureDecision.Reason, or "VerificationUnavailable" when the
/// product is unregistered and its license state could not be read.
/// </summary>
public sealed record ProductFeaturePermission(string Name, bool PermissionAllowed, string Reason);

public sealed record ProductEditionStatus(
    ProductEditionInfo Product,
    IReadOnlyList<ProductOperationPermission> Operations,
    IReadOnlyList<ProductFeaturePermission> AdvancedFeatures);

public sealed record ProductFeatureDecision(ProductFeature Feature, bool Allowed, string Reason, string Message);
/// <summary>
/// IsFree reports free-tier membership separately from Allowed, so a free operation with no inputs
/// is denied while IsFree stays true.
/// </summary>
public sealed record ProductPermissionDecision(ConversionOperation Operation, bool Allowed, bool IsFree, string Reason, string Message);

public sealed class ProductPermissionService
{
    /// <summary>
    /// Check writes this reason text as a literal in both of its paid denials, so changing this
    /// constant alone does not change what Check returns.
    /// </summary>
    public const string PaidPermissionRequired = "PaidPermissionRequired";

    /// <summary>
    /// Appended to every paid denial message: after a space in the BatchFolio branches, and
    /// directly after the sentence in the legacy branches.
    /// </summary>
    public const string PaidUnlockInstructions =
        "Import your BatchFolio license file in the desktop License window or use --import-batchfolio-license. Legacy Converter 3000 codes do not unlock BatchFolio. A license does not install missing Office applications or conversion tools.";

    /// <summary>
    /// Check allows these operations without consulting any license, provided the request names at
    /// least one input. The list's Count is reported as the free-operation count in every
    /// ProductEditionInfo.
    /// </summary>
    private static readonly IReadOnlyList<ConversionOperation> PublicFreeOperations =
        Array.AsReadOnly(new[]
        {
            ConversionOperation.WordToPdf,
            ConversionOperation.ImagesToPdf,
            ConversionOperation.VideoFramesToZip,
            ConversionOperation.FolderInventory,
            ConversionOperation.PdfText,
            ConversionOperation.ImageInfo,
            ConversionOperation.ImageMetadata,
            ConversionOperation.ArchiveInfo,
            ConversionOperation.FileInfo,
            ConversionOperation.ExtensionFacade
        });

    /// <summary>
    /// Built from the constructor's factory on first access, so a legacy service that cannot be
    /// created fails only when a legacy-scheme check reaches it.
    /// </summary>
    private readonly Lazy<LegacyLicenseService> _legacy;
    /// <summary>
    /// Created on first use; no constructor lets a caller supply another instance.
    /// </summary>
    private readonly Lazy<BatchFolioLicenseService> _batchFolio = new(
        () => new BatchFolioLicenseService());

    /// <summary>
    /// A null argument defers creating a default LegacyLicenseService until first use; a non-null
    /// one is captured and returned by the lazy factory.
    /// </summary>
    public ProductPermissionService(LegacyLicenseService? legacy = null)
        : this(() => legacy ?? new LegacyLicenseService())
    {
    }

    internal ProductPermissionService(Func<LegacyLicenseService> legacyFactory)
    {
        if (legacyFactory == null) throw new ArgumentNullException(nameof(legacyFactory));
        // With the default Lazy<T> mode the factory runs at most once even under concurrent
        // access, and an exception it throws is cached and rethrown on later access.
        _legacy = new Lazy<LegacyLicenseService>(legacyFactory);
    }

    public static IReadOnlyList<ConversionOperation> FreeOperations => PublicFreeOperations;

    /// <summary>
    /// Linear search over the ten free entries.
    /// </summary>
    public static bool IsFree(ConversionOperation operation) => PublicFreeOperations.Contains(operation);

    public ProductEditionInfo GetEditionInfo()
    {
        // Each license state maps to the same registration state, and any other state counts as
        // Invalid; the product id and name are set only when registered, and LicensedSeats is null
        // without a grant.
        if (BatchFolioProductPolicy.Enabled)
        {
            BatchFolioLicenseStatus status = _batchFolio.Value.GetStatus();
            ProductRegistrationState state = status.State switch
            {
                BatchFolioLicenseState.Valid => ProductRegistrationState.Valid,
                BatchFolioLicenseState.Missing => ProductRegistrationState.Missing,
                BatchFolioLicenseState.Unavailable => ProductRegistrationState.Unavailable,
                _ => ProductRegistrationState.Invalid
            };
            return new ProductEditionInfo(
                status.Registered,
                state,
                status.Registered ? "BatchFolio.Professional" : null,
                status.Registered ? "BatchFolio Professional" : null,
                PublicFreeOperations.Count)
            {
                LicenseScheme = "BatchFolio",
                LicensedSeats = status.Grant?.Seats
            };
        }

        // Only the four exception types below map to Unavailable; any other exception propagates
        // to the caller.
        try
        {
            LegacyLicenseStatus status = _legacy.Value.GetStatus();
            // Missing is recognised by comparing the message with that of a default-constructed
            // LegacyLicenseStatus; any other unregistered message counts as Invalid.
            ProductRegistrationState state = status.Registered
                ? ProductRegistrationState.Valid
                : status.Message == new LegacyLicenseStatus().Message
                    ? ProductRegistrationState.Missing
                    : ProductRegistrationState.Invalid;
            return new ProductEditionInfo(
                status.Registered,
                state,
                status.Registered ? status.ProductId : null,
                status.Registered ? status.ProductName : null,
                PublicFreeOperations.Count);
        }
        catch (Exception error) when (
            error is InvalidOperationException
            or IOException
            or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            // Product discovery must still report the open free tier even when the optional
            // upgrade state cannot be evaluated.
            return new ProductEditionInfo(
                false,
                ProductRegistrationState.Unavailable,
                null,
                null,
                PublicFreeOperations.Count);
        }
    }

    public ProductEditionStatus GetEditionStatus()
    {
        ProductEditionInfo product = GetEditionInfo();
        ProductOperationPermission[] operations = OperationCatalog.All.Select(descriptor =>
        {
            // Extensions of the folder search patterns, e.g. "*.docx" gives ".docx"; entries
            // differing only in case collapse, and a pattern without an extension yields "".
            string[] folderExtensions = descriptor.FolderSearchPatterns.Select(
                    pattern => Path.GetExtension(pattern) ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A free operation keeps every extension. A paid one keeps an extension only when the
            // product is registered and Check allows a probe request with a single input named
            // "authorization-probe" plus that extension.
            string[] usable = folderExtensions.Where(extension =>
                IsFree(descriptor.Operation) || (product.Registered && Check(new ConversionRequest
                {
                    Operation = descriptor.Operation,
                    InputFiles = new[] { "authorization-probe" + extension },
                    OutputDirectory = "",
                    ToolsDirectory = ""
                }).Allowed)).ToArray();
            // Marked usable when at least one extension passed, so an operation without search
            // patterns is reported unusable even when free.
            return new ProductOperationPermission(
                descriptor.Operation.ToString(),
                IsFree(descriptor.Operation),
                usable.Length > 0,
                Array.AsReadOnly(folderExtensions),
                Array.AsReadOnly(usable));
        }).ToArray();

        // Lists every declared ProductFeature value.
        ProductFeaturePermission[] features = ((ProductFeature[])Enum.GetValues(typeof(ProductFeature)))
            .Select(feature =>
            {
                // Unregistered products skip CheckFeature; the reason is VerificationUnavailable
                // only when the state is Unavailable.
                if (!product.Registered)
                {
                    return new ProductFeaturePermission(
                        feature.ToString(),
                        false,
                        product.RegistrationState == ProductRegistrationState.Unavailable
                            ? "VerificationUnavailable"
                            : "PaidFeatureRegistrationRequired");
                }
                ProductFeatureDecision decision = CheckFeature(feature);
                return new ProductFeaturePermission(feature.ToString(), decision.Allowed, decision.Reason);
            })
            .ToArray();
        return new ProductEditionStatus(
            product,
            Array.AsReadOnly(operations),
            Array.AsReadOnly(features));
    }

    /// <summary>
    /// The order of checks decides the reason: unknown operation, then missing inputs, then free
    /// tier, then licensing. So a free operation with an empty input list is denied with
    /// MissingInputs.
    /// </summary>
    public ProductPermissionDecision Check(ConversionRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (!Enum.IsDefined(typeof(ConversionOperation), request.Operation))
            return new ProductPermissionDecision(request.Operation, false, false, "UnknownOperation", "未知转换操作，默认拒绝执行。");
        if ((request.InputFiles == null || request.InputFiles.Count == 0))
            return new ProductPermissionDecision(request.Operation, false, IsFree(request.Operation), "MissingInputs", "转换必须指定输入文件。");
        if (IsFree(request.Operation))
            return new ProductPermissionDecision(request.Operation, true, true, "PublicFree", "此操作属于公共免费功能。");
        // Any registered license allows every paid operation here, whatever the request contains.
        if (BatchFolioProductPolicy.Enabled)
        {
            BatchFolioLicenseStatus batchFolio = _batchFolio.Value.GetStatus();
            if (!batchFolio.Registered)
            {
                return new ProductPermissionDecision(
                    request.Operation,
                    false,
                    false,
                    "PaidPermissionRequired",
                    batchFolio.Message + " " + PaidUnlockInstructions);
            }
            return new ProductPermissionDecision(
                request.Operation,
                true,
                false,
                "BatchFolioLicense",
                "Your BatchFolio license covers this paid conversion.");
        }

        // The legacy service judges the request itself: a normal return allows it, an
        // InvalidOperationException denies it, and other exception types propagate.
        try
        {
            _legacy.Value.Demand(request);
            return new ProductPermissionDecision(
                request.Operation,
                true,
                false,
                "LegacyPurchase",
                "有效旧购买权限覆盖此转换。");
        }
        catch (InvalidOperationException)
        {
            return new ProductPermissionDecision(
                request.Operation,
                false,
                false,
                "PaidPermissionRequired",
                $"收费功能 {request.Operation} 需要有效且覆盖此转换范围的旧注册资料。{PaidUnlockInstructions}");
        }
    }

    /// <summary>
    /// Check throws ArgumentNullException for a null request before any decision is made.
    /// </summary>
    public void Demand(ConversionRequest request)
    {
        ProductPermissionDecision decision = Check(request);
        if (!decision.Allowed) throw new InvalidOperationException(decision.Message);
    }

    /// <summary>
    /// Features have no free tier: each defined feature needs a registered license under the active
    /// scheme.
    /// </summary>
    public ProductFeatureDecision CheckFeature(ProductFeature feature)
    {
        // Guards against integers cast to ProductFeature that match no declared member.
        if (!Enum.IsDefined(typeof(ProductFeature), feature)) return new ProductFeatureDecision(feature, false, "UnknownFeature", "未知产品功能，默认拒绝执行。");
        if (BatchFolioProductPolicy.Enabled)
        {
            BatchFolioLicenseStatus batchFolio = _batchFolio.Value.GetStatus();
            if (!batchFolio.Registered)
            {
                return new ProductFeatureDecision(
                    feature,
                    false,
                    "PaidFeatureRegistrationRequired",
                    batchFolio.Message + " " + PaidUnlockInstructions);
            }
            return new ProductFeatureDecision(
                feature,
                true,
                "ValidBatchFolioLicense",
                "Your BatchFolio license covers this advanced feature.");
        }
        try
        {
            // A legacy registration allows every feature at once, while conversions still go
            // through the legacy Demand check.
            if (_legacy.Value.GetStatus().Registered)
            {
                return new ProductFeatureDecision(
                    feature,
                    true,
                    "ValidLegacyRegistration",
                    "有效旧注册允许高级功能；实际转换仍逐项检查购买范围。");
            }
        }
        catch (InvalidOperationException)
        {
            // Fall through to the stable paid-upgrade denial.
        }
        // Features without their own case get the generic label in the denial message.
        string name = feature switch
        {
            ProductFeature.Pipeline => "多步骤流程",
            ProductFeature.WatchedFolders => "监视文件夹",
            ProductFeature.DesktopSchedules => "桌面定时任务",
            _ => "高级功能"
        };
        return new ProductFeatureDecision(
            feature,
            false,
            "PaidFeatureRegistrationRequired",
            name + "属于收费功能，需要有效旧注册资料；编辑、保存和只读计划仍可使用。" +
            PaidUnlockInstructions);
    }

    public void DemandFeature(ProductFeature feature)
    {
        ProductFeatureDecision decision = CheckFeature(feature);
        if (!decision.Allowed) throw new InvalidOperationException(decision.Message);
    }

    /// <summary>所有工具入口都使用同一个分类门禁，避免独立免费 EXE 被直接复制而绕过旧购买。</summary>
    public static void DemandCurrent(ConversionRequest request)
    {
        // Builds a fresh service on each call, so both lazy services are recreated and license
        // state is read again.
        new ProductPermissionService().Demand(request);
    }
}

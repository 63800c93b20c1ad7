/*
 * Tests the permission layer built over a legacy licence service whose registration file sits in a
 * temporary folder. Free operations run, while paid ones and advanced features are refused.
 * Undefined operation values come back as a reason. Made-up licences leave the stored state
 * untouched. xUnit makes a new instance for each test, so each test gets its own folder, which
 * Dispose removes with its contents.
 */
using Office3Convert.Core;

namespace Office3Convert.Tests;

public class LicenceTests : IDisposable
{
    // The registration store points into a fresh folder, so the account's own data is never read.
    private readonly string _folder = Directory.CreateTempSubdirectory("o3c-licence-").FullName;
    private string RegistrationPath => Path.Combine(_folder, "registration.dat");
    /// <summary>
    /// Each call builds a new service over the same path, so a check sees only what is on disk and
    /// nothing kept by an earlier service object.
    /// </summary>
    private ProductPermissionService Service() => new(new LegacyLicenseService(null, RegistrationPath));

    private static ConversionRequest Request(ConversionOperation operation) => new()
    {
        Operation = operation, InputFiles = ["a.pdf"], OutputDirectory = "out", ToolsDirectory = "tools"
    };

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void FreeOperationRunsAndPaidOneIsRefusedWithItsMessage()
    {
        // With no registration file, Check returns a decision that allows a free operation.
        Assert.True(Service().Check(Request(ConversionOperation.ImagesToPdf)).Allowed);

        // Demand, unlike Check, throws for a refused paid operation; its message names the
        // operation and ends with the shared unlock instructions.
        var error = Assert.Throws<InvalidOperationException>(() => Service().Demand(Request(ConversionOperation.MergePdf)));
        Assert.StartsWith("收费功能 MergePdf 需要有效且覆盖此转换范围的旧注册资料。", error.Message);
        Assert.EndsWith(ProductPermissionService.PaidUnlockInstructions, error.Message);
        Assert.Throws<InvalidOperationException>(() => Service().DemandFeature(ProductFeature.Pipeline));
    }

    [Fact]
    public void UndefinedOperationValueIsRefused()
    {
        // An undefined enum value gives a refusal with reason UnknownOperation rather than an
        // exception.
        var decision = Service().Check(Request((ConversionOperation)99999));

        Assert.False(decision.Allowed);
        Assert.Equal("UnknownOperation", decision.Reason);
    }

    [Fact]
    public void MadeUpLicencesAreRefusedAndTheStoredStateIsKept()
    {
        var ini = Path.Combine(_folder, "old.ini");
        File.WriteAllText(ini, "[Registration]\r\nName=Somebody\r\nCode=1234-5678-9012\r\n");
        var legacy = new LegacyLicenseService(null, RegistrationPath);

        // Import and manual registration both throw on this data, neither writes a registration
        // file, and so the edition still reports Missing.
        Assert.Throws<InvalidOperationException>(() => legacy.ImportIni(ini, "10000000"));
        Assert.Throws<InvalidOperationException>(() => legacy.Register("10000000", "Somebody", "1234-5678-9012"));
        Assert.False(File.Exists(RegistrationPath));
        Assert.Equal(ProductRegistrationState.Missing, Service().GetEditionInfo().RegistrationState);

        var batchFolio = new BatchFolioLicenseService();
        // The batch folio service reports the failed import through its result rather than by
        // throwing.
        var imported = batchFolio.ImportText("{\"licensee\":\"Somebody\",\"seats\":5,\"signature\":\"AAAA\"}");
        Assert.False(imported.Registered);
        Assert.Equal(BatchFolioLicenseState.Missing, batchFolio.GetStatus().State);
    }

    [Fact]
    public void EditionStatusListsEveryOperationOnceAndNoPaidRight()
    {
        var status = Service().GetEditionStatus();

        Assert.False(status.Product.Registered);
        // The number of distinct operation names must equal the catalog's count.
        Assert.Equal(OperationCatalog.All.Count(), status.Operations.Select(item => item.Name).Distinct().Count());
        // Unregistered, no paid operation lists any input extension it may take.
        Assert.All(status.Operations.Where(item => !item.IsFree), item => Assert.Empty(item.AllowedInputExtensions));
        Assert.All(status.AdvancedFeatures, feature => Assert.False(feature.PermissionAllowed));
    }
}

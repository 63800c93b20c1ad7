// Namespaces that files import. The shared contracts were folded into Office3Convert.Core, so
// these hold only a marker that makes the namespace exist for the Core, CLI and desktop builds.
namespace Office3Convert.Contracts
{
    internal static class ContractsNamespace { }
}

namespace Office3Convert.Core.Localization
{
    internal static class LocalizationNamespace { }
}

namespace Office3Convert.Core.OfficeAutomation
{
    internal static class OfficeAutomationNamespace { }
}

// Namespaces that files import but that hold no type: the shared contracts live in
// Office3Convert.Core. A marker makes each namespace exist for the Core, CLI and desktop builds.
// (Office3Convert.Core.OfficeAutomation is declared by OfficeComConverter.)
namespace Office3Convert.Contracts
{
    internal static class ContractsNamespace { }
}

namespace Office3Convert.Core.Localization
{
    internal static class LocalizationNamespace { }
}

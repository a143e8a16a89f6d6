// Namespaces of the maker's other libraries that the editor's files import but take nothing from.
// A namespace only exists for a `using` when it holds a type, so each has one empty internal marker.

namespace Tabula.API { internal static class NamespaceMarker { } }
namespace Tabula.Jobs { internal static class NamespaceMarker { } }
namespace Tabula.Jobs.AppJobs { internal static class NamespaceMarker { } }
namespace Tabula.Jobs.Workflow2.Operations { internal static class NamespaceMarker { } }
namespace Tabula.Client { internal static class NamespaceMarker { } }
namespace Tabula.Profiling { internal static class NamespaceMarker { } }
namespace Tabula.Stochastic.Conveyor { internal static class NamespaceMarker { } }
namespace Tabula.PMCore.Operators { internal static class NamespaceMarker { } }
namespace Tabula.PMCore.REST.WasabiBackend { internal static class NamespaceMarker { } }
namespace Tabula.PWGClient.Services { internal static class NamespaceMarker { } }
namespace Tabula.PWGClient.Enums { internal static class NamespaceMarker { } }
namespace Tabula.PWGClient.Behaviors { internal static class NamespaceMarker { } }
namespace LicensingNET { internal static class NamespaceMarker { } }
namespace WPFUtils { internal static class NamespaceMarker { } }
namespace LicenseActivatorLib_Net_Standard { internal static class NamespaceMarker { } }

// imported with `using static` (a type is needed there, and it must be public to be imported from this assembly)
namespace Tabula.PWGClient { public static class CoreServiceSupport { } }

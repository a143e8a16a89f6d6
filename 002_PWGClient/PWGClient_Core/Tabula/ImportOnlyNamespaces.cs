// Namespaces of the maker's other libraries that the editor's files import but take nothing from.
// A namespace only exists for a `using` when it holds a type, so each has one empty internal marker.

namespace LicenseActivatorLib_Net_Standard { internal static class NamespaceMarker { } }

// Namespaces some of the editor's files import but take no type from.
namespace PWGClient._Helpers { }
namespace PWGClient.Core.Surfaces { }
namespace PWGClient_Core.Pf2E.Statblock { }
namespace PWGClient_Core.Content.Class { }
namespace PWGClient_Core.Content.Enemy { }
namespace PWGClient_Core.Content.Event { }
namespace PWGClient_Core.Content.Item { }
namespace PWGClient_Core.Content.Rule { }

// The app imports these NortaRo namespaces (using directives only; nothing in them is used by
// name), so each namespace holds one internal marker type to exist.
namespace NortaRo.DD2Viewer { internal static class Namespace { } }
namespace NortaRo.Inventory { internal static class Namespace { } }
namespace NortaRo.Data { internal static class Namespace { } }
namespace NortaRo.Tasks { internal static class Namespace { } }
namespace NortaRo.Resources { internal static class Namespace { } }

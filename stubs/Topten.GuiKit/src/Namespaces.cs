// Plain stand-in for the maker's GUI toolkit (Topten.GuiKit), written from its callers in this tree.
// Sub-namespaces the callers import; each needs a type to exist in this assembly.
namespace Topten.GuiKit.Primitives { internal static class NamespaceMarker { } }
namespace Topten.GuiKit.Input { internal static class NamespaceMarker { } }
namespace Topten.GuiKit.Widgets { internal static class NamespaceMarker { } }
namespace Topten.GuiKit.Utils { internal static class NamespaceMarker { } }
namespace Topten.GuiKit.Transition { internal static class NamespaceMarker { } }
namespace Topten.GuiKit.Animation { internal static class NamespaceMarker { } }
namespace Topten.GuiKit.Palettes { internal static class NamespaceMarker { } }

// Namespaces that callers import but from which they use no type yet; a namespace needs one type to exist across assemblies.
namespace RENDAREN.Firmware.Core.Asn1 { internal static class NamespaceAnchor; }
namespace RENDAREN.Firmware.Core.Boot { internal static class NamespaceAnchor; }
namespace RENDAREN.Firmware.Core.Catalog { internal static class NamespaceAnchor; }
namespace RENDAREN.Firmware.Core.Evidence { internal static class NamespaceAnchor; }
namespace RENDAREN.Firmware.Core.Export { internal static class NamespaceAnchor; }
namespace RENDAREN.Firmware.Core.Images { internal static class NamespaceAnchor; }
namespace RENDAREN.Firmware.Core.Nvar { internal static class NamespaceAnchor; }
namespace RENDAREN.Firmware.Core.Tables { internal static class NamespaceAnchor; }
namespace RENDAREN.Firmware.Core.Uefi { internal static class NamespaceAnchor; }
namespace RENDAREN.Firmware.Core.Hii.Menu { internal static class NamespaceAnchor; }

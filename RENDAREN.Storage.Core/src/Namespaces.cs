// Namespaces that files import without needing a type from them.
namespace RENDAREN.Volumes { }
namespace RENDAREN.Storage.Core { }

// Namespaces that the files import and that hold nothing they use.
namespace RENDAREN.Network.Onvif { }
namespace RENDAREN.DataProcessing { }
namespace RENDAREN.Storage { }
namespace RENDAREN.Network.Discovery { }

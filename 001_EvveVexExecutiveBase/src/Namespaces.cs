// Namespaces that files of this assembly import while holding no type of their own here:
// PowershellUtilities imports EvveVex.Executive.Management, whose string helpers stand in the
// shared ExtensionMethods; LicenseVersioning imports EvveVex.Executive.RuntimeSupport.
namespace EvveVex.Executive.Management { }

namespace EvveVex.Executive.RuntimeSupport { }

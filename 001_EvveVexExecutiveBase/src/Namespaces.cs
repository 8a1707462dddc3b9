// A namespace that PowershellUtilities imports while it holds no type of its own here:
// its string helpers stand in the shared ExtensionMethods.
namespace EvveVex.Executive.Management { }

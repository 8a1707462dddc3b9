// GetNextBlockMappedCmd names this namespace; its types come with the logging issue's
// RuntimeSupport sources. Delete this file once those are in the build.
namespace EvveVex.Executive.RuntimeSupport
{
}

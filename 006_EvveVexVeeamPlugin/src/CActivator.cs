/*
 * Every CreateInstance call returns the same lazily built CPluginImpl singleton.
 */
using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	[PluginActivator]
	public sealed class CActivator : IStoragePluginActivator
	{
		public IStoragePlugin CreateInstance()
		{
			return CPluginImpl.Instance;
		}
	}
}

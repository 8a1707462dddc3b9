/*
 * Wraps a Fibre Channel host name and adapter array behind IFibreChannelHost, with private
 * setters.
 */
using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	internal class CVeeamFibreChannelHost : IFibreChannelHost
	{
		public string Name { get; private set; }

		public IFibreChannelAdapter[] Adapters { get; private set; }

		public CVeeamFibreChannelHost(string name, IFibreChannelAdapter[] adapters)
		{
			Name     = name;
			// The array reference itself is stored, not a copy.
			Adapters = adapters;
		}
	}
}

/*
 * Turns the plugin API's Fibre Channel and iSCSI host interfaces into plain classes that share a
 * Name. Each constructor copies the source fields once and also keeps the source object.
 */
using System;
using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	public class Host
	{
		public String Name;
	}

	public class FcHost : Host
	{
		public IFibreChannelHost VeeamFcHost; 

		public FcHost (IFibreChannelHost fcHost)
		{
			// These values are copied at construction; VeeamFcHost still gives the original
			// interface object.
			Name         = fcHost.Name;
			Adapters     = fcHost.Adapters;
			VeeamFcHost  = fcHost;
		}

		public IFibreChannelAdapter[] Adapters { get; }
    }

	public class IScsiHost : Host
	{
		public string[]   IpAddresses     { get; }
		public string     IQN             { get; }
		public IISCSIHost VeeamIScsiHost;

		public IScsiHost (IISCSIHost iScsiHost)
		{
			Name         = iScsiHost.Name;
			IQN          = iScsiHost.IQN;
			IpAddresses  = iScsiHost.IpAddresses;
			VeeamIScsiHost = iScsiHost;
		}
	}
}

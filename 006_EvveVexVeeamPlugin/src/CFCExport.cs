using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// Represents FC export description
	/// </summary>
	internal sealed class CFCExport : IStorageFibreChannelExport
	{
		/// <summary>
		/// Gets the FC export NodeWWN string.
		/// </summary>
		public string NodeWWN { get; private set; }

		/// <summary>
		/// Gets the FC export PortWWN string.
		/// </summary>
		public string PortWWN { get; private set; }

		/// <summary>
		/// Gets the FC export LUN number.
		/// </summary>
		public int LUNNumber { get; private set; }

		/// <summary>
		/// Initializes a new instance of the CFCExport .
		/// </summary>
		/// <param name="nodeWwn">Node WWN string.</param>
		/// <param name="portWwn">Port WWN string.</param>
		/// <param name="lunNumber">LUN number on the storage side.</param>
		public CFCExport(string nodeWwn, string portWwn, int lunNumber)
		{
			NodeWWN = nodeWwn;
			PortWWN = portWwn;
			LUNNumber = lunNumber;
		}

		/// <summary>
		/// For FC, GenericExport.NodeAddress carries the node WWN and PortName the port WWN.
		/// CiSCSIExport reads the same fields as the IP address and the IQN.
		/// </summary>
		public CFCExport (GenericExport genericExport)
		{
			NodeWWN   = genericExport.NodeAddress;
			PortWWN   = genericExport.PortName;
			LUNNumber = genericExport.LUNNumber;
		}
	}
}

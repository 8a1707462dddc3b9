using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// Represents the iSCSI export description.
	/// </summary>
	internal sealed class CiSCSIExport : IStorageiSCSIExport
	{
		/// <summary>
		/// Gets the iSCSI export IP-address.
		/// </summary>
		public string IPAddress { get; private set; }

		/// <summary>
		/// Gets the iSCSI export IQN string.
		/// </summary>
		public string IQN { get; private set; }

		/// <summary>
		/// Gets the iSCSI export LUN number.
		/// </summary>
		public int LUNNumber { get; private set; }
		
		/// <summary>
		/// Initializes a new instance of the CiSCSIExport.
		/// </summary>
		/// <param name="genericExport">Contains IP-address, IQN string, LUN number.</param>
		public CiSCSIExport(GenericExport genericExport)
		{
			// NodeAddress maps to the IP address and PortName to the IQN; the same fields carry WWNs
			// when CFCExport reads them.
			IPAddress = genericExport.NodeAddress;
			IQN       = genericExport.PortName;
			LUNNumber = genericExport.LUNNumber;
		}
	}


}

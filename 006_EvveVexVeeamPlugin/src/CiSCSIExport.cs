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
			// String1 maps to the IP address and String2 to the IQN; the same fields carry WWNs
			// when CFCExport reads them.
			IPAddress = genericExport.String1;
			IQN       = genericExport.String2;
			LUNNumber = genericExport.LUNNumber;
		}
	}


}

using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	internal class CiSCSITargetLUNsInfo : IISCSITargetLUNsInfo
	{
		/// <summary>
		/// Gets the mapping between the storage devices target portal IP-addresses and LUN ids that could be accessed using this IP-address
		/// (all through N:N relations).
		/// </summary>
		public string[] ISCSITargetIPs { get; private set; }

		/// <summary>
		/// Gets the storage devices LUN ids that could be accessed using IP-addresses <see cref="ISCSITargetIPs"/> (all through N:N relations).
		/// </summary>
		public string[] LunIds { get; private set; }

		/// <summary>
		/// Initializes a new instance of the CiSCSITargetLUNsInfo class.
		/// </summary>
		/// <param name="iscsiTargetIPs">The list of target portal IP-addresses.</param>
		/// <param name="lunIds">The list of LUN Ids.</param>
		public CiSCSITargetLUNsInfo(string[] iscsiTargetIPs, string[] lunIds)
		{
			// Both arrays are kept by reference, so later edits to the caller's arrays show
			// through. They are not paired by index: every IP relates to every LUN id, and the
			// lengths may differ.
			ISCSITargetIPs = iscsiTargetIPs;
			LunIds = lunIds;
		}
	}
}

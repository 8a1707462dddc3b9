using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// The iSCSI exports of one snapshot, one per target portal, and the SCSI id the host sees.
	/// </summary>
	internal sealed class CStorageiSCSISnapshotExport : IStorageiSCSISnapshotExport
	{
		public IStorageiSCSIExport[] Exports { get; private set; }

		public string SCSIUniqueId { get; private set; }

		public CStorageiSCSISnapshotExport(IStorageiSCSIExport[] exports, string scsiUniqueId)
		{
			Exports = exports;
			SCSIUniqueId = scsiUniqueId;
		}
	}

	/// <summary>
	/// The Fibre Channel exports of one snapshot, one per target port, and the SCSI id the host
	/// sees.
	/// </summary>
	internal sealed class CStorageFibreChannelSnapshotExport : IStorageFibreChannelSnapshotExport
	{
		public IStorageFibreChannelExport[] Exports { get; private set; }

		public string SCSIUniqueId { get; private set; }

		public CStorageFibreChannelSnapshotExport(IStorageFibreChannelExport[] exports, string scsiUniqueId)
		{
			Exports = exports;
			SCSIUniqueId = scsiUniqueId;
		}
	}
}

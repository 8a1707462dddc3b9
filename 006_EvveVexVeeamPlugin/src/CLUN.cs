using EvveVex.Executive;
using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// The single LUN of a volume. Its Id is the volume id, which is the virtual disk id.
	/// </summary>
	internal sealed class CLUN : IStorageLUN
	{
		public string Id { get; private set; }

		public string VolumeId { get; private set; }

		public string Name { get; private set; }

		public string SCSIUniqueId { get; private set; }

		public CLUN(VirtualDiskData virtualDisk)
		{
			Id = virtualDisk.Id;
			VolumeId = virtualDisk.Id;
			Name = virtualDisk.Alias;
			SCSIUniqueId = virtualDisk.ScsiDeviceId.ScsiDeviceIdToString();
		}
	}
}

using EvveVex.Executive;
using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// A volume as the host sees it: one virtual disk, named by its alias; its id is the virtual
	/// disk id.
	/// </summary>
	internal sealed class CVolume : IStorageVolume
	{
		public string Id { get; private set; }

		public string Name { get; private set; }

		public CVolume(VirtualDiskData virtualDisk)
		{
			Id = virtualDisk.Id;
			Name = virtualDisk.Alias;
		}
	}
}

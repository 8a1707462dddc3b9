using EvveVex.Executive;
using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// A snapshot of a volume: the snapshot's id and caption, the volume it was taken from and a
	/// description.
	/// </summary>
	internal sealed class CSnapshot : IStorageSnapshot
	{
		public string Id { get; private set; }

		public string Name { get; private set; }

		public string VolumeId { get; private set; }

		public string Description { get; private set; }

		public CSnapshot(SnapshotData snapshot, string volumeId, string description)
		{
			Id = snapshot.Id;
			Name = snapshot.Caption;
			VolumeId = volumeId;
			Description = description;
		}
	}
}

using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// Immutable record of a restore clone; every value is set once in the constructor. Id names
	/// the clone itself, while LunId and SnapshotId name its source.
	/// </summary>
	internal sealed class CLUNClone : IStorageLUNClone
	{
		/// <summary>
		/// Gets the storage LUN name.
		/// </summary>
		/// <value>
		/// The string containing the name of the storage LUN.
		/// </value>
		public string Name
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the storage LUN unique ID.
		/// The identifier can be any numerical or string value. For example, vendor internal ID.
		/// </summary>
		/// <value>
		/// The string containing the unique ID of the storage LUN.
		/// </value>
		public string Id
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the storage LUN SCSI serial number, which is used for VSS snapshot recognition inside the guest OS.
		/// </summary>
		/// <value>
		/// The string containing the SCSI serial number of the storage LUN.
		/// </value>
		public string SCSIUniqueId
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the storage LUN id that should be cloned.
		/// </summary>
		/// <value>
		/// The string containing the storage LUN id that should be cloned.
		/// </value>
		public string LunId
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the source snapshot id on the storage device side, which contains description of LUN that should be cloned.
		/// </summary>
		/// <value>
		/// The string containing the snapshot with source LUN.
		/// </value>
		public string SnapshotId
		{
			get;
			private set;
		}

		/// <summary>
		/// Initializes a new instance of the LUN clone: <see cref="CLUNClone" /> class
		/// </summary>
		/// <param name="name">Name/label of organized LUN to be cloned.</param>
		/// <param name="id">LUN clone id on the storage device side.</param>
		/// <param name="scsiUniqueId">SCSI UniqueId of LUN clone on the storage device side.</param>
		/// <param name="lunId">Source LUN id on the storage device side.</param>
		/// <param name="snapshotId">Source snapshot id on the storage device side.</param>
		public CLUNClone(string name, string id, string scsiUniqueId, string lunId, string snapshotId)
		{
			// All five arguments are strings, so a swapped argument still compiles and goes
			// unnoticed. Values are stored as given, with no null or empty check.
			Name = name;
			Id = id;
			SCSIUniqueId = scsiUniqueId;
			LunId = lunId;
			SnapshotId = snapshotId;
		}
	}
}

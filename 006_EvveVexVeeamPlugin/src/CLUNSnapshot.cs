using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// Represents a LUN snapshot.
	/// </summary>
	internal sealed class CLUNSnapshot : IStorageLUNSnapshot
	{
		/// <summary>
		/// Gets the storage LUN name.
		/// </summary>
		/// <value>
		/// The string containing the name of the storage LUN.
		/// </value>
		public string Name
		{
			get; private set;
		}

		/// <summary>
		/// Gets the LUN snapshot unique ID.
		/// The identifier can be any numerical or string value. For example, a vendor's internal ID.
		/// </summary>
		/// <value>
		/// The string containing the unique ID of the snapshot.
		/// </value>
		public string Id
		{
			get; private set;
		}

		/// <summary>
		/// Gets the storage LUN SCSI serial number, which is used for VSS snapshot recognition inside the guest OS.
		/// </summary>
		/// <value>
		/// The string containing the SCSI serial number of the snapshot.
		/// </value>
		public string SCSIUniqueId
		{
			get; private set;
		}

		/// <summary>
		/// Gets the storage LUN ID from which the current object has been created by using the
		/// <see cref="IStorageClient.CreateBackupLUNSnapshot(IStorageLUN, string)"/> method.
		/// </summary>
		/// <value>
		/// The string containing the storage LUN Id.
		/// </value>
		public string LunId
		{
			// Refers back to the production LUN, not to the snapshot; it is not a substitute where
			// a snapshot id is expected.
			get; private set;
		}

		/// <summary>
		/// Initializes a new instance of the LUN snapshot: <see cref="CLUNSnapshot" /> class
		/// </summary>
		/// <param name="name">The readable object name.</param>
		/// <param name="id">LUN snapshot id on the storage device side.</param>
		/// <param name="scsiUniqueId">SCSI UniqueId of LUN snapshot on the storage device side.</param>
		/// <param name="lunId">LUN id on the storage device side.</param> 
		public CLUNSnapshot(string name, string id, string scsiUniqueId, string lunId)
		{
			// Values are stored as given. Id is the snapshot's own id and LunId is its source LUN.
			// All arguments are strings, so a swapped pair compiles and goes unnoticed.
			Name = name;
			Id = id;
			SCSIUniqueId = scsiUniqueId;
			LunId = lunId;
		}
	}
}

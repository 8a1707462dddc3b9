namespace EvveVex.Executive
{
	//*************************************************************************

	/// <summary>
	/// The kinds of performance records. The names match the prefixes of the keys in
	/// PerformanceCounterDescriptions (the kind, then "Data", then the counter).
	/// </summary>
	public enum PerformanceType
	{
		Unspecified = 0,
		AsyncReplication,
		DiskPool,
		Host,
		HostGroup,
		LogicalDisk,
		PhysicalDisk,
		PoolLogicalDisk,
		PoolMember,
		RollbackGroup,
		ScsiPort,
		ServerHost,
		ServerHostGroup,
		ServerScsiPort,
		SharedDiskPool,
		SharedPhysicalDisk,
		Snapshot,
		SnapshotGroup,
		StreamLogicalDisk,
		VirtualDisk,
		VirtualDiskGroup,
		VirtualLogicalUnit,
		VirtualTargetDevice,
		VirtualTargetDomain
	}
}

using System;

namespace EvveVex.Executive
{
	// The storage server's objects as its REST service sends them, with only the members the
	// plugin reads. Enums travel as numbers. Where one list holds several kinds (logical and
	// physical disks), the reader picks the subclass by the keys an item carries, so those marker
	// members are declared on the subclasses alone.

	/// <summary>
	/// A machine known to the server group: one of its storage servers or a client host.
	/// </summary>
	public class HostData
	{
		public string Id { get; set; }

		public string Caption { get; set; }

		public string HostName { get; set; }
	}

	/// <summary>
	/// A client host that disks are served to.
	/// </summary>
	public class ClientHostData : HostData
	{
		public string Description { get; set; }
	}

	/// <summary>
	/// A storage server of a server group.
	/// </summary>
	public class ServerHostData : HostData
	{
		public string GroupId { get; set; }

		public ServerState State { get; set; }

		/// <summary>Four-part build such as "15.0.1200.10"; null while the server is offline.</summary>
		public string ProductBuild { get; set; }

		public string ProductVersion { get; set; }

		/// <summary>The pool that holds snapshot maps; empty when none is chosen.</summary>
		public string SnapshotMapStorePoolId { get; set; }
	}

	public enum ServerState
	{
		Offline,
		Online,
	}

	public class ServerHostGroupData
	{
		public string Id { get; set; }

		public string Alias { get; set; }

		/// <summary>True for the group of the server that answers.</summary>
		public bool OurGroup { get; set; }
	}

	/// <summary>
	/// The disk that clients see; it is held by logical disks on one or two servers.
	/// </summary>
	public class VirtualDiskData
	{
		public string Id { get; set; }

		public string Alias { get; set; }

		public string Description { get; set; }

		public VirtualDiskType Type { get; set; }

		public VirtualDiskSubType SubType { get; set; }

		public string FirstHostId { get; set; }

		public string SecondHostId { get; set; }

		public string BackupHostId { get; set; }

		/// <summary>The preferred pool for snapshots of this disk; empty when there is none.</summary>
		public string SnapshotPoolId { get; set; }

		public byte[] ScsiDeviceId { get; set; }
	}

	public enum VirtualDiskType
	{
		Linear,
		BackupMirror,
		MirroredCDP,
	}

	public enum VirtualDiskSubType
	{
		Standard,
	}

	/// <summary>
	/// The part of a virtual disk that one server holds.
	/// </summary>
	public class LogicalDiskData
	{
		public string Id { get; set; }

		public string Caption { get; set; }

		public bool Internal { get; set; }

		/// <summary>Null for a logical disk that belongs to no virtual disk.</summary>
		public string VirtualDiskId { get; set; }

		public string ServerHostId { get; set; }
	}

	/// <summary>
	/// A logical disk with continuous data protection, told apart by RetentionTime.
	/// </summary>
	public class StreamLogicalDiskData : LogicalDiskData
	{
		public TimeSpan RetentionTime { get; set; }

		public DiskDataProtectionRole StreamDiskDataProtectionRole { get; set; }
	}

	public enum DiskDataProtectionRole
	{
		None,
		DataBackup,
	}

	/// <summary>
	/// A logical disk that passes a physical disk through, told apart by PhysicalDiskId.
	/// </summary>
	public class PassThroughLogicalDiskData : LogicalDiskData
	{
		public string PhysicalDiskId { get; set; }
	}

	/// <summary>
	/// A logical disk in a disk pool, told apart by PoolId.
	/// </summary>
	public class PoolLogicalDiskData : LogicalDiskData
	{
		public string PoolId { get; set; }
	}

	/// <summary>
	/// A disk a server sees.
	/// </summary>
	public class PhysicalDiskData
	{
		public string Id { get; set; }

		public string Alias { get; set; }

		public string Caption { get; set; }

		public string HostId { get; set; }

		/// <summary>Bytes.</summary>
		public UInt64 Size { get; set; }

		public string SectorSize { get; set; }

		/// <summary>-1 while the disk is still loading.</summary>
		public int DiskIndex { get; set; }
	}

	/// <summary>
	/// A virtual disk served back to a server, told apart by VirtualDiskId.
	/// </summary>
	public class EvveVexDiskData : PhysicalDiskData
	{
		public string VirtualDiskId { get; set; }
	}

	/// <summary>
	/// The mirror side of a logical disk, told apart by LocalLogicalDiskId.
	/// </summary>
	public class MirrorDiskData : PhysicalDiskData
	{
		public string LocalLogicalDiskId { get; set; }
	}

	public class DiskPoolData
	{
		public string Id { get; set; }

		public string Alias { get; set; }

		public string Caption { get; set; }

		public string ServerId { get; set; }

		public DiskPoolStatus PoolStatus { get; set; }
	}

	public enum DiskPoolStatus
	{
		Running,
		Failed,
	}

	/// <summary>
	/// A point-in-time copy: a source logical disk and the destination logical disk that holds it.
	/// </summary>
	public class SnapshotData
	{
		public string Id { get; set; }

		public string Caption { get; set; }

		public string ExtendedCaption { get; set; }

		public long SequenceNumber { get; set; }

		public bool Internal { get; set; }

		/// <summary>DateTime.MinValue until the server has filled it in.</summary>
		public DateTime TimeStamp { get; set; }

		public string SourceLogicalDiskId { get; set; }

		public string DestinationLogicalDiskId { get; set; }
	}

	/// <summary>
	/// A rollback of a disk with continuous data protection to a restore point.
	/// </summary>
	public class RollbackData
	{
		public string Id { get; set; }

		public string Caption { get; set; }

		public string ExtendedCaption { get; set; }

		public long SequenceNumber { get; set; }

		public bool Internal { get; set; }

		public DateTime RestorePoint { get; set; }

		public string SourceLogicalDiskId { get; set; }

		public string DestinationLogicalDiskId { get; set; }

		public RollbackRelationState State { get; set; }

		public bool AutoExpire { get; set; }
	}

	public enum RollbackRelationState
	{
		Unknown,
		Running,
	}

	public class UserData
	{
		public string Id { get; set; }

		public string Name { get; set; }

		public bool IsAdministrator { get; set; }

		public string[] RoleIds { get; set; }
	}

	public class RoleData
	{
		public string Id { get; set; }

		public PrivilegesData Privileges { get; set; }
	}

	/// <summary>
	/// What a role may do, one set of flags per kind of object.
	/// </summary>
	public class PrivilegesData
	{
		public VirtualDiskPrivileges VirtualDisks { get; set; }

		public SnapshotPrivileges Snapshots { get; set; }

		public ClientMachinePrivileges ClientMachines { get; set; }

		public PortPrivileges Ports { get; set; }

		public PhysicalDiskPrivileges PhysicalDisks { get; set; }

		public GeneralPrivileges General { get; set; }
	}

	[Flags]
	public enum VirtualDiskPrivileges
	{
		View = 1,
		Modify = 2,
		Serve = 4,
	}

	[Flags]
	public enum SnapshotPrivileges
	{
		View = 1,
		Modify = 2,
		Unserve = 4,
	}

	[Flags]
	public enum ClientMachinePrivileges
	{
		View = 1,
		Modify = 2,
		RegisterUnregisterDiskInitators = 4,
	}

	[Flags]
	public enum PortPrivileges
	{
		View = 1,
		Modify = 2,
	}

	[Flags]
	public enum PhysicalDiskPrivileges
	{
		View = 1,
		Modify = 2,
	}

	[Flags]
	public enum GeneralPrivileges
	{
		View = 1,
	}

	/// <summary>
	/// Gives a user, who is not an administrator, an object such as a virtual disk.
	/// </summary>
	public class OwnershipData
	{
		public string IdentifiableId { get; set; }

		public string UserId { get; set; }
	}

	public enum ClientMachineType
	{
		Linux,
	}

	public enum SnapshotType
	{
		Differential,
	}
}

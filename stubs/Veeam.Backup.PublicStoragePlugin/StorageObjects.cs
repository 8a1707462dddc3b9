// Stand-in for the backup server's storage plugin SDK: the storage objects and host descriptions
// that pass between the host and the plugin, with only the members the plugin reads or
// implements. The NFS types are named in signatures only.
namespace Veeam.Backup.PublicStoragePlugin.Interaction
{
	public interface IStorageVolume
	{
		string Id { get; }
		string Name { get; }
	}

	public interface IStorageLUN
	{
		string Id { get; }
		string Name { get; }
		string SCSIUniqueId { get; }
	}

	public interface IStorageSnapshot
	{
		string Id { get; }
		string Name { get; }
		string VolumeId { get; }
		string Description { get; }
	}

	public interface IStorageLUNSnapshot
	{
		string Id { get; }
		string Name { get; }
		string SCSIUniqueId { get; }
		string LunId { get; }
	}

	public interface IStorageLUNClone
	{
		string Id { get; }
		string Name { get; }
		string SCSIUniqueId { get; }
		string LunId { get; }
		string SnapshotId { get; }
	}

	public interface IStorageiSCSIExport
	{
		string IPAddress { get; }
		string IQN { get; }
		int LUNNumber { get; }
	}

	public interface IStorageiSCSISnapshotExport
	{
		IStorageiSCSIExport[] Exports { get; }
		string SCSIUniqueId { get; }
	}

	public interface IStorageFibreChannelExport
	{
		string NodeWWN { get; }
		string PortWWN { get; }
		int LUNNumber { get; }
	}

	public interface IStorageFibreChannelSnapshotExport
	{
		IStorageFibreChannelExport[] Exports { get; }
		string SCSIUniqueId { get; }
	}

	public interface IISCSITargetLUNsInfo
	{
		string[] ISCSITargetIPs { get; }
		string[] LunIds { get; }
	}

	public interface IISCSIHost
	{
		string Name { get; }
		string IQN { get; }
		string[] IpAddresses { get; }
	}

	public interface IFibreChannelAdapter
	{
		string NodeWWN { get; }
		string PortWWN { get; }
	}

	public interface IFibreChannelHost
	{
		string Name { get; }
		IFibreChannelAdapter[] Adapters { get; }
	}

	public interface INFSHost
	{
	}

	public interface IStorageNFSShare
	{
	}

	public interface IStorageNFSShareSnapshot
	{
	}

	public interface IStorageNFSShareClone
	{
	}

	public interface IStorageNFSExport
	{
	}

	public interface IStorageNFSSnapshotExport
	{
	}

	public interface INFSTargetSharesInfo
	{
	}
}

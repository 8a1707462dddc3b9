/*
 * Declares every storage-server call InfrastructureModel makes as one interface. Reads return
 * arrays or lists; writes take either ids as strings or data objects of the kinds the reads
 * return, such as VirtualDiskData and HostData.
 */
using System.Collections.Generic;
using EvveVex.Executive;
using EvveVex.Executive.Scsi;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// The REST calls InfrastructureModel makes on the storage server; CRESTClient implements them.
	/// Each call reports failure through errorMessage.
	/// </summary>
	internal interface ICRESTClient
	{
		/// <summary>
		/// The only member without an errorMessage out parameter.
		/// </summary>
		string GetUserName();
		List<HostData> GetHosts(out string errorMessage);
		ServerHostGroupData[] GetServerGroups(out string errorMessage);
		List<UserData> GetUsers(out string errorMessage);
		List<RoleData> GetRoles(out string errorMessage);
		List<OwnershipData> GetOwnerships(out string errorMessage);
		VirtualDiskData[] GetVirtualDisks(out string errorMessage);
		List<LogicalDiskData> GetLogicalDisks(out string errorMessage);
		VirtualLogicalUnitData[] GetVirtualLogicalUnits(out string errorMessage);
		VirtualTargetDeviceData[] GetVirtualTargetDevices(out string errorMessage);
		List<ScsiPortData> GetPorts(out string errorMessage);
		List<PhysicalDiskData> GetPhysicalDiskData(out string errorMessage);
		DiskPoolData[] GetPools(out string errorMessage);
		/// <summary>
		/// The only read that takes an argument besides errorMessage.
		/// </summary>
		DiskPoolPerformance[] GetPoolPerformance(string id, out string errorMessage);
		SnapshotData[] GetSnapshots(out string errorMessage);
		List<RollbackData> GetRollbacks(out string errorMessage);
		List<PortConnectionData> GetPortConnections(out string errorMessage);

		SnapshotData CreateDiffSnapshot(string name, string description, string virtualDiskId, string poolId, out string errorMessage);
		VirtualDiskData CreateLinearPassthroughVirtualDisk(string name, string description, EvveVexDiskData passThroughDisk, out string errorMessage);
		/// <summary>
		/// Returns nothing, so errorMessage is the only sign of failure; the same holds for
		/// UnregisterHost.
		/// </summary>
		void DeleteVirtualDisk(string virtualDiskId, out string errorMessage);
		ClientHostData RegisterHost(string hostName, string description, out string errorMessage);
		void UnregisterHost(string hostId, out string errorMessage);
		ScsiPortData RegisterPortToHost(HostData host, string portName, bool isFc, out string errorMessage);
		ScsiPortData AssignPortToHost(HostData host, ScsiPortData port, out string errorMessage);
		ServerHostData SetMapstorePool(string serverId, string poolId, out string errorMessage);
		/// <summary>
		/// Three overloads: the host as a whole, one target and initiator port pair by id, or that
		/// pair with a chosen LUN number.
		/// </summary>
		List<VirtualLogicalUnitData> ServeVirtualDiskToHost(VirtualDiskData virtualDisk, HostData host, out string errorMessage);
		List<VirtualLogicalUnitData> ServeVirtualDiskToHost(VirtualDiskData virtualDisk, string targetPortId, string initiatorPortId, out string errorMessage);
		List<VirtualLogicalUnitData> ServeVirtualDiskToHost(VirtualDiskData virtualDisk, string targetPortId, string initiatorPortId, ulong lun, out string errorMessage);
		/// <summary>
		/// Returns a bool besides errorMessage, as DeleteVlun does.
		/// </summary>
		bool UnserveVirtualDiskFromHost(VirtualDiskData virtualDisk, HostData host, out string errorMessage);
		VirtualLogicalUnitData SetMappingPreferences(string vLunId, LogicalUnitAccess access, PreferredPathOption preferredPath, out string errorMessage);
		bool DeleteVlun(VirtualLogicalUnitData vlun, out string errorMessage);
	}
}

// Stand-in for the backup server's storage plugin SDK: the storage client the host gets from
// IStoragePlugin.Connect, with exactly the calls the plugin's client implements.
using System;
using System.Collections.Generic;

namespace Veeam.Backup.PublicStoragePlugin.Interaction
{
	[Flags]
	public enum EStorageProtocols
	{
		iSCSI = 1,
		FC = 2,
	}

	public interface IStorageClient : IDisposable
	{
		string GetStorageName();
		string GetStorageOsVersion();
		EStorageProtocols GetSupportedProtocols();
		IEnumerable<IStorageVolume> GetVolumes();
		IStorageVolume GetVolume(string volumeId);
		IEnumerable<IStorageLUN> GetLUNs(string volumeId);
		IStorageLUN GetLUN(string lunId);
		IEnumerable<IStorageNFSShare> GetNFSShares(string volumeId);
		IStorageNFSShare GetNFSShare(string nfsShareId);
		IEnumerable<IStorageSnapshot> GetSnapshots(string volumeId);
		IStorageSnapshot GetSnapshot(string snapshotId);
		void DeleteTempStorageInfrastructure();
		IISCSITargetLUNsInfo[] GetiSCSILUNsTargetInfo();
		IStorageLUN[] GetLUNsThatMayBeAccessedByIScsiHost(IISCSIHost iscsiHost);
		INFSTargetSharesInfo[] GetNFSSharesTargetInfo();
		IStorageLUN[] GetLUNsThatMayBeAccessedByFcHost(IFibreChannelHost fcHost);
		IStorageiSCSISnapshotExport ExportLUNSnapshot(string snapshotId, string lunId, IISCSIHost iscsiHost);
		void UnexportLUNSnapshot(string snapshotId, string lunId, IISCSIHost iscsiHost);
		IStorageFibreChannelSnapshotExport ExportLUNSnapshot(string snapshotId, string lunId, IFibreChannelHost fcHost, IEnumerable<Int32> occupiedLunNumbers);
		void UnexportLUNSnapshot(string snapshotId, string lunId, IFibreChannelHost fcHost);
		IStorageNFSSnapshotExport ExportNFSShareSnapshot(string snapshotId, string nfsShareId, INFSHost nfsHost);
		void UnexportNFSShareSnapshot(string snapshotId, string nfsShareId, INFSHost nfsHost);
		IStorageLUNSnapshot CreateBackupLUNSnapshot(IStorageLUN storageLun, string backupJobName);
		void DeleteBackupLUNSnapshot(string lunSnapshotId);
		IStorageiSCSIExport[] ExportBackupLUNSnapshot(string lunSnapshotId, IISCSIHost iscsiHost);
		void UnexportBackupLUNSnapshot(string lunSnapshotId, IISCSIHost iscsiHost);
		IStorageFibreChannelExport[] ExportBackupLUNSnapshot(string lunSnapshotId, IFibreChannelHost fcHost, IEnumerable<Int32> occupiedLunNumbers);
		void UnexportBackupLUNSnapshot(string lunSnapshotId, IFibreChannelHost fcHost);
		IStorageNFSShareSnapshot CreateBackupNFSShareSnapshot(IStorageNFSShare nfsShare, string backupJobName);
		void DeleteBackupNFSShareSnapshot(string nfsShareSnapshotId);
		IStorageNFSExport ExportBackupNFSShareSnapshot(string nfsShareSnapshotId, INFSHost nfsHost);
		void UnexportBackupNFSShareSnapshot(string nfsShareSnapshotId, INFSHost nfsHost);
		IStorageSnapshot CreateProductionSnapshot(string volumeId, string backupJobName);
		void DeleteProductionSnapshot(string volumeId, string snapshotId);
		IEnumerable<IStorageSnapshot> GetProductionSnapshots(string volumeId);
		IStorageLUNClone CreateRestoreLUNSnapshotClone(string snapshotId, string lunId);
		void DeleteRestoreLUNSnapshotClone(string lunCloneId);
		IStorageiSCSIExport[] ExportRestoreLUNSnapshotClone(string lunCloneId, IISCSIHost iscsiHost);
		void UnexportRestoreLUNSnapshotClone(string lunCloneId, IISCSIHost iscsiHost);
		IStorageFibreChannelExport[] ExportRestoreLUNSnapshotClone(string lunCloneId, IFibreChannelHost fcHost);
		void UnexportRestoreLUNSnapshotClone(string lunCloneId, IFibreChannelHost fcHost);
		IStorageNFSShareClone CreateRestoreNFSShareClone(string snapshotId, string shareId);
		void DeleteRestoreNFSShareClone(string nfsShareCloneId);
		IStorageNFSExport ExportRestoreNFSShareClone(string nfsShareCloneId, INFSHost nfsHost);
		void UnexportRestoreNFSShareClone(string nfsShareCloneId, INFSHost nfsHost);
		IStorageNFSShareClone GetNfsShareClone(string nfsShareCloneId);
		IStorageLUNClone GetLunClone(string lunCloneId);
		IStorageSnapshot CreateVolumeSnapshot(string volumeId, string snapshotName, string snapshotDescription);
		void ValidateSnapshotName(string volumeId, string snapshotName);
		void DeleteVolumeSnapshot(string volumeId, string snapshotId);
	}
}

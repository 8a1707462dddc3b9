using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using EvveVex.VeeamPlugin.Internal;

using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// Adapter from IStorageClient to the shared InfrastructureModel singleton. Every call forwards
	/// to InfrastructureModel.Instance, and this object keeps only the REST client it created and
	/// the logger. Calls that change state, and some reads, lock the singleton, so all clients in
	/// the process serialise on one monitor. The plain list and lookup calls run without that lock.
	/// </summary>
	internal sealed class CStorageClientVeeam : IStorageClient
	{
		private readonly string			  mHostName;
		private readonly IStoragePluginLogger mLogger;
		/// <summary>
		/// Same object as InfrastructureModel.Instance. It is held here to act as the lock target,
		/// so locking it blocks every client, not just this one.
		/// </summary>
		private InfrastructureModel       mInfrastructureModel;
		/// <summary>
		/// Owned by this client. It is created in the constructor, then disposed and cleared in
		/// Dispose.
		/// </summary>
		private CRESTClient               mClient;

		/// <summary>
		/// The REST client is built first, then the shared model is initialised with it under the
		/// lock. If the CRESTClient constructor throws, the model is left untouched. Because the
		/// model is a singleton, each new client calls Init again on the same object with its own
		/// REST client, logger and a fresh ConfigManager.
		/// </summary>
		public CStorageClientVeeam(string hostName, int port, IStorageCredentials credentials, IStoragePluginLogger logger)
		{
			mHostName = hostName;
			mLogger = logger;

			// Logged before connecting, so a failed connect still leaves the host and port in the
			// log.
			mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Connecting to storage '{0}:{1}'", hostName, port);

			mClient = new CRESTClient(hostName, port, credentials, logger);
			mInfrastructureModel = InfrastructureModel.Instance;
			// Keeps Init from running while another client is inside a locked call on the model.
			lock(mInfrastructureModel)
			{
				mInfrastructureModel.Init(mClient, mLogger, new ConfigManager());
			}
		}

		/// <summary>
		/// Disposes unmanaged resources and disconnects the storage client. 
		/// The <see cref="IStorageClient.Dispose()"/> method will be called by the Veeam Backup &amp; Replication.
		/// </summary>
		public void Dispose()
		{
			// Never throws: a failure while disposing the REST client is logged and swallowed.
			// mClient is cleared only after a successful Dispose, so a repeated call does nothing,
			// while a failed one is tried again next time. The shared model is not reset here.
			try
			{
				if(mClient != null)
				{
					mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Disconnecting from storage '{0}'", mHostName);
					mClient.Dispose();
					mClient = null;
				}
			}
			catch(Exception exp)
			{
				mLogger.Exception(exp, CRESTClient.EvveVexMessagePrefix + "Failed to disconnect");
			}
		}

	    /// <summary>
	    /// Gets the friendly name of the storage.
	    /// </summary>
	    /// <returns>The friendly name of the current storage.</returns>
	    public string GetStorageName()
		{
			// The lock is taken on the field but the read goes through Instance; both are the same
			// object.
			lock (mInfrastructureModel)
				return InfrastructureModel.Instance.GetStorageName();
		}

		/// <summary>
		/// Gets the storage device OS version.
		/// </summary>
		/// <returns>The storage device OS version.</returns>
		public string GetStorageOsVersion()
		{
			lock (mInfrastructureModel)
				return InfrastructureModel.Instance.GetStorageVersion();
		}

		/// <summary>
		/// Gets storage device supported protocols.
		/// </summary>
		/// <returns>
		/// The flagged enumeration value, which defines storage supported protocols (combination of
		/// different supported protocols).
		/// </returns>
		/// <remarks>
		/// For example, the output value can be calculated in the following way.
		///     <code>
		///     EStorageProtocols result = EStorageProtocols.None;
		///     result |= EStorageProtocols.iSCSI;
		///     result |= EStorageProtocols.FibreChannel;
		///     result |= EStorageProtocols.NFS;
		///     . . .
		///     // Result contains all the specified protocols at once: iSCSI, FibreChannel, and NFS.
		///     return result;
		///     </code>
		/// </remarks>
		public EStorageProtocols GetSupportedProtocols()
		{
			// Runs without the model lock, unlike the storage name and version reads.
			return InfrastructureModel.Instance.GetSupportedProtocols();
		}

		/// <summary>
		/// Gets available storage volumes.
		/// </summary>
		/// <returns>The list of all available volumes. It is recommended to sort them by Name.</returns>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage volumes.
		/// </exception>
		public IEnumerable<IStorageVolume> GetVolumes()
		{
			// Unlocked. The sequence comes straight from the model, so any ordering by name is up
			// to the model.
			return InfrastructureModel.Instance.GetVolumes();

		}

		/// <summary>
		/// Gets the information about the specified storage volume.
		/// </summary>
		/// <param name="volumeId">The unique volume Id.</param>
		/// <returns>The information about storage volume.</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified storage volume was not found.
		/// </exception>
		public IStorageVolume GetVolume(string volumeId)
		{
			// Unlocked lookup. A missing id is reported by the model, not checked here.
			return InfrastructureModel.Instance.GetVolume(volumeId);
		}

		/// <summary>
		/// Gets the list of volume LUNs.
		/// </summary>
		/// <param name="volumeId">The unique volume Id.</param>
		/// <returns>
		/// The list of all LUNs on the specified volume. It is recommended to sort them by byte offset.
		/// </returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified storage volume was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUNs.
		/// </exception>
		public IEnumerable<IStorageLUN> GetLUNs(string volumeId)
		{
			// Unlocked. The volume id is passed on unchanged.
			return InfrastructureModel.Instance.GetLUNs(volumeId);
		}

		/// <summary>
		/// Gets the information about the specified storage LUN.
		/// </summary>
		/// <param name="lunId">The unique LUN id.</param>
		/// <returns>The information about storage LUN.</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified storage LUN was not found.
		/// </exception>
		public IStorageLUN GetLUN(string lunId)
		{
			return InfrastructureModel.Instance.GetLUN(lunId);
		}

		/// <summary>
		/// Gets the list of volume NFS shares.
		/// </summary>
		/// <param name="volumeId">The unique volume Id.</param>
		/// <returns>The list of all NFS shares on the specified volume.</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified storage volume was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage NFS shares.
		/// </exception>
		public IEnumerable<IStorageNFSShare> GetNFSShares(string volumeId)
		{
			// Returns an empty array instead of throwing, so volume browsing finds no shares. The
			// per-share NFS calls below throw NotSupportedException.
			return new IStorageNFSShare[0];
		}

		/// <summary>
		/// Gets the information about the specified storage NFS share.
		/// </summary>
		/// <param name="nfsShareId">The unique NFS share Id.</param>
		/// <returns>The information about storage NFS share.</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified storage volume was not found.
		/// </exception>
		public IStorageNFSShare GetNFSShare(string nfsShareId)
		{
			// Always throws, whatever the id; GetNFSShares never yields a share id to look up.
			throw new NotSupportedException("GetNFSShare - NFS not supported.");
		}

		/// <summary>
		/// Gets the list of volume snapshots.
		/// </summary>
		/// <param name="volumeId">The unique volume Id.</param>
		/// <returns>The list of all volume snapshots.</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified storage volume was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage snapshots.
		/// </exception>
		public IEnumerable<IStorageSnapshot> GetSnapshots(string volumeId)
		{
			// Unlocked, unlike GetProductionSnapshots, which takes the lock.
			return InfrastructureModel.Instance.GetSnapshots(volumeId);
		}

		/// <summary>
		/// Gets the information about the specified storage snapshot.
		/// </summary>
		/// <param name="snapshotId">The unique snapshot Id.</param>
		/// <returns>The information about storage snapshot (<see cref="IStorageSnapshot"/>).</returns>
		public IStorageSnapshot GetSnapshot(string snapshotId)
		{
			return  InfrastructureModel.Instance.GetSnapshot(snapshotId);
		}

		/// <summary>
		/// Deletes a temporary volume that keeps disk block map snapshot.
		/// </summary>
		public void DeleteTempStorageInfrastructure()
		{
			// Runs without the model lock.
			InfrastructureModel.Instance.DeleteTempStorageInfrastructure();
		}

		#region ISCSI
		/// <summary>
		/// Gets information about the mapping between the storage devices target portal IP-addresses and LUN ids.
		/// </summary>
		/// <returns>
		/// The array of mapping between the storage devices target portal IP-addresses and LUN ids (<see cref="IISCSITargetLUNsInfo"/>).
		/// </returns>
		public IISCSITargetLUNsInfo[] GetiSCSILUNsTargetInfo()
		{
			// Locked read of the portal-to-LUN mapping.
			lock (mInfrastructureModel)
				return InfrastructureModel.Instance.GetiSCSIAccessInfo();
		}

		/// <summary>
		/// Gets a list of storage LUNs that may be accessed by the specified host according to the masking settings on the
		/// storage device.
		/// </summary>
		/// <param name="iscsiHost">The unique host id.</param>
		/// <returns>A list of all LUNs that can be accessible by iSCSI host.</returns>
		public IStorageLUN[] GetLUNsThatMayBeAccessedByIScsiHost(IISCSIHost iscsiHost)
		{
			// The host is passed on unchanged; no IQN or address check happens here.
			lock (mInfrastructureModel)
				return InfrastructureModel.Instance.GetLUNsAccessiblyByiSCSIHost(iscsiHost);
		}

		#endregion

		#region NFS
		/// <summary>
		/// Gets information about the mapping between the storage devices target portal IP-addresses and NFS shares.
		/// </summary>
		/// <returns>
		/// The array of mapping between the storage devices target portal IP-addresses and NFS shares (<see cref="INFSTargetSharesInfo"/>).
		/// </returns>
		public INFSTargetSharesInfo[] GetNFSSharesTargetInfo()
		{
			// Empty instead of throwing, so target discovery succeeds and simply reports no NFS
			// targets.
			return new INFSTargetSharesInfo[0];
		}
		#endregion

		#region FC

		/// <summary>
		/// Gets a list of storage LUNs that may be accessed by the specified host according to the masking settings on the
		/// storage device.
		/// </summary>
		/// <param name="fcHost">The Fibre Channel host.</param>
		/// <returns>A list of all LUNs that can be accessible by the given FC host.</returns>
		public IStorageLUN[] GetLUNsThatMayBeAccessedByFcHost(IFibreChannelHost fcHost)
		{
			lock (mInfrastructureModel)
				return InfrastructureModel.Instance.GetLUNsAccessiblyByFCHost(fcHost);
		}

		#endregion

		/// <summary>
		/// Exports storage LUN snapshot to iSCSI host.
		/// </summary>
		/// <param name="snapshotId">The snapshot id that owns a LUN.</param>
		/// <param name="lunId">The LUN id.</param>
		/// <param name="iscsiHost">The description of the iSCSI host.</param>
		/// <returns>The information about storage LUN export (<see cref="IStorageiSCSISnapshotExport"/>).</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or LUN was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN or LUN export.
		/// </exception>
		public IStorageiSCSISnapshotExport ExportLUNSnapshot(string snapshotId, string lunId, IISCSIHost iscsiHost)
		{
			// Precondition: iscsiHost must not be null, because its IQN and Name are read for the
			// log before the model is called.
			mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Exporting LUN '{0}' from snapshot '{1}' to iSCSI host '{2}', '{3}'", lunId, snapshotId, iscsiHost.IQN, iscsiHost.Name);

			// Snapshot-LUN exports by snapshot and LUN id run without the model lock, unlike the
			// backup-LUN exports further down.
			return InfrastructureModel.Instance.ExportLUNSnapshot(snapshotId, lunId, iscsiHost);
		}

		/// <summary>
		/// Unexports storage LUN snapshot from iSCSI host.
		/// </summary>
		/// <param name="snapshotId">The snapshot id that owns a LUN.</param>
		/// <param name="lunId">The LUN id.</param>
		/// <param name="iscsiHost">The description of the iSCSI host.</param>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or LUN was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN or LUN export.
		/// </exception>
		public void UnexportLUNSnapshot(string snapshotId, string lunId, IISCSIHost iscsiHost)
		{
			mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Unexporting LUN '{0}' from snapshot '{1}'  from iSCSI host '{2}', '{3}'", lunId, snapshotId, iscsiHost.IQN, iscsiHost.Name);

			// Unlocked, to match the export above.
			InfrastructureModel.Instance.UnexportLUNSnapshot(snapshotId, lunId, iscsiHost);
		}

		/// <summary>
		/// Exports storage LUN snapshot to FC host.
		/// </summary>
		/// <param name="snapshotId">The snapshot id that owns a LUN.</param>
		/// <param name="lunId">The LUN id.</param>
		/// <param name="fcHost">The description of the Fibre Channel host.</param>
		/// <param name="occupiedLunNumbers">Enumeration of LUN numbers, which are occupied, and can't be used for new export.</param>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or LUN was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN or LUN export.
		/// </exception>
		public IStorageFibreChannelSnapshotExport ExportLUNSnapshot(string snapshotId, string lunId, IFibreChannelHost fcHost, IEnumerable<Int32> occupiedLunNumbers)
		{
			// Precondition: fcHost must not be null, because its name is read for logging.
			mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Exporting LUN '{0}' from snapshot '{1}' to FC host '{2}'", lunId, snapshotId, fcHost.Name);

			// occupiedLunNumbers is passed as given and not materialised here, so a lazy sequence
			// is enumerated inside the model.
			return InfrastructureModel.Instance.ExportLUNSnapshot(snapshotId, lunId, fcHost, occupiedLunNumbers);
		}

		/// <summary>
		/// Unexports storage LUN snapshot from FC host.
		/// </summary>
		/// <param name="snapshotId">The snapshot id that owns a LUN.</param>
		/// <param name="lunId">The LUN id.</param>
		/// <param name="fcHost">The description of the Fibre Channel host.</param>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or LUN was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN or LUN export.
		/// </exception>
		public void UnexportLUNSnapshot(string snapshotId, string lunId, IFibreChannelHost fcHost)
		{
			mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Unexporting LUN '{0}' from snapshot '{1}' from FC host '{2}'", lunId, snapshotId, fcHost.Name);

			// Unlocked, to match the FC export above.
			InfrastructureModel.Instance.UnexportLUNSnapshot(snapshotId, lunId, fcHost);
		}

		/// <summary>
		/// Exports storage NFS share to NFS host.
		/// </summary>
		/// <param name="snapshotId">The snapshot id that owns a NFS share.</param>
		/// <param name="nfsShareId">The NFS share id.</param>
		/// <param name="nfsHost">The description of the NFS host.</param>
		/// <returns>The information about storage NFS share export (<see cref="IStorageNFSSnapshotExport"/>).</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or NFS share was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage NFS share or NFS share export.
		/// </exception>
		public IStorageNFSSnapshotExport ExportNFSShareSnapshot(string snapshotId, string nfsShareId, INFSHost nfsHost)
		{
			// Throws before logging or touching the model.
			throw new NotSupportedException("ExportNFSShareSnapshot - NFS not supported");
		}

		/// <summary>
		/// Unexports storage NFS share from NFS host.
		/// </summary>
		/// <param name="snapshotId">The snapshot id that owns a NFS share.</param>
		/// <param name="nfsShareId">The NFS share id.</param>
		/// <param name="nfsHost">The description of the NFS host.</param>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or NFS share was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage NFS share or NFS share export.
		/// </exception>
		public void UnexportNFSShareSnapshot(string snapshotId, string nfsShareId, INFSHost nfsHost)
		{
			// Throws before logging or touching the model.
			throw new NotSupportedException("UnexportNFSShareSnapshot - NFS not supported");
		}

		/// <summary>
		/// Creates storage LUN snapshot for backup job.
		/// </summary>
		/// <param name="storageLun">The description of the production storage LUN that should be cloned.</param>
		/// <param name="backupJobName">The name of the backup job name.</param>
		/// <returns>The information about storage LUN snapshot (<see cref="IStorageLUNSnapshot"/>).</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified LUN was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, snapshot or network shares.
		/// </exception>
		public IStorageLUNSnapshot CreateBackupLUNSnapshot(IStorageLUN storageLun, string backupJobName)
		{
			lock (mInfrastructureModel)
			{
				// Logged inside the lock, so the order of log lines matches the order in which the
				// model ran the calls.
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Creating backup LUN for job'{0}' for LUN '{1}', '{2}'", backupJobName, storageLun.Name, storageLun.Id);
				return InfrastructureModel.Instance.CreateBackupLUNSnapshot(storageLun, backupJobName);
			}
		}

		/// <summary>
		/// Deletes storage LUN snapshot (created by <see cref="IStorageClient.CreateBackupLUNSnapshot(IStorageLUN, string)" /> method).
		/// </summary>
		/// <param name="lunSnapshotId">The snapshot id that owns a LUN.</param>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, snapshot or network shares.
		/// </exception>
		public void DeleteBackupLUNSnapshot(string lunSnapshotId)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Deleting LUN snapshot '{0}'", lunSnapshotId);
				// Only the snapshot id is needed; the source LUN is not asked for.
				InfrastructureModel.Instance.DeleteBackupLUNSnapshot(lunSnapshotId);
			}
		}

		/// <summary>
		/// Exports storage LUN snapshot to iSCSI host.
		/// </summary>
		/// <param name="lunSnapshotId">The volume snapshot LUN id.</param>
		/// <param name="iscsiHost">The description of the iSCSI host.</param>
		/// <returns>The iSCSI export destinations on the storage device side (<see cref="IStorageiSCSIExport"/>).</returns>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, LUN export.
		/// </exception>
		public IStorageiSCSIExport[] ExportBackupLUNSnapshot(string lunSnapshotId, IISCSIHost iscsiHost)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Exporting LUN snapshot '{0}' to iSCSI host '{1}', '{2}'", lunSnapshotId, iscsiHost.IQN, iscsiHost.Name);
				// The model call takes the LUN snapshot id on its own, with no separate LUN id,
				// plus two flags. Only the Exports array of its result goes back to the caller.
				return InfrastructureModel.Instance.ExportLUNSnapshot(lunSnapshotId, iscsiHost, true, true).Exports;
			}
		}

		/// <summary>
		/// Unexports storage LUN snapshot from iSCSI host.
		/// </summary>
		/// <param name="lunSnapshotId">The volume snapshot LUN id.</param>
		/// <param name="iscsiHost">The description of the iSCSI host.</param>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, LUN export.
		/// </exception>
		public void UnexportBackupLUNSnapshot(string lunSnapshotId, IISCSIHost iscsiHost)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Unexporting LUN snapshot '{0}' from iSCSI host '{1}', '{2}'", lunSnapshotId, iscsiHost.IQN, iscsiHost.Name);
				// Under the same lock as the export, so an unexport cannot run in the middle of an
				// export.
				InfrastructureModel.Instance.UnexportLUNSnapshot(lunSnapshotId, iscsiHost);
			}
		}

		/// <summary>
		/// Exports storage LUN snapshot to FC host.
		/// </summary>
		/// <param name="lunSnapshotId">The volume snapshot LUN id.</param>
		/// <param name="fcHost">The description of the Fibre Channel host.</param>
		/// <param name="occupiedLunNumbers">Enumeration of LUNNumbers, which are occupied, and can't be used for the new export.</param>
		/// <returns>The Fibre Channel export optimal path locations on the storage device side (<see cref="IStorageFibreChannelExport"/>).</returns>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, LUN export.
		/// </exception>
		public IStorageFibreChannelExport[] ExportBackupLUNSnapshot(string lunSnapshotId, IFibreChannelHost fcHost, IEnumerable<Int32> occupiedLunNumbers)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Exporting LUN snapshot '{0}' to FC host '{1}'", lunSnapshotId, fcHost.Name);
				// Unlike the iSCSI variant, the model result is returned directly.
				return InfrastructureModel.Instance.ExportLUNSnapshot(lunSnapshotId, fcHost, occupiedLunNumbers);
			}
		}

		/// <summary>
		/// Unexports storage LUN snapshot from FC host.
		/// </summary>
		/// <param name="lunSnapshotId">The volume snapshot LUN id.</param>
		/// <param name="fcHost">The description of the Fibre Channel host.</param>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, LUN export.
		/// </exception>
		public void UnexportBackupLUNSnapshot(string lunSnapshotId, IFibreChannelHost fcHost)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Unexporting LUN snapshot '{0}' from FC host '{1}'", lunSnapshotId, fcHost.Name);
				// Under the same lock as the FC export.
				InfrastructureModel.Instance.UnexportLUNSnapshot(lunSnapshotId, fcHost);
			}
		}

		/// <summary>
		/// Creates snapshot for the storage NFS share (in a production copy). 
		/// This method is called when NFS share backup job is starting, it can prepare NFS share for the following cloning on the storage 
		/// side.
		/// </summary>
		/// <param name="nfsShare">
		/// The description of the production storage NFS share that should be cloned on the storage side. See <see cref="IStorageNFSShare"/>
		/// interface for more details.
		/// </param>
		/// <param name="backupJobName">The name of the backup job name.</param>
		/// <returns>The object, which represents NFS share snapshot created (<see cref="IStorageNFSShareSnapshot"/>).</returns>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage NFS share snapshot.
		/// </exception>
		public IStorageNFSShareSnapshot CreateBackupNFSShareSnapshot(IStorageNFSShare nfsShare, string backupJobName)
		{
			// NFS snapshots are not supported and nothing is logged.
			throw new NotSupportedException("CreateBackupNFSShareSnapshot - NFS not supported");
		}

		/// <summary>
		/// Deletes storage NFS share snapshot (that was created by <see cref="IStorageClient.CreateBackupNFSShareSnapshot(IStorageNFSShare, string)" /> method).
		/// </summary>
		/// <param name="nfsShareSnapshotId">The unique NFS share snapshot ID.</param>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage NFS share snapshot.
		/// </exception>
		public void DeleteBackupNFSShareSnapshot(string nfsShareSnapshotId)
		{
			// NFS snapshots are not supported and nothing is logged.
			throw new NotSupportedException("DeleteBackupNFSShareSnapshot - NFS not supported");
		}

		/// <summary>
		/// Creates NFS share and export it to NFS hosts.
		/// </summary>
		/// <param name="nfsShareSnapshotId">The unique NFS share snapshot ID.</param>
		/// <param name="nfsHost">The description of the NFS host where export should be performed.</param>
		/// <returns>The information about storage NFS share export (<see cref="IStorageNFSExport"/>).</returns>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage NFS share snapshot.
		/// </exception>
		public IStorageNFSExport ExportBackupNFSShareSnapshot(string nfsShareSnapshotId, INFSHost nfsHost)
		{
			// NFS exports are not supported and nothing is logged.
			throw new NotSupportedException("ExportBackupNFSShareSnapshot - NFS not supported");
		}

		/// <summary>
		/// Unexports storage NFS share and removes it from NFS hosts.
		/// </summary>
		/// <param name="nfsShareSnapshotId">The unique NFS share snapshot ID.</param>
		/// <param name="nfsHost">The description of the NFS host where export should be performed.</param>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage NFS share snapshot.
		/// </exception>
		public void UnexportBackupNFSShareSnapshot(string nfsShareSnapshotId, INFSHost nfsHost)
		{
			// NFS exports are not supported and nothing is logged.
			throw new NotSupportedException("UnexportBackupNFSShareSnapshot - NFS not supported");
		}

		#region Single-item backup
		/// <summary>
		/// Creates volume snapshot for backup job.
		/// </summary>
		/// <param name="volumeId">The identifier of the volume that should be cloned.</param>
		/// <param name="backupJobName">The name of the backup job name.</param>
		/// <returns>The object, which represents volume snapshot created (<see cref="IStorageSnapshot"/>).</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified volume was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, snapshot, LUN export or network shares.
		/// </exception>
		public IStorageSnapshot CreateProductionSnapshot(string volumeId, string backupJobName)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Creating production snapshot for volume '{0}' in job '{1}'", volumeId, backupJobName);
				// Volume id and job name are passed on unchanged and not validated here.
				return InfrastructureModel.Instance.CreateProductionSnapshot(volumeId, backupJobName);
			}
		}

		/// <summary>
		/// Deletes snapshot of the specified volume.
		/// </summary>
		/// <param name="volumeId">The unique volume Id.</param>
		/// <param name="snapshotId">The unique snapshot Id.</param>
		/// <exception cref="ArgumentException">
		/// Throws if the specified storage volume or snapshot was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage snapshot.
		/// </exception>
		public void DeleteProductionSnapshot(string volumeId, string snapshotId)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Deleting production snapshot '{0}'  for volume '{1}'", snapshotId, volumeId);
				// Both the volume id and the snapshot id are required; the arguments keep the same
				// order as the parameters.
				InfrastructureModel.Instance.DeleteProductionSnapshot(volumeId, snapshotId);
			}
		}

		/// <summary>
		/// Gets the list of snapshots for the specified volume.
		/// </summary>
		/// <param name="volumeId">The unique volume Id.</param>
		/// <returns>The list of all snapshots on the specified volume.</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified storage volume was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage snapshots.
		/// </exception>
		public IEnumerable<IStorageSnapshot> GetProductionSnapshots(string volumeId)
		{
			// Locked read, unlike GetSnapshots.
			lock (mInfrastructureModel)
				return InfrastructureModel.Instance.GetProductionSnapshots(volumeId);
		}

		/// <summary>
		/// Creates storage LUN clone for restore.
		/// </summary>
		/// <param name="snapshotId">The snapshot id that should be cloned.</param>
		/// <param name="lunId">The LUN id that should be cloned.</param>
		/// <returns>The information about storage LUN clone (<see cref="IStorageLUNClone"/>).</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified LUN was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, snapshot or network shares.
		/// </exception>
		public IStorageLUNClone CreateRestoreLUNSnapshotClone(string snapshotId, string lunId)
		{
			lock (mInfrastructureModel)
			{
				// The model receives the LUN id first and the snapshot id second, the reverse of
				// this method's parameter order.
				CLUNClone vLunClone = InfrastructureModel.Instance.CreateLUNSnapshotClone(lunId, snapshotId);
				// Logged only after the clone exists, so the log carries its name. If creation
				// throws, nothing is logged here.
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Created clone '{0}' for LUN '{1}', from snapshot '{2}'", vLunClone.Name, lunId, snapshotId);
				// The concrete CLUNClone is returned as IStorageLUNClone.
				return vLunClone;
			}
		}

		/// <summary>
		/// Deletes storage LUN snapshot clone (that was created by <see cref="IStorageClient.CreateRestoreLUNSnapshotClone(string, string)" /> method).
		/// </summary>
		/// <param name="lunCloneId">The LUN clone id that should be removed.</param>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, snapshot or network shares.
		/// </exception>
		public void DeleteRestoreLUNSnapshotClone(string lunCloneId)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Deleting LUN clone '{0}'", lunCloneId);
				// Takes the clone id alone; the source LUN and snapshot are not needed.
				InfrastructureModel.Instance.DeleteLUNSnapshotClone(lunCloneId);
			}
		}

		/// <summary>
		/// Exports storage LUN clone to iSCSI host.
		/// </summary>
		/// <param name="lunCloneId">The LUN id that should be exported.</param>
		/// <param name="iscsiHost">The description of the iSCSI host.</param>
		/// <returns>The information about storage LUN export (<see cref="IStorageiSCSIExport"/>).</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or LUN was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN or LUN export.
		/// </exception>
		public IStorageiSCSIExport[] ExportRestoreLUNSnapshotClone(string lunCloneId, IISCSIHost iscsiHost)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Exporting LUN clone '{0}' to iSCSI host '{1}'", lunCloneId, iscsiHost.Name);
				// Takes only the clone id and the host, with no source snapshot or LUN.
				return InfrastructureModel.Instance.ExportLUNSnapshotClone(lunCloneId, iscsiHost);
			}
		}

		/// <summary>
		/// Unexports storage LUN clone from iSCSI host.
		/// </summary>
		/// <param name="lunCloneId">The LUN id that should be unexported .</param>
		/// <param name="iscsiHost">The description of the iSCSI host.</param>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or LUN was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN or LUN export.
		/// </exception>
		public void UnexportRestoreLUNSnapshotClone(string lunCloneId, IISCSIHost iscsiHost)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Unexporting LUN clone '{0}' from iSCSI host '{1}'", lunCloneId, iscsiHost.Name);
				InfrastructureModel.Instance.UnexportLUNSnapshotClone(lunCloneId, iscsiHost);
			}
		}

		/// <summary>
		/// Exports storage LUN clone to FC host.
		/// </summary>
		/// <param name="lunCloneId">The LUN id that should be exported.</param>
		/// <param name="fcHost">The description of the Fibre Channel host.</param>
		/// <returns>The information about storage LUN export (<see cref="IStorageFibreChannelExport"/>).</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or LUN was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN or LUN export.
		/// </exception>
		public IStorageFibreChannelExport[] ExportRestoreLUNSnapshotClone(string lunCloneId, IFibreChannelHost fcHost)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Exporting LUN clone '{0}' to FC host '{1}'", lunCloneId, fcHost.Name);
				// Unlike the FC snapshot exports, no occupied LUN numbers are passed for clones.
				return InfrastructureModel.Instance.ExportLUNSnapshotClone(lunCloneId, fcHost);
			}
		}

		/// <summary>
		/// Unexports storage LUN clone from FC host.
		/// </summary>
		/// <param name="lunCloneId">The LUN id that should be unexported .</param>
		/// <param name="fcHost">The description of the Fibre Channel host.</param>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or LUN was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN or LUN export.
		/// </exception>
		public void UnexportRestoreLUNSnapshotClone(string lunCloneId, IFibreChannelHost fcHost)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Unexporting LUN clone '{0}' from FC host '{1}'", lunCloneId, fcHost.Name);
				InfrastructureModel.Instance.UnexportLUNSnapshotClone(lunCloneId, fcHost);
			}
		}

		/// <summary>
		/// Creates storage NFS share clone for restore.
		/// </summary>
		/// <param name="snapshotId">The snapshot id that should be cloned.</param>
		/// <param name="shareId">The NFS id that should be cloned.</param>
		/// <returns>The information about storage NFS share clone (<see cref="IStorageNFSShareClone"/>).</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified NFS share was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage NFS share, snapshot or network shares.
		/// </exception>
		public IStorageNFSShareClone CreateRestoreNFSShareClone(string snapshotId, string shareId)
		{
			throw new NotSupportedException("CreateRestoreNFSShareClone - NFS not supported");
		}

		/// <summary>
		/// Deletes storage NFS share snapshot clone (that was created by <see cref="IStorageClient.CreateRestoreNFSShareClone(string, string)" /> method).
		/// </summary>
		/// <param name="nfsShareCloneId">The NFS share clone id that should be removed.</param>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage NFS share, snapshot or network shares.
		/// </exception>
		public void DeleteRestoreNFSShareClone(string nfsShareCloneId)
		{
			throw new NotSupportedException("DeleteRestoreNFSShareClone - NFS not supported");
		}

		/// <summary>
		/// Exports storage NFS share clone to NFS host.
		/// </summary>
		/// <param name="nfsShareCloneId">The NFS share id that should be exported.</param>
		/// <param name="nfsHost">The description of the NFS host.</param>
		/// <returns>The information about storage NFS share export (<see cref="IStorageNFSExport"/>).</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or NFS share was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage NFS share or NFS share export.
		/// </exception>
		public IStorageNFSExport ExportRestoreNFSShareClone(string nfsShareCloneId, INFSHost nfsHost)
		{
			throw new NotSupportedException("ExportRestoreNFSShareClone - NFS not supported");
		}

		/// <summary>
		/// Unexports storage NFS share clone from NFS host.
		/// </summary>
		/// <param name="nfsShareCloneId">The NFS share id that should be unexported.</param>
		/// <param name="nfsHost">The description of the NFS host.</param>
		/// <exception cref="ArgumentException">
		/// Throws if the specified snapshot or NFS share was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage NFS share or NFS share export.
		/// </exception>
		public void UnexportRestoreNFSShareClone(string nfsShareCloneId, INFSHost nfsHost)
		{
			throw new NotSupportedException("UnexportRestoreNFSShareClone - NFS not supported");
		}

		/// <summary>
		/// Gets the information about the specified storage NFS share clone.
		/// </summary>
		/// <param name="nfsShareCloneId">The unique NFS share clone Id.</param>
		/// <returns>The information about storage NFS share clone (<see cref="IStorageNFSShareClone"/>).</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified storage volume was not found.
		/// </exception>
		public IStorageNFSShareClone GetNfsShareClone(string nfsShareCloneId)
		{
			throw new NotSupportedException("GetNfsShareClone - NFS not supported");
		}

		/// <summary>
		/// Gets the information about the specified storage LUN clone.
		/// </summary>
		/// <param name="lunCloneId">The unique LUN clone id.</param>
		/// <returns>The information about storage LUN clone.</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified storage LUN was not found.
		/// </exception>
		public IStorageLUNClone GetLunClone(string lunCloneId)
		{
			lock (mInfrastructureModel)
				return InfrastructureModel.Instance.GetLUNSnapshotClone(lunCloneId);
		}

		/// <summary>
		/// Create snaphost of specified volume.
		/// </summary>
		/// <param name="volumeId">The volume id that should be cloned.</param>
		/// <param name="snapshotName">Snapshot Name.</param>
		/// <param name="snapshotDescription">Snapshot description.</param>
		/// <returns>The information about storage volume clone (<see cref="IStorageSnapshot"/>).</returns>
		/// <exception cref="ArgumentException">
		/// Throws if the specified volume was not found.
		/// </exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, snapshot or network shares.
		/// </exception>
		public IStorageSnapshot CreateVolumeSnapshot(string volumeId, string snapshotName, string snapshotDescription)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Creating volume '{0}' snapshot '{1}', '{2}'", volumeId, snapshotName, snapshotDescription);
				// Name and description are passed on unchanged. Validation is the separate
				// ValidateSnapshotName call and is not run here.
				return InfrastructureModel.Instance.CreateVolumeSnapshot(volumeId, snapshotName, snapshotDescription);
			}
		}

		/// <summary>
		/// Validate specified volume snapshot name.
		/// </summary>
		/// <param name="volumeId">The volume id that should be cloned.</param>
		/// <param name="snapshotName">Name of the snapshot to validate.</param>
		/// <exception cref="ArgumentException">Throws if the specified volume was not found.</exception>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, snapshot or network shares.
		/// </exception>
		public void ValidateSnapshotName(string volumeId, string snapshotName)
		{
			lock (mInfrastructureModel)
				InfrastructureModel.Instance.ValidateSnapshotName(volumeId, snapshotName);
		}

		/// <summary>
		/// Deletes snapshot (that was created by <see cref="IStorageClient.CreateVolumeSnapshot(string, string, string)" /> method).
		/// </summary>
		/// <param name="volumeId">The LUN id that should be removed.</param>
		/// <param name="snapshotId">The snapshot id that should be removed.</param>
		/// <exception cref="StorageApiException">
		/// Throws if cannot operate storage LUN, snapshot or network shares.
		/// </exception>
		public void DeleteVolumeSnapshot(string volumeId, string snapshotId)
		{
			lock (mInfrastructureModel)
			{
				mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Deleting volume '{0}' snapshot '{1}'", volumeId, snapshotId);
				// Both the volume id and the snapshot id go to the model in parameter order.
				InfrastructureModel.Instance.DeleteVolumeSnapshot(volumeId, snapshotId);
			}}
		#endregion
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using Veeam.Backup.PublicStoragePlugin.Interaction;
using EvveVex.Executive;
using EvveVex.Executive.Scsi;
using EvveVex.Executive.iSCSI;
using System.Configuration;
using System.Globalization;
using EvveVex.VeeamPlugin.Internal;

namespace EvveVex.VeeamPlugin
{
    /// <summary>
    /// A process-wide cache of the cluster's REST state and of the volume, snapshot, LUN and clone
    /// views derived from it. Each dictionary is rebuilt by its Update method and patched in place
    /// after the plugin's own changes, so reads can lag the server until the next refresh. Nothing
    /// here takes a lock, and Init must run before any other member.
    /// </summary>
    internal sealed class InfrastructureModel
    {
        private DateTime mLastUpdateFromRest = DateTime.MinValue;
        /// <summary>
        /// UpdateFromRest skips a non-forced refresh for one minute after the last completed one.
        /// </summary>
        private TimeSpan MIN_TIME_BETWEEEN_REST_UPATES = new TimeSpan(0, 1, 0);
        #region regions

        #region fields

        private IConfigManager mConfigManager;
        private ICRESTClient mRestClient;
        private IStoragePluginLogger mLogger;
        private ServerHostGroupData mOurGroup;
        private UserData mCurrentUser;
        private List<RollbackData> mRollbacks;
        private List<UserData> mUsers;
        private List<RoleData> mRoles;
        private List<OwnershipData> mOwnerships;

        /// <summary>
        /// Virtual disks that are not snapshots nor mirrors and/or backup mirror - our best guess to the actual volumes. 
        /// Maintained by PopulateVolumes and used by PopulateSnapshots. Comments are for split mirror or CDP.
        /// </summary>
        private Dictionary<string, VirtualDiskData> mVirtualDisks = new Dictionary<string, VirtualDiskData>();

        /// <summary>
        /// All logical disks populated by UpdateFromRest
        /// </summary>
        private Dictionary<string, LogicalDiskData> mLogicalDisks = new Dictionary<string, LogicalDiskData>();

        /// <summary>
        /// All VLuns of volumes or snaphots populated by UpdateFromRest
        /// </summary>
        private Dictionary<string, VirtualLogicalUnitData> mVirtualLogicalUnits = new Dictionary<string, VirtualLogicalUnitData>();

        /// <summary>
        /// All differential snapshots populated by UpdateFromRest
        /// </summary>
        private Dictionary<string, SnapshotData> mSnapshots = new Dictionary<string, SnapshotData>();

        /// <summary>
        /// All cable connections populated by UpdateFromRest
        /// </summary>
        private Dictionary<string, PortConnectionData> mPortConnections = new Dictionary<string, PortConnectionData>();

        /// <summary>
        /// All SCSI tree nodes populated by UpdateFromRest
        /// </summary>
        private Dictionary<string, VirtualTargetDeviceData> mVirtualTargetDevices = new Dictionary<string, VirtualTargetDeviceData>();

        /// <summary>
        /// All disk pools populated by UpdateFromRest
        /// </summary>
        private Dictionary<string, DiskPoolData> mPools = new Dictionary<string, DiskPoolData>();
        
        /// <summary>
        /// All scsi ports populated by UpdateFromRest
        /// </summary>
        private Dictionary<string, ScsiPortData> mPorts = new Dictionary<string, ScsiPortData>();

        /// <summary>
        /// All hosts populated by UpdateFromRest
        /// </summary>
        private Dictionary<string, ServerHostData> mServers = new Dictionary<string, ServerHostData>();

        /// <summary>
        /// All hosts populated by UpdateFromRest
        /// </summary>
        private Dictionary<string, ClientHostData> mClients = new Dictionary<string, ClientHostData>();

        /// <summary>
        /// All disks populated by UpdateFromRest
        /// </summary>
        private Dictionary<string, PhysicalDiskData> mPhysicalDiskData = new Dictionary<string, PhysicalDiskData>();

        /// <summary>
        /// All pools populated by UpdateFromRest
        /// </summary>
        private Dictionary<string, DiskPoolPerformance> mPoolPerformanceData = new Dictionary<string, DiskPoolPerformance>();

        /// <summary>
        ///  IQN to initiator port IDs
        /// </summary>
        private Dictionary<string, List<string>> mConnectedIScsiIQNsByServer = new Dictionary<string, List<string>>();

        /// <summary>
        ///  NWWN-PWWN to front-end port IDs
        /// </summary>
        private Dictionary<string, List<string>> mConnectedFcPortsByServer = new Dictionary<string, List<string>>();
        /// <summary>
        /// Veeam's volumes (map by volumeId)
        /// </summary>
        private Dictionary<string, CVolume> mVeeamVolumes = new Dictionary<string, CVolume>();

        /// <summary>
        /// Veeam's snapshots (by snapshotId)
        /// </summary>
        private Dictionary<string, CSnapshot> mVeeamSnapshots = new Dictionary<string, CSnapshot>();

        // LUN indexed by their volumeId
        readonly private Dictionary<string, CLUN> mLunsByVolumes = new Dictionary<string, CLUN>();

        // LUN Snapshots indexed by their LunsnapshotId
        readonly private Dictionary<string, CLUNSnapshot> mLunSnapshots = new Dictionary<string, CLUNSnapshot>();

        // LUN exports by hosts 
        readonly private Dictionary<string, Dictionary<string, List<int>>> mLunExportsByHosts = new Dictionary<string, Dictionary<string, List<int>>>();

        // LUN clone snapshot indexed by their snapshotId
        readonly private Dictionary<string, CLUNClone> mVeeamLunClones = new Dictionary<string, CLUNClone>();
        
        #endregion

        #region static instance handling

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once even under concurrent first
        /// access; all REST work happens in Init.
        /// </summary>
        private static readonly Lazy<InfrastructureModel> _instance = new Lazy<InfrastructureModel>(() => new InfrastructureModel());

        /// <summary>
        /// Public accessor to instance
        /// </summary>
        public static InfrastructureModel Instance { get { return _instance.Value; } }

        #endregion

        #endregion

        #region volumes and snapshots

        /// <summary>
        /// Find Veeam volumes (a.k.a. LUNs).
        /// PRECONDITION: UpdateVirtualAndLogicalDisksFromRest() has been called most recently
        /// </summary>
        private void PopulateVolumes()
        {
            // Rebuilt from scratch on each call, so a disk missing from mLogicalDisks drops out of
            // the volume list.
            mVeeamVolumes.Clear();
            // The loop iterates over a copy because GetCloneVirtualDisk can refresh from REST,
            // which clears and refills mLogicalDisks while the loop is still running.
            foreach (var logicalDisk in mLogicalDisks.Values.ToList())
            {
                // find vds of all logical disks that are not CDP backup or snapshot 
                if (logicalDisk is StreamLogicalDiskData && ((logicalDisk as StreamLogicalDiskData).StreamDiskDataProtectionRole == DiskDataProtectionRole.DataBackup
                     || mRollbacks.Any(p => p.DestinationLogicalDiskId == logicalDisk.Id)))
                    continue;

                // exclude backup from split mirroring and veeam cloned vds
                if (!logicalDisk.Internal && GetCloneVirtualDisk(logicalDisk) == null && logicalDisk.VirtualDiskId != null && mVirtualDisks.ContainsKey(logicalDisk.VirtualDiskId))
                {
                    var vd = mVirtualDisks[logicalDisk.VirtualDiskId];
                    // A volume must be a Standard, non-BackupMirror VD with a first host that
                    // passes ownership. The test below then drops any LD that is the destination
                    // of an entry in mSnapshots, which includes appended rollbacks.
                    if (vd.SubType == VirtualDiskSubType.Standard && vd.Type != VirtualDiskType.BackupMirror && vd.FirstHostId != null && CheckOwnership(vd.Id))
                        //exclude snapshots
                        if (mSnapshots.Values.All(p => p.DestinationLogicalDiskId != logicalDisk.Id))
                        {
                            // LDs on both servers of a mirrored VD share one VD id, so the same
                            // volume can be reached twice.
                            if (!mVeeamVolumes.ContainsKey(vd.Id))
                                mVeeamVolumes.Add(vd.Id, new CVolume(vd));
                        }
                }
            }
        }

        /// <summary>
        /// Rules: with no current user, or an administrator, every disk passes. For other users, a
        /// VD with no ownership record passes, and a VD with records passes only when one of them
        /// names the current user. CheckPrivileges must have set mCurrentUser first, otherwise
        /// every disk passes.
        /// </summary>
        private bool CheckOwnership(string vdId)
        {
            if (mCurrentUser != null && !mCurrentUser.IsAdministrator)
            {
                if (!mOwnerships.Exists(p => p.IdentifiableId == vdId)) return true;
                if (mOwnerships.FirstOrDefault(p => p.IdentifiableId == vdId && p.UserId == mCurrentUser.Id) == null) return false; // we can't give or take otherwise
            }

            return true;
        }


        /// <summary>
        /// If exists, find VD corresponding to PT representing this LD (used foer veeam clones)
        /// </summary>
        /// <param name="logicalDisk"></param>
        /// <returns></returns>
        private VirtualDiskData GetCloneVirtualDisk(LogicalDiskData logicalDisk)
        {
            // Returns the VD that this passthrough LD loops back to, or null. Non-passthrough LDs
            // return null at once. The VD counts only when its first or second host is the LD's
            // own server. Missing physical or virtual disk data triggers a refresh and a retry, up
            // to 120 rounds of 500 ms (about 60 s).
            VirtualDiskData cloneVD = null;
            var cloneVDReadable = false;
            int retryCount = RetryTimeoutCount;
            string errorMessage = "";
            var passthroughLD = logicalDisk as PassThroughLogicalDiskData;
            if (passthroughLD != null)
            {
                while (!cloneVDReadable && retryCount-- > 0)
                {
                    PhysicalDiskData tmpPt;
                    if (!mPhysicalDiskData.TryGetValue(passthroughLD.PhysicalDiskId, out tmpPt))
                    {
                        errorMessage = String.Format("Failed to get cloned virtual disk, Internal Error: Disk data not found for physical disk {0} on {1}.", passthroughLD.PhysicalDiskId, passthroughLD.Caption);
                    }
                    else
                    {
                        var ptPt = tmpPt as EvveVexDiskData;
                        if (ptPt == null)
                            errorMessage =
                                String.Format("Failed to get cloned virtual disk, Internal Error: Failed to cast disk data for physical disk {0} on {1}.", passthroughLD.PhysicalDiskId, passthroughLD.Caption);
                        else
                        {
                            VirtualDiskData cloneVd;
                            if (!mVirtualDisks.TryGetValue(ptPt.VirtualDiskId, out cloneVd))
                                errorMessage = String.Format("Failed to get cloned virtual disk, Internal Error: Virtual disk ID not found for {0}.", ptPt.Caption);
                            else
                            {
                                if ((cloneVd.FirstHostId == passthroughLD.ServerHostId || cloneVd.SecondHostId == passthroughLD.ServerHostId))
                                    cloneVD = cloneVd;
                                // Readable ends the retries even when the host test above failed,
                                // so a passthrough of a disk held elsewhere yields null without
                                // waiting.
                                cloneVDReadable = true; // the physical disk data has been found so no need to wait further/retry
                            }
                        }
                    }

                    if (!cloneVDReadable)
                    {
                        // Refresh order: LDs first, so the disappearance test below sees current
                        // data, then physical disks, so the next round can resolve PhysicalDiskId.
                        System.Threading.Thread.Sleep(RetrySleep);
                        // retry until we find something readable, we can't return wrong answer
                        UpdateVirtualAndLogicalDisksFromRest();
                        // no logical disk found so must be no clone VD
                        if (!mLogicalDisks.ContainsKey(logicalDisk.Id))
                        {
                            cloneVDReadable = true; // no need to retry further
                            break;
                        }
                        UpdatePhysicalDisksFromRest();
                    }
                }

                // Only a timeout is logged. A vanished LD or a non-loopback VD returns null
                // silently.
                if (!cloneVDReadable)
                    mLogger.Warning(errorMessage);
            }

            return cloneVD;
        }

        private VirtualDiskData GetCloneSourceVD(SnapshotData snapshot)
        {
            var cloneSourceLD = mLogicalDisks[snapshot.SourceLogicalDiskId];
            return GetCloneVirtualDisk(cloneSourceLD);
        }

        private VirtualDiskData GetSnapshotDestinationVirtualDisk(SnapshotData snapshot, out LogicalDiskData orphanedLogicalDisk)
        {
            return GetSnapshotVirtualDisk(snapshot, false, out orphanedLogicalDisk);
        }

        private VirtualDiskData GetSnapshotSourceVirtualDisk(SnapshotData snapshot, out LogicalDiskData orphanedLogicalDisk)
        {
            return GetSnapshotVirtualDisk(snapshot, true, out orphanedLogicalDisk);
        }

        /// <summary>
        /// Never throws. Returns null when the chosen LD id is null, the LD is not cached, the LD
        /// has no VD, or the VD is not cached. Only the no-VD case fills orphanedLogicalDisk.
        /// </summary>
        private VirtualDiskData GetSnapshotVirtualDisk(SnapshotData snapshot, bool bSource, out LogicalDiskData orphanedLogicalDisk)
        {
            orphanedLogicalDisk = null;
            // veeam crashes if these are null
            if (bSource)
            {
                if (snapshot.SourceLogicalDiskId == null)
                {
                    mLogger.Warning(CRESTClient.EvveVexMessagePrefix + "GetSnapshotVirtualDisk: SourceLogicalDiskId is null for snapshot Id {0}", snapshot.Id);
                    return null;
                }
            }
            else if (snapshot.DestinationLogicalDiskId == null)
            {
                mLogger.Warning(CRESTClient.EvveVexMessagePrefix + "GetSnapshotVirtualDisk: DestinationLogicalDiskId is null for snapshot Id {0}", snapshot.Id);
                return null;
            }

            LogicalDiskData logicalDisk;
            if (!mLogicalDisks.TryGetValue(bSource ? snapshot.SourceLogicalDiskId : snapshot.DestinationLogicalDiskId, out logicalDisk))
                return null;
            // now it's orphaned, will not try to add it to the list of snapshots
            if (logicalDisk.VirtualDiskId == null)
            {
                mLogger.Warning(CRESTClient.EvveVexMessagePrefix + "Orphaned logical disk {0}", logicalDisk.Id);
                orphanedLogicalDisk = logicalDisk;
                return null;
            }

            VirtualDiskData virtualDisk;
            if (!mVirtualDisks.TryGetValue(logicalDisk.VirtualDiskId, out virtualDisk))
                return null;
            return virtualDisk;
        }

        /// <summary>
        /// Find Veeam snapshots (a.k.a. LUNsnapshots).
        /// PRECONDITION: UpdateVirtualAndLogicalDisksFromRest() has been called most recently.
        /// Requires that PopulateVolumes() has been called first.
        /// </summary>
        /// <returns> true if successful, false is another thread deleted snapshots from under us -> need to retry</returns>
        private bool PopulateSnapshots()
        {
            // Returns false after removing the first snapshot whose source LD or destination VD is
            // missing. The caller rebuilds volumes and calls again, so each pass drops one stale
            // entry.
            mVeeamSnapshots.Clear();
            mVeeamLunClones.Clear();
            foreach (var snapshot in mSnapshots.Values)
            {
                LogicalDiskData sourceLogicalDisk;
                mLogicalDisks.TryGetValue(snapshot.SourceLogicalDiskId, out sourceLogicalDisk);
                LogicalDiskData orphanedLogicalDisk;
                var snapshotDestinationVirtualDisk = GetSnapshotDestinationVirtualDisk(snapshot, out orphanedLogicalDisk);
                // we can get some snapshots while reconstructing and then before accessed those are not here anymore
                if (snapshotDestinationVirtualDisk == null || sourceLogicalDisk == null)
                {
                    // Returning right after the Remove is required. mSnapshots is being enumerated
                    // by the foreach, and carrying on after changing it would throw
                    // InvalidOperationException. The orphaned LD is dropped as well, so the next
                    // PopulateVolumes no longer sees it.
                    mSnapshots.Remove(snapshot.Id);
                    if (orphanedLogicalDisk != null)
                        mLogicalDisks.Remove(orphanedLogicalDisk.Id);
                    return false;
                }
                // exclude backup vd from split mirroring and veeam clone virtual disks 
                if (CheckOwnership(snapshotDestinationVirtualDisk.Id))
                {
                    CLUNClone lunClone = null;
                    var passthroughLD = sourceLogicalDisk as PassThroughLogicalDiskData;
                    // A snapshot whose source LD is a passthrough of a VD served back to the same
                    // server is a plugin clone. The passthrough sits on the destination VD of an
                    // earlier snapshot, so the clone is reported against that snapshot and its
                    // source VD instead of as a plain snapshot.
                    if (passthroughLD != null)
                    {
                        PhysicalDiskData sourcePhysicalDiskData;
                        mPhysicalDiskData.TryGetValue(passthroughLD.PhysicalDiskId, out sourcePhysicalDiskData);
                        var sourcePhysicalDisk = sourcePhysicalDiskData as EvveVexDiskData;
                        VirtualDiskData passthroughFromVD;
                        if (sourcePhysicalDisk != null && sourcePhysicalDisk.VirtualDiskId != null && mVirtualDisks.TryGetValue(sourcePhysicalDisk.VirtualDiskId, out passthroughFromVD))
                        {
                            if (passthroughFromVD.FirstHostId == passthroughLD.ServerHostId || passthroughFromVD.SecondHostId == passthroughLD.ServerHostId)
                            {
                                var passthroughFromLD = mLogicalDisks.Values.FirstOrDefault(p => p.VirtualDiskId == passthroughFromVD.Id);
                                if (passthroughFromLD != null)
                                {
                                    var theSnapshot = mSnapshots.Values.FirstOrDefault(p => p.DestinationLogicalDiskId == passthroughFromLD.Id);
                                    if (theSnapshot != null)
                                    {
                                        var theSnapshotVD = GetSnapshotSourceVirtualDisk(theSnapshot, out orphanedLogicalDisk);
                                        if (theSnapshotVD == null)
                                            continue; // skip this snapshot since we'll get it later
                                        lunClone = new CLUNClone(snapshot.Caption, snapshot.Id, snapshotDestinationVirtualDisk.ScsiDeviceId.ScsiDeviceIdToString(), theSnapshotVD.Id, theSnapshot.Id);
                                    }
                                }

                            }
                        }
                    }
                    // Each snapshot lands in exactly one of mVeeamLunClones or mVeeamSnapshots.
                    if (lunClone != null)
                    {
                        if (!mVeeamLunClones.ContainsKey(lunClone.Id))
                            mVeeamLunClones.Add(lunClone.Id, lunClone);
                        else
                            mLogger.Warning("EvveVex: mVeeamLunClones already contains id {0}, name {1}", lunClone.Id, lunClone.Name);
                    }
                    else
                    {
                        if (!mVeeamSnapshots.ContainsKey(snapshot.Id))
                            mVeeamSnapshots.Add(snapshot.Id, new CSnapshot(snapshot, sourceLogicalDisk.VirtualDiskId, snapshotDestinationVirtualDisk.Description));
                        else
                            mLogger.Warning("EvveVex: mVeeamSnapshots already contains id {0}, name {1}", snapshot.Id, snapshot.Caption);
                    }
                }
            }

            return true;
        }

        #endregion

        #region vendor-specific rest queries

        // Refresh indexable state of the host server
        private string ValidateSsvVersion(ServerHostData server)
        {
            string error = "";
            bool bInvalidVersion = false;
            try
            {
                if (server.ProductBuild == null)
                {
                    error = string.Format("Offline server, unable to validate SANsymphony version {0} on server {1}", server.ProductVersion, server.HostName);
                }
                else
                {
                    string[] buildComponents = server.ProductBuild.Split('.');
                    int iversion = Int32.Parse(buildComponents[0]);
                    int rversion = Int32.Parse(buildComponents[1]);
                    int build = Int32.Parse(buildComponents[2]);
                    string[] minBuildComponents = MIN_SSV_VERSION.Split('.');
                    int iMinVersion = Int32.Parse(minBuildComponents[0]);
                    int rMinVersion = Int32.Parse(minBuildComponents[1]);
                    int minBuild = Int32.Parse(minBuildComponents[2]);
                    if (iversion < iMinVersion)
                        bInvalidVersion = true;
                    else if (iversion == iMinVersion)
                    {
                        if (rversion < rMinVersion)
                            bInvalidVersion = true;
                        else if (rversion == rMinVersion && build < minBuild)
                            bInvalidVersion = true;
                    }
                }
            }
            catch (Exception)
            {
                error = string.Format("Invalid server data, unable to validate SANsymphony version {0} on server {1}", server.ProductVersion, server.HostName);
            }
            if (bInvalidVersion)
            {
                error = string.Format("SANsymphony server {0} version {1} not supported, minimum version is {2}", server.HostName, server.ProductBuild, MIN_SSV_VERSION);
            }
            return error;
        }
        
        /// PRECONDITION: UpdateVirtualAndLogicalDisksFromRest() and UpdateMappingsFromRest() has been called at least once
        private void ConstuctLunExportsByHosts()
        {
            mLunExportsByHosts.Clear();
            foreach (var vLUN in mVirtualLogicalUnits.Values)
            {
                // export only visible to clients, i.e. exclude cdp connections and others
                var vlunHost = GetVlunHost(vLUN) as ClientHostData; // mapping is by server but cdp is set to clien so don't worry
                VirtualDiskData vd;
                LogicalDiskData ld;
                // A VLUN counts only when its initiator port belongs to a client host and its LD
                // leads to a Standard VD; server-side mappings are not recorded. Result: host id →
                // VD id → LUN numbers.
                if (vlunHost != null && mLogicalDisks.TryGetValue(vLUN.LogicalDiskId, out ld) && mVirtualDisks.TryGetValue(ld.VirtualDiskId, out vd) && vd.SubType == VirtualDiskSubType.Standard)
                    UpdateLunExportsByHost(vlunHost.Id, vd.Id, (int)vLUN.Lun.Quad);
            }
        }
        private void UpdateLunExportsByHost(string hostId, string virtualDiskId, int lun)
        {
            // Repeated calls with the same host, VD and LUN leave a single entry.
            if (!mLunExportsByHosts.ContainsKey(hostId))
                mLunExportsByHosts.Add(hostId, new Dictionary<string, List<int>>());
            if (!mLunExportsByHosts[hostId].ContainsKey(virtualDiskId))
                mLunExportsByHosts[hostId].Add(virtualDiskId, new List<int>());
            if (!mLunExportsByHosts[hostId][virtualDiskId].Contains(lun))
                mLunExportsByHosts[hostId][virtualDiskId].Add(lun);
        }
        /// <summary>
        /// Vendor specific code. Updates the list of known hostnames authorized by the SANsymphony server, and their disk initiator IQNs. 
        /// </summary>
        private void UpdateHostsFromRest()
        {
            var serverGroups = TryGetFromRest(mRestClient.GetServerGroups);
            var groupID = string.Empty;
            if (!serverGroups.IsNullOrEmpty())
            {
                mOurGroup = serverGroups.FirstOrDefault(p => p.OurGroup); // there should be only one group for Veeam-registered hosts
                if (mOurGroup != null)
                    groupID = mOurGroup.Id;
            }
            var hosts = TryGetFromRest(mRestClient.GetHosts);
            mServers.Clear();
            mClients.Clear();
            // serverError holds the error to throw, and an empty value means success. The first
            // server's result always replaces the initial "offline" text. After that, a non-empty
            // result replaces the current text only while that text is of the offline or invalid
            // kind. So an "unsupported" or "no server groups" message stays until some server
            // validates. Once it is empty, later servers are not checked, and the method throws
            // unless at least one server of our group has a supported build.
            string serverError = "Server is offline";
            if (groupID.IsNullOrEmpty())
                serverError = "No server groups returned by the SANsymphony server";
            foreach (var hostData in hosts)
            {
                /* -------------------   COMMENT  -------------------
                 * SS API Methods GetHosts() or GetHostPortInfo() are not capable of filtering the hosts by the Group it belongs to.
                 * We should populate the relevant host configuration (ports, initiator ids and etc.) and validate the Group, to make
                 * sure the host belongs our Veeam Group.
                 */
                if (hostData is ClientHostData)
                {
                    // Clients are kept whatever their group; only servers are filtered by our
                    // group below.
                    if (!mClients.ContainsKey(hostData.Id))
                        mClients.Add(hostData.Id, (ClientHostData)hostData);
                    else
                        mLogger.Warning("EvveVex: mClients already contains key {0}, name {1}", hostData.Id, hostData.HostName);
                }
                else
                {
                    var server = (ServerHostData)hostData;
                    // consider our host group
                    if (server.GroupId == groupID)
                    {
                        if (!mServers.ContainsKey(server.Id))
                        {
                            mServers.Add(server.Id, server);
                            if (!string.IsNullOrEmpty(serverError))
                            {
                                string versionError = ValidateSsvVersion(server);
                                if (string.IsNullOrEmpty(versionError) || serverError.ToUpper().Contains("OFFLINE") || serverError.ToUpper().Contains("INVALID"))
                                    serverError = versionError;
                            }
                        }

                        else
                            mLogger.Warning("EvveVex: mServers already contains key {0}, name {1}", server.Id, server.HostName);
                    }
                }
            }
            if (!string.IsNullOrEmpty(serverError))
                throw new CStorageException(serverError);
        }
       

        private void UpdatePortsFromRest()
        {
            var ports = TryGetFromRest(mRestClient.GetPorts);
            mPorts.Clear();
            foreach (var port in ports)
            {
                // Port ids are stored upper-cased in the current culture. Every lookup into mPorts
                // upper-cases its key the same way, and a new lookup must do so too or it will
                // miss.
                var id = port.Id.ToUpper(CultureInfo.CurrentCulture);
                if (!mPorts.ContainsKey(id))
                    mPorts.Add(id, port);
                else
                    mLogger.Warning("EvveVex: mPorts already contains key {0}, name {1}", id, port.Alias);
            }
        }

        /// <summary>
        /// Fetch all logical disks and virtual disks through REST
        /// </summary>
        /// 
        private void UpdateVirtualAndLogicalDisksFromRest(SnapshotData snapshot)
        {
            // refresh snapshot that is not immediately visible. Retry until snapshot LD is present or timeout 1 second
            int retryCount = 10;
            // At most 10 fetches with a 1 s sleep after each miss, so up to about 10 s. The loop
            // waits for the snapshot's DestinationLogicalDiskId and gives up silently.
            while (retryCount-- > 0)
            {
                UpdateVirtualAndLogicalDisksFromRest();
                if (mLogicalDisks.ContainsKey(snapshot.DestinationLogicalDiskId))
                    break;
                System.Threading.Thread.Sleep(1000); //wait a sec and continue
            }
        }

        /// <summary>
        /// Lets a REST client method of the form Get(out string) be passed directly. TryGetFromRest
        /// hands its error text and method name to CRESTClient.CheckResult.
        /// </summary>
        private delegate TResult GetDelegate<out TResult>(out string errorMessage);

        private T TryGetFromRest<T>(GetDelegate<T> f)
        {
            string errorMessage;
            var value = f(out errorMessage);
            CRESTClient.CheckResult(errorMessage, f.Method.Name);
            return value;
        }
        private delegate TResult GetByIdDelegate<out TResult>(string id, out string errorMessage);
        private T TryGetFromRest<T>(GetByIdDelegate<T> f, string id)
        {
            string errorMessage;
            var value = f(id, out errorMessage);
            CRESTClient.CheckResult(errorMessage, f.Method.Name);
            return value;
        }


        /// <summary>
        /// LDs are loaded first because the VD filter below keeps only VDs that some cached LD
        /// points to. Invariant: every entry in mVirtualDisks has at least one LD in mLogicalDisks.
        /// </summary>
        private void UpdateVirtualAndLogicalDisksFromRest()
        {
            // mLogicalDisks includes PT disks, PTs for CDP mirror, and all clones
            var logicalDisks = TryGetFromRest(mRestClient.GetLogicalDisks);
            mLogicalDisks.Clear();
            foreach (var logicalDisk in logicalDisks)
            {
                if (!mLogicalDisks.ContainsKey(logicalDisk.Id))
                    mLogicalDisks.Add(logicalDisk.Id, logicalDisk);
                else
                    mLogger.Warning("EvveVex: mLogicalDisks already contains key {0}, name {1}", logicalDisk.Id, logicalDisk.Caption);
            }

            VirtualDiskData[] virtualDisks = null;
            int retryCount = 5;
            // Up to 5 fetches, 1 ms apart, while REST returns no VDs but LDs exist. If the result
            // is still empty, mVirtualDisks ends up empty.
            while (retryCount-- > 0)
            {
                // refresh vd, but if the LD list is not empty, retry until some VDs are present or timeout
                virtualDisks = TryGetFromRest(mRestClient.GetVirtualDisks);
                // It is possible that no virtualdisks are returned by the REST server but LDs are there
                if (virtualDisks.Count() != 0 || mLogicalDisks.Count() == 0) 
                    break;
                System.Threading.Thread.Sleep(1);
            }
            mVirtualDisks.Clear();
            // mVirtualDisks excludes CDP and split mirroring virtual disks and veeam clones (not LDs so those have been in mLogicalDisks)
            if (virtualDisks != null)
            {
                foreach (var virtualDisk in virtualDisks)
                {
                    // LDs and VDs may come from two different REST servers, in the same cluster, one delayed. If there is a logical diisk, accept the virual disk
                    if (mLogicalDisks.Values.Any(p => p.VirtualDiskId == virtualDisk.Id))
                    {
                        if (!mVirtualDisks.ContainsKey(virtualDisk.Id))
                            mVirtualDisks.Add(virtualDisk.Id, virtualDisk);
                        else
                            mLogger.Warning("EvveVex: mVirtualDisks already contains key {0}, name {1}", virtualDisk.Id, virtualDisk.Alias);
                    }
                }
            }
            // Ownerships are refreshed together with the disks so CheckOwnership is evaluated
            // against the same state.
            mOwnerships = TryGetFromRest(mRestClient.GetOwnerships);
        }

        /// <summary>
        /// Fetch all VLuns and virtual target devices through REST
        /// </summary>
        private void UpdateMappingsFromRest()
        {
            // A VLUN is a LUN number on a VTD, and a VTD pairs a target port with an initiator
            // port. Host lookups join VLUN → VTD → initiator port → host.
            var vLUNs = TryGetFromRest(mRestClient.GetVirtualLogicalUnits);
            mVirtualLogicalUnits.Clear();
            foreach (var virtualLogicalUnit in vLUNs)
            {
                if (!mVirtualLogicalUnits.ContainsKey(virtualLogicalUnit.Id))
                    mVirtualLogicalUnits.Add(virtualLogicalUnit.Id, virtualLogicalUnit);
                else
                    mLogger.Warning("EvveVex: mVirtualLogicalUnits already contains key {0}, name {1}", virtualLogicalUnit.Id, virtualLogicalUnit.Caption);

            }
            var vTDs = TryGetFromRest(mRestClient.GetVirtualTargetDevices);
            mVirtualTargetDevices.Clear();
            foreach (var virtualTargetDevice in vTDs)
            {
                if (!mVirtualTargetDevices.ContainsKey(virtualTargetDevice.Id))
                    mVirtualTargetDevices.Add(virtualTargetDevice.Id, virtualTargetDevice);
                else
                    mLogger.Warning("EvveVex: mVirtualTargetDevices already contains key {0}, name {1}", virtualTargetDevice.Id, virtualTargetDevice.Caption);

            }
        }

        private void UpdatePhysicalDisksFromRest()
        {
            // mPhysicalDiskData contains CDP PTs
            var physicalDisks = TryGetFromRest(mRestClient.GetPhysicalDiskData);
            mPhysicalDiskData.Clear();
            foreach (var pd in physicalDisks)
            {
                if (!mPhysicalDiskData.ContainsKey(pd.Id))
                    mPhysicalDiskData.Add(pd.Id, pd);
                else
                    mLogger.Warning("EvveVex: mPhysicalDiskData already contains key {0}, name {1}", pd.Id, pd.Alias);
            }
        }

        private void UpdateSnapshotsFromRest()
        {
            // mSnapshots are all user-visible (not CDP rollback,snapshot or non-user snapshot nor mirror)
            var snapshots = TryGetFromRest(mRestClient.GetSnapshots); // only regular snapshots
            // Regular snapshots go in first, so on an id clash the snapshot wins and the rollback
            // is only logged.
            mSnapshots.Clear();
            foreach (var snapshot in snapshots)
                TryAddToSnapshots(snapshot);

            AppendRollbacksFromRest(); // append rollbacks as snapshots

        }

        private void AppendRollbacksFromRest()
        {
            // Include Rollbacks only if old snapshot mode is disabled
            TryReloadConfiguration();

            // Both CDP settings must be enabled; otherwise no rollback is listed, and mRollbacks
            // keeps whatever UpdateFromRest loaded last.
            if (mConfigManager.CDP_RollbackType == CDPConfigRollbackType.Disabled || mConfigManager.CDP_VirtualDiskType == CDPConfigVirtualDiskType.Disabled) return;

            try
            {
                // get Rollback info hides only those from non-admin users but nothing else
                mRollbacks = TryGetFromRest(mRestClient.GetRollbacks);

                int count = 0;
                foreach (var rollback in mRollbacks)
                {
                    // Only running rollbacks are listed. Persistent mode drops auto-expiring ones,
                    // and Mirrored mode needs a MirroredCDP source VD whose two hosts are both
                    // cached and Online.
                    if (rollback.State == RollbackRelationState.Running)
                    {
                        // In case rollback type is set to Persistent, 
                        // Skip including any Auto expire rollback points
                        if ((mConfigManager.CDP_RollbackType == CDPConfigRollbackType.Persistent) && (rollback.AutoExpire == true))
                            continue;
                        // In case of virtual-disk type is Mirrored, skip including any non-MirroredCDP rollback points
                        if (mConfigManager.CDP_VirtualDiskType == CDPConfigVirtualDiskType.Mirrored)
                        {
                            LogicalDiskData sourceLD;
                            VirtualDiskData sourceVD;
                            ServerHostData fhs, shs;
                            if (!mLogicalDisks.TryGetValue(rollback.SourceLogicalDiskId, out sourceLD) || !mVirtualDisks.TryGetValue(sourceLD.VirtualDiskId, out sourceVD) || sourceVD.Type != VirtualDiskType.MirroredCDP || 
                                /* Make sure they are Mirrored Server Pair */ !mServers.TryGetValue(sourceVD.FirstHostId, out fhs) || !mServers.TryGetValue(sourceVD.SecondHostId, out shs) || fhs.State != ServerState.Online ||  shs.State != ServerState.Online)
                                continue;
                        }

                        var snapshotRecord = ConvertToSnapshotData(rollback);
                        if (TryAddToSnapshots(snapshotRecord))
                            count ++;
                    }
                }
                mLogger.Message("EvveVex: Rollbacks Found : {0}. Added to snapshots : {1}", mRollbacks.Count, count);
            }
            catch (Exception ex)
            {
                // Failures here are logged and swallowed, so rollback trouble never fails the
                // snapshot refresh.
                mLogger.Warning("EvveVex: Unable to get rollback points. Execption : {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reloaded before every rollback pass so config edits take effect; if the read fails, the
        /// previous settings remain.
        /// </summary>
        private void TryReloadConfiguration()
        {
            try
            {
                mConfigManager.ReloadConfiguration();
                mLogger.Message("EvveVex: CDP Config Reloaded. VDType - {0} RBType - {1}", mConfigManager.CDP_VirtualDiskType.ToString(), mConfigManager.CDP_RollbackType.ToString());
            }
            catch (Exception ex)
            {
                mLogger.Warning("EvveVex: Unable to read config file. Exception : {0}", ex.Message);
            }
        }

        /// <summary>
        /// RestorePoint becomes TimeStamp; only the fields this class reads are copied.
        /// </summary>
        private SnapshotData ConvertToSnapshotData(RollbackData rb)
        {
            SnapshotData snapshot = new SnapshotData();
            snapshot.Id = rb.Id;
            snapshot.Caption = rb.Caption;
            snapshot.ExtendedCaption = rb.ExtendedCaption;
            snapshot.SequenceNumber = rb.SequenceNumber;
            snapshot.Internal = rb.Internal;
            snapshot.TimeStamp = rb.RestorePoint;
            snapshot.SourceLogicalDiskId = rb.SourceLogicalDiskId;
            snapshot.DestinationLogicalDiskId = rb.DestinationLogicalDiskId;

            return snapshot;
        }

        /// <summary>
        /// Add given snapshot to infra's snapshot lists
        /// </summary>
        /// <param name="snap"></param>
        /// <returns></returns>
        private bool TryAddToSnapshots(SnapshotData snap)
        {
            if (!mSnapshots.ContainsKey(snap.Id))
                mSnapshots.Add(snap.Id, snap);
            else
            {
                mLogger.Warning("EvveVex: mSnapshots already contains key {0}, name {1}", snap.Id, snap.Caption);
                return false;
            }
            return true;
        }

     
        /// <summary>
        /// Retrieve refreshed state from REST.
        /// </summary>
        private void UpdateFromRest(bool forceUpdate = false)
        {
            // A non-forced call within one minute of the last completed refresh does nothing.
            // mLastUpdateFromRest is set only after every step has succeeded, so a refresh that
            // throws is repeated in full on the next call.
            if (!forceUpdate && DateTime.Now - mLastUpdateFromRest < MIN_TIME_BETWEEEN_REST_UPATES)
                return;
            // Order matters. Disks, hosts and the rest must be loaded before
            // UpdateSnapshotsFromRest, because rollback filtering reads VDs, LDs and servers.
            // Pools must come before GetPoolPerformance. Everything must come before
            // ConstuctLunExportsByHosts, which joins VLUNs, VTDs, ports, clients, LDs and VDs.
            UpdateVirtualAndLogicalDisksFromRest(); // this is also used to update logical and VDs when populating snapshots
            UpdateMappingsFromRest();
            UpdatePortsFromRest();
            UpdateHostsFromRest();
            UpdatePhysicalDisksFromRest();
            var diskPools = TryGetFromRest(mRestClient.GetPools);
            mPools.Clear();
            foreach (var diskPool in diskPools)
            {
                if (!mPools.ContainsKey(diskPool.Id))
                    mPools.Add(diskPool.Id, diskPool);
                else
                    mLogger.Warning("EvveVex: mPools already contains key {0}, name {1}", diskPool.Id, diskPool.Alias);
            }
            UpdateSnapshotsFromRest();
            GetPoolPerformance();

            var portConnections = TryGetFromRest(mRestClient.GetPortConnections);
            mPortConnections.Clear();
            foreach (var portConnection in portConnections)
            {
                if (!mPortConnections.ContainsKey(portConnection.Id))
                    mPortConnections.Add(portConnection.Id, portConnection);
                else
                    mLogger.Warning("EvveVex: mPortConnections already contains key {0}, name {1}", portConnection.Id, portConnection.Caption);
            }

            // Loaded unconditionally so PopulateVolumes can exclude rollback destinations even
            // when rollbacks are not listed as snapshots.
            mRollbacks = TryGetFromRest(mRestClient.GetRollbacks);

            ConstuctLunExportsByHosts(); // for UnmapAndDeleteHost and UnmapAndDeleteVeeamSnapshots
            mLastUpdateFromRest = DateTime.Now;
        }

        /// <summary>
        /// One record per pool, taken from the first array element. A failed pool reporting
        /// MaxPoolBytes 0 is polled up to 120 times, 500 ms apart. A pool with an empty array, or
        /// still reporting zero after that, gets no entry.
        /// </summary>
        private void GetPoolPerformance()
        {
            mPoolPerformanceData.Clear();
            foreach (var pool in mPools.Values)
            {
                int retryCount = RetryTimeoutCount;
                while (retryCount-- > 0)
                {
                    var poolPerfomanceArray = TryGetFromRest(mRestClient.GetPoolPerformance, pool.Id);
                    if (poolPerfomanceArray.Length == 0)
                        break;
                    if (pool.PoolStatus == DiskPoolStatus.Failed && poolPerfomanceArray[0].MaxPoolBytes == 0)
                        System.Threading.Thread.Sleep(RetrySleep);
                    else
                    {
                        if (!mPoolPerformanceData.ContainsKey(pool.Id))
                            mPoolPerformanceData.Add(pool.Id, poolPerfomanceArray[0]);
                        else
                            mLogger.Warning("EvveVex: mPoolPerformanceData already contains key {0}, name {1}", pool.Id, pool.Alias);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Re-read host server information and cable connections from REST, and refresh the IQN dictionaries. Doesn't touch anything else.
        /// </summary>
        private void ReconstructClientConnections()
        {
            // Hosts come first so mServers is current when the per-server maps are built. Port
            // connections are not re-read here.
            UpdateHostsFromRest(); // hosts also needed because ClientHosts are fetched here
            UpdatePortsFromRest(); // ports needed to resolve Cabeling
            ConstructIscsiClientConnections();
            ConstructFcClientConnections();
        }

        private void CheckPrivileges()
        {
            mUsers = TryGetFromRest(mRestClient.GetUsers);
            mRoles = TryGetFromRest(mRestClient.GetRoles);
            var userName = mRestClient.GetUserName();
            // The REST login name is matched case-insensitively. If none matches, the part after
            // the first backslash is retried, e.g. "DOMAIN\backup" → "backup".
            mCurrentUser = mUsers.FirstOrDefault(p => string.Compare(p.Name, userName, StringComparison.CurrentCultureIgnoreCase) == 0); // returns DOMAIN\STUFF and logs in
            if (mCurrentUser == null) // one should be returned
            {
                // the current logic, throw away the domain name and use the STUFF
                string[] nameFields = userName.Split('\\');
                if (nameFields.Length > 1)
                    mCurrentUser = mUsers.FirstOrDefault(p => string.Compare(p.Name, nameFields[1], StringComparison.CurrentCultureIgnoreCase) == 0); // returns DOMAIN\STUFF and logs in
                if (mCurrentUser == null)
                    throw new CStorageException("User name {0} not found in user list, internal error.", userName);
            }
            var roles = new List<RoleData>();
            foreach (var roleId in mCurrentUser.RoleIds)
                roles.Add(mRoles.Find(p => p.Id == roleId));

            const VirtualDiskPrivileges requiredVirtualDiskPrivileges = VirtualDiskPrivileges.View | VirtualDiskPrivileges.Modify | VirtualDiskPrivileges.Serve;
            // Each privilege group needs one role that carries every required flag by itself;
            // flags spread over several roles do not add up. For example, View in one role and
            // Modify|Serve in another fails this test.
            if (!roles.Exists(p => (p.Privileges.VirtualDisks & requiredVirtualDiskPrivileges) == requiredVirtualDiskPrivileges))
                throw new CStorageException("User {0} has insufficient virtual disk privileges.", userName);

            const SnapshotPrivileges requiredSnapshotPrivileges = SnapshotPrivileges.View | SnapshotPrivileges.Modify | SnapshotPrivileges.Unserve;
            if (!roles.Exists(p => (p.Privileges.Snapshots & requiredSnapshotPrivileges) == requiredSnapshotPrivileges))
                throw new CStorageException("User {0} has insufficient snapshot privileges.", userName);
            const ClientMachinePrivileges requiredClientMachinePrivileges = ClientMachinePrivileges.View | ClientMachinePrivileges.Modify | ClientMachinePrivileges.RegisterUnregisterDiskInitators;
            if (!roles.Exists(p => (p.Privileges.ClientMachines & requiredClientMachinePrivileges) == requiredClientMachinePrivileges))
                throw new CStorageException("User {0} has insufficient client machine privileges.", userName);
            const PortPrivileges requiredPortPrivileges = PortPrivileges.View | PortPrivileges.Modify;
            if (!roles.Exists(p => (p.Privileges.Ports & requiredPortPrivileges) == requiredPortPrivileges))
                throw new CStorageException("User {0} has insufficient port privileges.", userName);
            const PhysicalDiskPrivileges requiredPhysicalDiskPrivileges = PhysicalDiskPrivileges.View | PhysicalDiskPrivileges.Modify;
            if (!roles.Exists(p => (p.Privileges.PhysicalDisks & requiredPhysicalDiskPrivileges) == requiredPhysicalDiskPrivileges))
                throw new CStorageException("User {0} has insufficient physical disk privileges.", userName);
            const GeneralPrivileges requiredGeneralPrivileges = GeneralPrivileges.View;
            if (!roles.Exists(p => (p.Privileges.General & requiredGeneralPrivileges) == requiredGeneralPrivileges))
                throw new CStorageException("User {0} has insufficient general privileges.", userName);
        }

        /// <summary>
        /// Construct mConnectedFcPortsByServer based on ports owned by Veeam's server group and how they are attached to the fabric.
        /// </summary>
        private void ConstructFcClientConnections()
        {
            // Maps each cached server to the far-end port ids of cables whose A side is one of its
            // frontend FC ports. Every server gets an entry, possibly empty.
            mConnectedFcPortsByServer.Clear();
            var fcPorts = new List<ServerFcPortData>();
            // find all fabric ports owned by our hosts
            foreach (var port in mPorts.Values)
                if (port is ServerFcPortData)
                    fcPorts.Add(port as ServerFcPortData);
            foreach (var server in mServers.Values)
            {
                var facingClientPorts = new List<string>();

                foreach (var ourFcPort in fcPorts.Where(p => ((p.ServerPortProperties.Role & PortRole.Frontend) != 0) && p.HostId == server.Id).ToList())
                {
                    foreach (var portConnection in mPortConnections.Values)
                        if (portConnection.PortAId == ourFcPort.Id && !facingClientPorts.Contains(portConnection.PortBId))
                            facingClientPorts.Add(portConnection.PortBId);

                }
                mConnectedFcPortsByServer.Add(server.Id, facingClientPorts);
            }
        }

        /// <summary>
        /// Construct mConnectedIScsiIQNsByServer based on ports owned by Veeam's server group and how they are connected.
        /// </summary>
        private void ConstructIscsiClientConnections()
        {
            mConnectedIScsiIQNsByServer.Clear();
            var iScsiPorts = new List<ServeriScsiPortData>();
            // find all iSCSI ports owned by our hosts
            foreach (var port in mPorts.Values)
                if (port is ServeriScsiPortData)
                    iScsiPorts.Add(port as ServeriScsiPortData);
            foreach (var server in mServers.Values)
            {
                var facingClientPorts = new List<string>();

                foreach (var ourIScsiPort in iScsiPorts.Where(p => ((p.ServerPortProperties.Role & PortRole.Frontend) != 0) && p.HostId == server.Id).ToList())
                {
                    foreach (var portConnection in mPortConnections.Values)
                        if (portConnection.PortAId == ourIScsiPort.Id)
                            facingClientPorts.Add(portConnection.PortBId);
                }
                mConnectedIScsiIQNsByServer.Add(server.Id, facingClientPorts);
            }
        }
        /// <summary>
        /// mLunsByVolumes mirrors mVeeamVolumes one to one (volume id = VD id), so it must be
        /// rebuilt after each PopulateVeeam. A volume id missing from mVirtualDisks throws here.
        /// </summary>
        private void ConstructLunByVolume()
        {
            // we should have been populated so just use that
            mLunsByVolumes.Clear();
            foreach (var pair in mVeeamVolumes)
            {
                var vd = mVirtualDisks[pair.Key];
                mLunsByVolumes.Add(vd.Id, new CLUN(vd));
            }
        }
        #endregion

        #region REST and logger injection

        public void Init(ICRESTClient restClient, IStoragePluginLogger logger, IConfigManager configManager)
        {
            mRestClient = restClient;
            mLogger = logger;
            mConfigManager = configManager;
            LoadData();
        }

        /// <summary>
        /// CheckPrivileges runs before PopulateVeeam because CheckOwnership lets every disk through
        /// while mCurrentUser is null. PopulateVeeam skips its own refresh because the forced
        /// UpdateFromRest has just loaded everything.
        /// </summary>
        private void LoadData()
        {
            UpdateFromRest(true);
            CheckPrivileges();
            PopulateVeeam(true); // mVeeamVolumes etc
            ConstructIscsiClientConnections();
            ConstructFcClientConnections();
            ConstructLunByVolume();
        }

        // refresh Rest data, find volumes and snapshots
        private void PopulateVeeam(bool skipUpdate = false)
        {
            // The refresh is partial: mappings, ports, pools and port connections keep their
            // cached values.
            if (!skipUpdate)
            {
                UpdateHostsFromRest(); // used to resolve host GroupId = Veeam
                UpdateVirtualAndLogicalDisksFromRest();
                UpdateSnapshotsFromRest();
                UpdatePhysicalDisksFromRest();
            }

            // PopulateVolumes must come before PopulateSnapshots. Each false return removed a
            // stale snapshot and perhaps an orphaned LD, so volumes are rebuilt before the next
            // try. After 100 failed passes, the lists stay as built so far and only a warning is
            // logged.
            PopulateVolumes();
            // if snapshot list changed on another thread just loop
            int maxLoopCount = 100;
            while (!PopulateSnapshots())
            {
                PopulateVolumes();
                maxLoopCount--;
                if (maxLoopCount <= 0)
                {
                    mLogger.Warning(CRESTClient.EvveVexMessagePrefix + "PopulateSnapshots maxLoopCount exceeded");
                    return;
                }
            }
        }

        #endregion
        #region helpers

        /// <summary>
        /// Gets the VD for the specified snapshot.
        /// </summary>
        /// <param name="snapshotId">Snapshot Id</param>
        private VirtualDiskData GetVirtualDiskFromSnapshot(string snapshotId)
        {
            LogicalDiskData unused;
            return GetSnapshotVirtualAndLogicalDisks(snapshotId, out unused);
        }
        /// <summary>
        /// Gets the LD and VD for the specified snapshot.
        /// </summary>
        /// <param name="snapshotId">Snapshot Id</param>
        /// <param name="logicalDisk">Return the logical disk associated with the snapshot</param>
        private VirtualDiskData GetSnapshotVirtualAndLogicalDisks(string snapshotId, out LogicalDiskData logicalDisk)
        {
            // Throws if the id is not in mSnapshots. A new snapshot's LD or VD may appear late, so
            // this waits up to 120 × 500 ms (about 60 s), refreshing disks each round, and then
            // throws the last error.
            SnapshotData snapshot;
            if (!mSnapshots.TryGetValue(snapshotId, out snapshot))
            {
                throw new CStorageException("Failed to Export LUN snaphot, Id {0} not found.", snapshotId);
            }

            VirtualDiskData virtualDisk = null;
            logicalDisk = null;

            // After the Snapshot is created, there is a delay before the virtual disk
            // gets updated.  So wait for it to update.
            int retryCount = RetryTimeoutCount;
            bool isOK = false;
            string errorMessage = "";
            while (!isOK && retryCount-- > 0)
            {
                if (snapshot.DestinationLogicalDiskId == null || !mLogicalDisks.TryGetValue(snapshot.DestinationLogicalDiskId, out logicalDisk))
                {
                    errorMessage = String.Format("Failed to Export LUN snaphot, Internal Error: LD Id {0} not found.", snapshot.DestinationLogicalDiskId);
                }
                else if (logicalDisk.VirtualDiskId == null || !mVirtualDisks.TryGetValue(logicalDisk.VirtualDiskId, out virtualDisk))
                {
                    errorMessage = String.Format("Failed to Export LUN snaphot, Internal Error: VD Id {0} not found.", logicalDisk.VirtualDiskId);
                }
                else
                {
                    isOK = true;
                }

                if (!isOK)
                {
                    // Before retrying, try to update from REST
                    System.Threading.Thread.Sleep(RetrySleep);
                    UpdateVirtualAndLogicalDisksFromRest();
                }
            }

            if (!isOK)
            {
                throw new CStorageException(errorMessage);
            }

            return virtualDisk;
        }

        /// <summary>
        /// Finds the pool on the same server as the virtual disk that has the most space availability. The function 
        /// uses bytes available rather than GBytes available because it does the calculation by doing a comparison.  
        /// Using integer math in GBs could lead to rounding issue.
        /// </summary>
        /// <param name="serverId">The server to get the pool for</param>
        /// <returns>If no pools are found, null is returned.  If found, the disk pool with the most space will return</returns>
        private DiskPoolData GetPoolWithMostSpace(string serverId)
        {
            // Ties keep the first pool seen. Comparing bytes lets 10.4 GB beat 10.1 GB, where
            // whole-GB values would tie. A pool without a performance entry (failed, or an empty
            // result) is kept only while no pool with one is seen.
            var allPoolsOnServer = mPools.Values.Where(p => p.ServerId == serverId).ToList();
            DiskPoolData bestPool = null;
            foreach (var pool in allPoolsOnServer)
            {
                if (bestPool == null || !mPoolPerformanceData.ContainsKey(bestPool.Id))
                {
                    bestPool = pool;
                }
                else
                {
                    if (mPoolPerformanceData.ContainsKey(pool.Id) && mPoolPerformanceData[bestPool.Id].BytesAvailable < mPoolPerformanceData[pool.Id].BytesAvailable)
                    {
                        bestPool = pool;
                    }
                }
            }

            return bestPool;
        }

        /// <summary>
        /// Get the diskpool that should be used.  If the virtual disk has a preference for where to place the snapshot
        /// then use that.  Otherwise, try and find the best pool on the same server as the virtual disk.
        /// </summary>
        /// <param name="virtualDiskId">The source virtual disk id</param>
        /// <returns>The pool to use.  null is returned if there are no pools.</returns>
        private DiskPoolData GetSnapshotPool(string virtualDiskId)
        {
            // Selection order: the VD's preferred snapshot pool, whose server must be known and
            // Online. Then the server of an existing snapshot of this VD, then the VD's first
            // host. If that server is not Online, the first Online server among the first and
            // second hosts is used, and the roomiest pool there is returned.
            var virtualDisk = mVirtualDisks[virtualDiskId];
            var preferredPoolId = virtualDisk.SnapshotPoolId;
            string serverId;

            if (!string.IsNullOrEmpty(preferredPoolId))
            {
                var preferredPool = mPools[preferredPoolId];
                var poolServer = mServers.Values.FirstOrDefault(p => p.Id == preferredPool.ServerId);
                if (poolServer == null)
                    throw new CStorageException("Cannot create snapshot, for disk {0}, invalid server (internal error)", virtualDisk.Alias);
                if (poolServer.State != ServerState.Online)
                    throw new CStorageException("Cannot create snapshot, preferred snapshot pool for disk {0} is on a server ({1}) that is not online", virtualDisk.Alias, poolServer.HostName);

                return preferredPool;
            }

            var multiSourceLD = false; // whether some snapshots point to different LD whose VDs do not exist
            List<SnapshotData> snapshotsOnDiskList = new List<SnapshotData>();
            // Stops at the first snapshot whose source LD belongs to this VD. An uncached source
            // LD seen before that only sets multiSourceLD, which throws when no match is found at
            // all.
            foreach (var pair in mSnapshots)
            {
                var snapshot = pair.Value;
                if (mLogicalDisks.ContainsKey(snapshot.SourceLogicalDiskId))
                {
                    if (mLogicalDisks[snapshot.SourceLogicalDiskId].VirtualDiskId == virtualDiskId)
                    {
                        snapshotsOnDiskList.Add(snapshot);
                        break; // snapshots are for logical disks of the same virtual disk
                    }
                }
                else // Split or CDP mirror backup VD, these can get hidden from mSnapshots data
                   multiSourceLD = true; // move through all snapshots and only then throw if needed
            }

            if (snapshotsOnDiskList.Count() > 0)
                serverId = mLogicalDisks[snapshotsOnDiskList.First().SourceLogicalDiskId].ServerHostId;
            else
            {
                if (multiSourceLD) // only here the condition is right
                    throw new CStorageException("Unable to find LogicalDisks corresponding to one of the Snapshot.");
                serverId = virtualDisk.FirstHostId;
            }

            // We should check whether the owner server is in Online state. If not, we try to create the new snapshot on the other server.
            // Find the online server among the nodes of the virtual disk.
            if (mServers[serverId].State != ServerState.Online)
            {
                var onlineNode = mServers.Values.Where(p => (p.State == ServerState.Online) && ((p.Id == virtualDisk.FirstHostId) || (p.Id == virtualDisk.SecondHostId))).ToArray();

                if (onlineNode.Length == 0)
                    throw new CStorageException("Cannot create snapshot, no online server available for disk {0}", virtualDisk.Alias);

                serverId = onlineNode[0].Id;
            }

            return GetPoolWithMostSpace(serverId);
        }

        #endregion

        #region Retrieving state and exported properties
        public IEnumerable<CVolume> GetVolumes()
        {
            PopulateVeeam();
            return mVeeamVolumes.Values.ToList();
        }
        public CVolume GetVolume(string volumeId)
        {
            PopulateVeeam();
            // The indexer throws KeyNotFoundException for an id that is not a visible volume;
            // GetLUN returns null instead.
            return mVeeamVolumes[volumeId];
        }

        public IEnumerable<CLUN> GetLUNs(string volumeId)
        {
            PopulateVeeam();
            ConstructLunByVolume();
            if (!mLunsByVolumes.ContainsKey(volumeId))
                return new CLUN[0];
            return new List<CLUN> { mLunsByVolumes[volumeId] };
        }
        public CLUN GetLUN(string lunId)
        {
            PopulateVeeam();
            ConstructLunByVolume();
            return mLunsByVolumes.Values.FirstOrDefault(p=>p.Id == lunId);
        }

        public IEnumerable<CSnapshot> GetSnapshots(string volumeId)
        {
            PopulateVeeam();
            // Names starting with VeeamBackup are the plugin's backup snapshots and are hidden
            // here.
            return mVeeamSnapshots.Values.Where(p=>p.VolumeId == volumeId && !p.Name.StartsWith(mVeeamBackupPrefix)); // exclude shadow copy snapshots from Veeam server side browsing to prevent GUI clutter
        }

        /// <summary>
        /// Returns null when the id is unknown or the destination VD fails the ownership check.
        /// </summary>
        public CSnapshot GetSnapshot(string snapshotId)
        {
            PopulateVeeam();
            SnapshotData snapshot;
            if (!mSnapshots.TryGetValue(snapshotId, out snapshot))
                return null;
            LogicalDiskData orphanedLogicalDisk;
            var destinationVirtualDisk = GetSnapshotDestinationVirtualDisk(snapshot, out orphanedLogicalDisk);
            var sourceVirtualDisk = GetSnapshotSourceVirtualDisk(snapshot, out orphanedLogicalDisk);
            if (!CheckOwnership(destinationVirtualDisk.Id)) // exclude veeam cloned vds
                return null;
            return new CSnapshot(snapshot, sourceVirtualDisk.Id, destinationVirtualDisk.Description);
        }
        /// <summary>
        /// Uses cached state only. Per server it returns the volumes it holds as first, second or
        /// backup host, plus the first portal address of each of its frontend iSCSI ports that has
        /// a portal config.
        /// </summary>
        public CiSCSITargetLUNsInfo[] GetiSCSIAccessInfo()
        {
            var result = new List<CiSCSITargetLUNsInfo>();
            foreach (var server in mServers.Values)
            {
                var luns = new List<string>();
                foreach (var volumesId in mVeeamVolumes.Keys)
                {

                    VirtualDiskData vd;
                    if (mVirtualDisks.TryGetValue(volumesId, out vd) &&
                        (vd.FirstHostId == server.Id || vd.SecondHostId == server.Id || vd.BackupHostId == server.Id)) // should not really get backup mirror here, except during replace vm
                        luns.Add(volumesId);

                }

                var targets = new List<string>();
                var iscsiPorts = mPorts.Values.ToList().Where(p => (p is ServeriScsiPortData) && p.HostId == server.Id); // our host
                foreach (ServeriScsiPortData iscsiPort in iscsiPorts)
                {
                    // only returned targeted ports
                    if ((iscsiPort.ServerPortProperties.Role & PortRole.Frontend) != 0)
                    {
                        if (!iscsiPort.PortConfigInfo.PortalsConfig.IsNullOrEmpty())
                            targets.Add(iscsiPort.PortConfigInfo.PortalsConfig[0].Address);
                    }

                }

                var iscsiAccess = new CiSCSITargetLUNsInfo(targets.ToArray(), luns.ToArray());
                result.Add(iscsiAccess);
            }

            return result.ToArray();
        }
        #endregion

        #region Finding the host




        /// <summary>
        /// Registers the iSCSI host as a proxy host if it is unknown, then returns every visible
        /// volume, whatever is mapped to it.
        /// </summary>
        public CLUN[] GetLUNsAccessiblyByiSCSIHost(IISCSIHost iscsiHost)
        {
            PopulateVeeam(false); // to get CDP configuration data
            UpdatePortsFromRest(); // since new host might be added meanwhile
            RegisterIScsiHost(iscsiHost, true);
            return GeAllLuns();
        }

        private CLUN[] GeAllLuns()
        {
            var luns = new List<CLUN>();
            foreach (var volume in mVeeamVolumes.Values)
            {
                var virtualDisk = mVirtualDisks.Values.FirstOrDefault(p => p.Id == volume.Id);
                if (virtualDisk != null && !luns.Exists(p => p.VolumeId == virtualDisk.Id))
                {
                    luns.Add(new CLUN(virtualDisk));
                }
            }

            return luns.ToArray();
        }

        /// <summary>
        /// Returns nothing unless one of the host's PWWNs is already registered. A server counts
        /// when any adapter's canonical PWWN matches a far-end port id of its cables; every volume
        /// with a cached LD is then added once. This reads mLunsByVolumes, so that must match the
        /// current volume list.
        /// </summary>
        public CLUN[] GetLUNsAccessiblyByFCHost(IFibreChannelHost fcHost)
        {
            fcHost = CanonizeFcHost(fcHost);
            UpdateFromRest(true); // always not the cached data since we are doing site recovery 
            var luns = new List<CLUN>();
            var registeredFcHost = FindFcHost(fcHost);
            if (registeredFcHost != null) // only return if we find the host
            {
                ReconstructClientConnections(); // refresh connection states
                foreach (var conectedFcPort in mConnectedFcPortsByServer)
                {
                    if (mServers[conectedFcPort.Key] != null)
                    {
                        foreach (var adapter in fcHost.Adapters)
                        {
                            // is it while we have the access to the server?
                            if (conectedFcPort.Value.Exists(p => string.Compare(p, adapter.PortWWN, StringComparison.CurrentCultureIgnoreCase) == 0))
                            {
                                foreach (var logicalDisk in mLogicalDisks.Values)
                                {

                                    CVolume volume;
                                    if (logicalDisk.VirtualDiskId != null && mVeeamVolumes.TryGetValue(logicalDisk.VirtualDiskId, out volume))
                                    {
                                        if (!luns.Exists(p => p.VolumeId == volume.Id))
                                            luns.Add(mLunsByVolumes[volume.Id]);
                                    }
                                }
                                break; // check next server
                            }
                        }
                    }
                }
            }

            return luns.ToArray();
        }

        /// <summary>
        /// The first FC port with a matching name and an owner wins; the owner is looked up in
        /// mClients.
        /// </summary>
        private ClientHostData FindFcHost(IFibreChannelHost fcHost)
        {
            fcHost = CanonizeFcHost(fcHost);
            foreach (var adapter in fcHost.Adapters)
            {
                foreach (var port in mPorts.Values)
                {
                    if (port is FcPortData && port.PortType == ScsiPortType.FibreChannel && string.Compare(port.PortName, adapter.PortWWN, StringComparison.CurrentCultureIgnoreCase) == 0)
                    {
                        if (!string.IsNullOrEmpty(port.HostId))
                            return mClients[port.HostId];
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Throws if the owning host is not a client host.
        /// </summary>
        private ClientHostData FindIScsiHost(IISCSIHost iSCsiHost)
        {
            foreach (var port in mPorts.Values)
            {
                if (port.PortType == ScsiPortType.iScsi && string.Compare(port.PortName, iSCsiHost.IQN, StringComparison.CurrentCultureIgnoreCase) == 0)
                {
                    if (!string.IsNullOrEmpty(port.HostId))
                    {
                        if (!mClients.ContainsKey(port.HostId))
                            throw new CStorageException("Host ID {0} is not present in mClient and it is{1} present in mServer", port.HostId, mServers.ContainsKey(port.HostId)?"":" not");
                        return mClients[port.HostId];
                    }
                }
            }
            return null;
        }
        private ClientHostData FindHost(Host host)
        {
            if (host is IScsiHost)
                return FindIScsiHost((host as IScsiHost).VeeamIScsiHost);
            else if (host is FcHost)
                return FindFcHost((host as FcHost).VeeamFcHost);
            return null;
        }
        /// <summary>
        /// A port that does not exist is created on the host and the connection maps are rebuilt,
        /// which also reloads mPorts. An existing port with no owner is then assigned, and its
        /// cached entry is patched under the upper-cased id, so later lookups see the owner without
        /// a refresh.
        /// </summary>
        private void AssignPort(ScsiPortData initiatorPort, HostData host, string portName, bool isFc)
        {
            string errorMessage;
            if (initiatorPort == null)
            {
                initiatorPort = mRestClient.RegisterPortToHost(host, portName, isFc, out errorMessage);
                if (!string.IsNullOrEmpty(errorMessage))
                    throw new CStorageException("Failed to assign port {0} to host {1}, error {2}", portName, host.HostName, errorMessage);
                ReconstructClientConnections();
            }
            if (initiatorPort.HostId == null)
            {
                var updatedInitiatorPort = mRestClient.AssignPortToHost(host, initiatorPort, out errorMessage);
                if (updatedInitiatorPort == null)
                    throw new CStorageException("Failed to assign port {0} to host {1}, error {2}", initiatorPort.Alias, host.HostName, errorMessage);
                mPorts[initiatorPort.Id.ToUpper(CultureInfo.CurrentCulture)].HostId = updatedInitiatorPort.HostId;
            }
        }
        /// <summary>
        /// The possibly changed name from FindClient is the one registered. The description marks
        /// the host as plugin-registered for later cleanup.
        /// </summary>
        private HostData RegisterHost(string hostName, bool isProxyHost)
        {
            // Check to see if the host exists in our model
            string upperHostName;
            var clientHostData = FindClient(hostName, out upperHostName);


            // Wasn't found so try and register it.
            if (clientHostData == null)
            {
                string errorMessage;
                clientHostData = mRestClient.RegisterHost(upperHostName, isProxyHost ? mProxyServerDescription : mEsxServerDescription, out errorMessage);
                if (clientHostData == null)
                {
                    throw new CStorageException("Failed to register host {0} under name {1}, error {2}", hostName, upperHostName, errorMessage);
                }

                mClients.Add(clientHostData.Id, clientHostData);
            }

            return clientHostData;
        }
        private const string mVeeamString = "Veeam";
        /// <summary>
        /// These descriptions are the only mark of a plugin-registered host.
        /// DeleteTempStorageInfrastructure unmaps and unregisters every client carrying either one,
        /// so changing them leaves hosts registered under the old text out of cleanup.
        /// </summary>
        private const string mProxyServerDescription = "Veeam proxy server";
        private const string mEsxServerDescription = "Veeam-registered ESX server";
        /// <summary>
        /// Cleanup selects disks by these alias prefixes (UnmapAndDeleteVeeamSnapshots,
        /// CleanupUnsnappedClones), and GetSnapshots and GetProductionSnapshots filter on them.
        /// </summary>
        private const string mVeeamProductionPrefix = "VeeamProduction";
        private const string mVeeamClonePrefix = "VeeamClone";
        private const string mVeeamBackupPrefix = "VeeamBackup";
        /// <summary>
        /// 120 rounds × 500 ms = about 60 s for each wait loop that uses these values.
        /// </summary>
        private const int RetryTimeoutCount = 120;
        private const int RetrySleep = 500;
        /// <summary>
        /// Loopback polling starts after 10 s and then runs every 5 s; ExportGenericSnapshot also
        /// waits 5 s between attempts.
        /// </summary>
        private const int LoopbackReadyRetry = 5000;
        private const int LoopbackReadyInitialDelay = 10000;
        private const string MIN_SSV_VERSION = "15.0.1200";

        /// <summary>
        /// An exact, case-insensitive match comes first. Otherwise dots become underscores, and a
        /// name longer than limit + 1 is cut to the limit, with "M" appended when it contained
        /// "_MICROSOFTINITIATOR". With a limit of N, a name of N + 1 characters stays whole, and
        /// one of N + 2 becomes N characters (N + 1 with the M). modifiedHostName stays null on an
        /// exact match.
        /// </summary>
        private ClientHostData FindClient(string hostName, out string modifiedHostName)
        {
            modifiedHostName = null;
            var clientHostData = mClients.Values.FirstOrDefault(p => string.Compare(p.HostName, hostName, StringComparison.CurrentCultureIgnoreCase) == 0);
            if (clientHostData != null)
                return clientHostData;
            hostName = hostName.Replace('.', '_');
            bool isMicrosoft = hostName.ToUpper().Contains("_MICROSOFTINITIATOR");

            if (hostName.Length > CRESTClient.EvveVexMaxObjectNameLength + 1) // checked before
            {
                hostName = hostName.Substring(0, CRESTClient.EvveVexMaxObjectNameLength);  // truncate
                if (isMicrosoft)
                    hostName += "M"; // add "Microsoft initiator" to the end
            }
            // try again
            modifiedHostName = hostName;
            clientHostData = mClients.Values.FirstOrDefault(p => string.Compare(p.HostName, hostName, StringComparison.CurrentCultureIgnoreCase) == 0);
            return clientHostData;
        }

        private HostData RegisterIScsiHost(IISCSIHost iscsiHost, bool isProxyHost)
        {
            // Check to see if the host exists in our model
            HostData clientHostData = FindIScsiHost(iscsiHost);


            // Wasn't found so try and register it.
            if (clientHostData == null)
            {
                clientHostData = RegisterHost(iscsiHost.Name, isProxyHost);

                var initiatorPort = mPorts.Values.FirstOrDefault(p => string.Compare(p.PortName, iscsiHost.IQN, StringComparison.CurrentCultureIgnoreCase) == 0);
                AssignPort(initiatorPort, clientHostData, iscsiHost.IQN, false);
            }

            return clientHostData;
        }
              
        /// int because exports are 1..255
        private int GetUnusedLun(string targetPortId, string initiatorPortId, IEnumerable<int> occupiedLunNumbers)
        {
            // Picks the lowest number from 1 to 255 that is neither in the caller's list nor used
            // by a VLUN on the VTD for this target/initiator pair; 0 is never returned. Returns -1
            // when all 255 are taken. Example: occupied {1, 2} and VLUNs {3} give 4.
            var device = mVirtualTargetDevices.Values.FirstOrDefault(p => p.InitiatorPortId == initiatorPortId && p.TargetPortId == targetPortId);
            var usedLUNs = new List<int>();
            if (device != null)
            {
                foreach (var vlun in mVirtualLogicalUnits.Values)
                {
                    if (vlun.VirtualTargetDeviceId == device.Id)
                        usedLUNs.Add((int)vlun.Lun.Quad);
                }
            }

            for (int i = 1; i < 256; i++)
            {
                if (!occupiedLunNumbers.Contains(i) && !usedLUNs.Contains(i))
                    return i;
            }

            return -1; // all 255 taken
        }

        /// <summary>
        /// Does nothing when the host has no export record, and throws when the host has records
        /// but none for this VD. Drops every LUN number recorded for that VD on that host.
        /// </summary>
        private void RemoveOccupiedLun(string lunSnapshotId, string hostId)
        {
            if (!mLunExportsByHosts.ContainsKey(hostId)) return;
            if (!mLunExportsByHosts[hostId].ContainsKey(lunSnapshotId))
                throw new CStorageException("Failed to find export for LUN '{0}' to Host '{1}'", lunSnapshotId, hostId);
            mLunExportsByHosts[hostId].Remove(lunSnapshotId);
        }


        /// Export given virtual disk (snanpshot or normal) to given host.
        private List<VirtualLogicalUnitData> ServeVirtualDisk(VirtualDiskData virtualDisk, HostData host)
        {
            string errorMessage;
            var result = mRestClient.ServeVirtualDiskToHost(virtualDisk, host, out errorMessage);
            if (result == null || result.Count == 0)
                throw new CStorageException("Failed to export LUN {0} to host {1}, error {2}", virtualDisk.Alias, host.HostName, errorMessage);
            UpdateNewMapping(result, host.Id, virtualDisk.Id);
            return result;
        }

        /// <summary>
        /// Adds the new VLUNs to the cache and records their LUN numbers under host and VD, so
        /// later unmapping works without a refresh.
        /// </summary>
        private void UpdateNewMapping(List<VirtualLogicalUnitData> result, string hostId, string VdId)
        {
            foreach (var vlun in result)
            {
                if (!mVirtualLogicalUnits.ContainsKey(vlun.Id))
                    mVirtualLogicalUnits.Add(vlun.Id, vlun);
                UpdateLunExportsByHost(hostId, VdId, (int)vlun.Lun.Quad);
            }
        }

        /// <summary>
        /// Sets a mapstore only when the server has none, choosing its roomiest pool. Returns false
        /// only when the server has no pool at all. The cached server entry is not updated here.
        /// </summary>
        private bool SelectMapstorePool(string serverId)
        {
            // if missing, try and find most spacious pool on the server as mapstore
            var server = mServers[serverId];
            if (string.IsNullOrEmpty(server.SnapshotMapStorePoolId))
            {
                var preferredPool = GetPoolWithMostSpace(serverId);
                if (preferredPool == null)
                {
                    return false;
                }

                string errorMessage;
                mRestClient.SetMapstorePool(serverId, preferredPool.Id, out errorMessage);
                if (errorMessage != "")
                    throw new CStorageException("Failed to SelectMapstorePool for server {0}, pool {1}, error {2}", serverId, preferredPool.Alias, errorMessage);
                // notify
                mLogger.Warning("{0}The mapstore for server {1} has been set automatically with '{2}'. You may select a different mapstore pool under the Server's Setting tab.", CRESTClient.EvveVexMessagePrefix, serverId, preferredPool.Caption);
            }
            // we have got it from here so must be there!
            return true;
        }
        /// <summary>
        /// Create Snapshot.  
        /// </summary>
        /// <param name="lunId">The virtual disk of the LUN to create the snapshot for</param>
        /// <param name="lunSnapshotName">The name of the snapshot</param>
        /// <param name="description">Description to give the snapshot</param>
        /// <param name="snapshot"></param>
        /// <returns>The virtual disk(pass through) for the newly created snapshot.</returns>
        private VirtualDiskData CreateSnapshot(string lunId, string lunSnapshotName, string description, out SnapshotData snapshot)
        {
            // Pool choice: when every server's build is at least 1600, the server picks the pool,
            // and only the VD's first host needs a mapstore. Otherwise the plugin picks the pool
            // and ensures a mapstore on that pool's server.
            snapshot = null;
            string errorMessage;

            VirtualDiskData virtualDisk;
            if (!mVirtualDisks.TryGetValue(lunId, out virtualDisk))
            {
                throw new CStorageException("Failed to create snapshot on LUN Id {0}. No Virtual Disk Found", lunId);
            }
            DiskPoolData preferredPool = null;
            // find the most vacantous pool on a server, on a pair of server save on snaphot creation. Comment only if controlling the snapshot pool mannually
            if (!CanServerDetermineSnapshotPool())
            {
                preferredPool = GetSnapshotPool(lunId); // prefferred pool depends on the server owning VD, we want the same pool for losel snapshots, but different to prevent switching, so share _Io Server LD state
                if (preferredPool == null)
                {
                    throw new CStorageException("Failed to create snapshot on LUN Id {0} no pool exists", lunId);
                }
                // must be set since pool is prefrerred snapshot pool
                if (!SelectMapstorePool(preferredPool.ServerId))
                {
                    throw new CStorageException("Failed to create snapshot on LUN Id {0} no pool exists for mapstores", lunId);
                }
            }
            // select mapstores for preferred servers
            else if (!SelectMapstorePool(virtualDisk.FirstHostId))
            {
                throw new CStorageException("Failed to create snapshot on LUN Id {0} no pool exists for mapstores", lunId);
            }

            // create snapshot
            snapshot = mRestClient.CreateDiffSnapshot(lunSnapshotName, description, lunId, preferredPool?.Id, out errorMessage);

            // Check for any errors
            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new CStorageException("Unable to create snapshot of '{0}', error: {1}.", virtualDisk.Alias, errorMessage);
            }

            // The snapshot is added before the refresh so GetVirtualDiskFromSnapshot can find it.
            // Add throws if the id is already cached.
            mSnapshots.Add(snapshot.Id, snapshot);
            UpdateVirtualAndLogicalDisksFromRest(snapshot);
            return GetVirtualDiskFromSnapshot(snapshot.Id);
        }

        /// <summary>
        /// Creates a snapshot (differential snapshot) of a volume for backup and replication
        /// </summary>
        /// <param name="lun"></param>
        /// <param name="backupJobName"></param>
        /// <returns>LUN snapshot info</returns>
        public CLUNSnapshot CreateBackupLUNSnapshot(IStorageLUN lun, string backupJobName)
        {
            var lunSnapshotName = BuildSnapshotName(mVeeamBackupPrefix, backupJobName);
            SnapshotData outSnapshot;
            var resultVirtualDisk = CreateSnapshot(lun.Id, lunSnapshotName, "VEEAM backup snapshot", out outSnapshot);
            var lunSnapshot = new CLUNSnapshot(lunSnapshotName, outSnapshot.Id, resultVirtualDisk.ScsiDeviceId.ScsiDeviceIdToString(), lun.Id);
            // Registered here so DeleteBackupLUNSnapshot can find it later; Add throws on a
            // repeated id.
            mLunSnapshots.Add(lunSnapshot.Id, lunSnapshot);
          
            return lunSnapshot;

        }

        /// <summary>
        /// The REST delete happens first, so a later throw about an uncached VD refers to a disk
        /// already gone on the server. Its LDs are dropped from the cache; snapshots that depended
        /// on it vanish only at the next refresh.
        /// </summary>
        private void DeleteVirtualDisk(VirtualDiskData virtualDisk)
        {
            // remove virtual disk and descendants and hence all its snapshot that shared the SAN and LD state
            string errorMessage;
            // all logical disks of this virtual disk and all relevant snapshots are removed too upon the next update
            mRestClient.DeleteVirtualDisk(virtualDisk.Id, out errorMessage);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new CStorageException("Cannot delete virtual disk '{0}', error {1}", virtualDisk.Alias, errorMessage);
            }
            // remove virutal disk and all logical disks, they will be automactically clean up with the next Update
            if (!mVirtualDisks.ContainsKey(virtualDisk.Id))
            {
                throw new CStorageException("LUN clone snapshot '{0}' not found.", virtualDisk.Id);
            }
            mVirtualDisks.Remove(virtualDisk.Id);
            foreach( var ldisk in mLogicalDisks.Values.Where(logicalDisk=> logicalDisk.VirtualDiskId == virtualDisk.Id).Select(logicalDisk => logicalDisk.Id).ToList())
                mLogicalDisks.Remove(ldisk);
        }

        private void DeleteSnapshot(string snapshotId)
        {
            LogicalDiskData logicalDisk;
            var virtualDisk = GetSnapshotVirtualAndLogicalDisks(snapshotId, out logicalDisk);
            // Mappings are re-read, and the delete is refused while any VLUN still points at the
            // snapshot's LD. Callers must unserve first, as DeleteBackupLUNSnapshot does.
            UpdateMappingsFromRest(); // In case of Veeam crash, a saved state may not include recent mapping updates
            if (mVirtualLogicalUnits.Values.FirstOrDefault(p => p.LogicalDiskId == logicalDisk.Id) != null)
                throw new CStorageException(CRESTClient.EvveVexMessagePrefix + "{0} cannot be deleted since is has mappings", virtualDisk.Alias);

            // delete VD that corresponds to all logical disks of this snaphot version
            DeleteVirtualDisk(virtualDisk);

            
            if (!mSnapshots.ContainsKey(snapshotId))
            {
                throw new CStorageException("LUN clone snapshot '{0}' not found.", snapshotId);
            }
            mSnapshots.Remove(snapshotId);
        }


        /// <summary>
        /// Delete a snapshot
        /// </summary>
        /// <param name="lunSnapshotId">The LunSnapshot ID to delete</param>
        public void DeleteBackupLUNSnapshot(string lunSnapshotId)
        {
            // Unserving first is required because DeleteSnapshot refuses a snapshot that still has
            // mappings. The indexer throws KeyNotFoundException for an unknown id.
            UnServeSnapshot(mSnapshots[lunSnapshotId]);
            DeleteSnapshot(lunSnapshotId);
            if (!mLunSnapshots.ContainsKey(lunSnapshotId))
                throw new CStorageException("LUN snapshot '{0}' not found.", lunSnapshotId);
            mLunSnapshots.Remove(lunSnapshotId);
         }

        public void DeleteLUNCloneSnapshot(string lunSnapshotId)
        {
            DeleteSnapshot(lunSnapshotId);
            if (!mVeeamLunClones.ContainsKey(lunSnapshotId))
                throw new CStorageException("LUN clone snapshot '{0}' not found.", lunSnapshotId);
            mVeeamLunClones.Remove(lunSnapshotId);
        }
        public IEnumerable<IStorageSnapshot> GetProductionSnapshots(string volumeId)
        {
            PopulateVeeam();
            return mVeeamSnapshots.Values.Where(p=>p.VolumeId == volumeId && p.Name.StartsWith(mVeeamProductionPrefix));
        }
        internal IStorageSnapshot CreateProductionSnapshot(string volumeId, string backupJobName)
        {
            var snapshotName = BuildSnapshotName(mVeeamProductionPrefix, backupJobName);
            VirtualDiskData virtualDisk;
            if(!mVirtualDisks.TryGetValue(volumeId, out virtualDisk))
            {
                throw new CStorageException("volumeID {0} not found",volumeId);
            }
            SnapshotData outSnapshot;
            var resultVirtualDisk = CreateSnapshot(virtualDisk.Id, snapshotName, "VEEAM production snapshot", out outSnapshot);
            mVeeamSnapshots.Add(outSnapshot.Id, new CSnapshot(outSnapshot, virtualDisk.Id, resultVirtualDisk.Description));
            return new CSnapshot(outSnapshot, virtualDisk.Id, virtualDisk.Description);
        }
        internal void DeleteProductionSnapshot(string volumeId,string snapshotId)
        {
            CSnapshot production;
            if (!mVeeamSnapshots.TryGetValue(snapshotId, out production))
            {
                throw new CStorageException("Production snapshot '{0}' not found.", snapshotId);
            }
            DeleteSnapshot(snapshotId);
            mVeeamSnapshots.Remove(snapshotId);
        }
        
        /// PRECONDITION: UpdateVirtualAndLogicalDisksFromRest() and UpdateMappingsFromRest() has been called at least once.
        public void UnexportLUNSnapshot(string lunSnapshotId, IISCSIHost iscsiHost)
        {
            // The iSCSI host id is the IQN, so VTD initiator port ids are compared against it.
            UnexportLUNSnapshot(lunSnapshotId, GetiSCSIHostId(iscsiHost));
        }

        public IStorageFibreChannelExport[] ExportLUNSnapshot(string lunSnapshotId, IFibreChannelHost fcHost, IEnumerable<int> occupiedLunNumbers)
        {
            var canonicalFcHost = CanonizeFcHost(fcHost);
            return ConvertReturnWwnsToColon(ExportLUNSnapshot(lunSnapshotId, canonicalFcHost, true,  occupiedLunNumbers.ToList())).Exports;
        }

        /// Find hosts that correspond to specific host bus adapters, and unmap them.
        /// PRECONDITION: UpdateVirtualAndLogicalDisksFromRest() and UpdateMappingsFromRest() and ConstructClientConnections() has been called at least once.
        /// Name is misleading. Remove mappings, not hosts themselves.
        public void UnexportLUNSnapshot(string lunSnapshotId, IFibreChannelHost fcHost)
        {
            var canonicalFcHost = CanonizeFcHost(fcHost);
            UnexportFcSnapshot(lunSnapshotId, canonicalFcHost);
        }

        private void UnexportFcSnapshot(string lunSnapshotId, IFibreChannelHost canonicalFcHost)
        {
            foreach (var hostAdapter in canonicalFcHost.Adapters)
            {
                UnexportLUNSnapshot(lunSnapshotId, hostAdapter.PortWWN);
            }
        }

        public IStorageiSCSISnapshotExport ExportLUNSnapshot(string snapshotId, string lunId, IISCSIHost iscsiHost)
        {
            string lunSnapshotId = BuildLUNSnapshotId(snapshotId, lunId);
            return ExportLUNSnapshot(lunSnapshotId, iscsiHost, true, true);
        }
        public IStorageiSCSISnapshotExport ExportLUNSnapshot(string snapshotId, IISCSIHost iscsiHost, bool readOnly, bool isProxyHost)
        {
            var host = RegisterIScsiHost(iscsiHost, isProxyHost);
            var data = new List<CiSCSIExport>();
            LogicalDiskData logicalDisk;
            var virtualDisk = GetSnapshotVirtualAndLogicalDisks(snapshotId, out logicalDisk);

            // find target ports owned by same server
            var targetPorts =
                mPorts.Values.ToList()
                    .Where(
                        p =>
                            p.PortType == ScsiPortType.iScsi && (p is ServeriScsiPortData) &&
                            (p.HostId == virtualDisk.FirstHostId) &&
                            ((p as ServerScsiPortData).ServerPortProperties.Role & PortRole.Frontend) != 0);
            var initiatorPorts =
                mPorts.Values.ToList()
                    .Where(
                        p =>
                            p.PortType == ScsiPortType.iScsi && !(p is ServerScsiPortData) && // strictly initiator and our host IQN
                            ((string.Compare(p.PortName, iscsiHost.IQN, StringComparison.CurrentCultureIgnoreCase) == 0) || (string.Compare(p.Id, iscsiHost.IQN, StringComparison.CurrentCultureIgnoreCase) == 0)));
            // Targets are the frontend iSCSI ports of the VD's first host. Initiators are
            // non-server iSCSI ports whose name or id equals the IQN. Every combination is
            // exported, e.g. 2 targets × 1 initiator = 2 mappings.
            var portPairs = new List<Tuple<ServerScsiPortData, ScsiPortData>>();

            foreach (var targetPort in targetPorts)
            {
                foreach (var initiatorPort in initiatorPorts)
                {
                    portPairs.Add(new Tuple<ServerScsiPortData, ScsiPortData>(targetPort as ServerScsiPortData, initiatorPort));
                }
            }
           
            // The LD filled by GetSnapshotVirtualAndLogicalDisks is the one that existing VLUNs
            // are matched against.
            var exports = ExportGenericSnapshot(portPairs, host, virtualDisk, logicalDisk, readOnly, false, null);
            foreach (var export in exports)
                data.Add(new CiSCSIExport(export));
            return new CStorageiSCSISnapshotExport(data.ToArray(), virtualDisk.ScsiDeviceId.ScsiDeviceIdToString());
        }

        /// <summary>
        /// For each port pair, an existing VLUN for this LD on the pair's VTD is reused; otherwise
        /// the VD is served, with a chosen LUN number only when occupiedLunNumbers is given. Each
        /// pair gets up to 5 attempts, 5 s apart, with a mapping refresh in between, and errors are
        /// rethrown only on the last attempt.
        /// </summary>
        private List<GenericExport> ExportGenericSnapshot(List<Tuple<ServerScsiPortData, ScsiPortData>> portPairs, HostData hostData, VirtualDiskData virtualDisk, LogicalDiskData logicalDisk, bool readOnly, bool isFC, IEnumerable<int> occupiedLunNumbers)
        {
            string errorMessage;
            var exports = new List<GenericExport>();
            foreach (var portPair in portPairs)
            {
                // The counter is decremented before the body, so the fifth attempt runs with 0,
                // which is the value the catch blocks test.
                int retryCount = 5;
                int sleepInMs = LoopbackReadyRetry;
                while (retryCount-- > 0)
                {
                    var targetPort = portPair.Item1;
                    var initiatorPort = portPair.Item2;
                    List<VirtualLogicalUnitData> result = null;

                    var vtd = mVirtualTargetDevices.Values.FirstOrDefault(p => p.InitiatorPortId == initiatorPort.Id && p.TargetPortId == targetPort.Id);
                    if (vtd != null) // export may already exist, find it 
                    {
                        var vlun = mVirtualLogicalUnits.Values.FirstOrDefault(p => p.LogicalDiskId == logicalDisk.Id && p.VirtualTargetDeviceId == vtd.Id);
                        if (vlun != null)
                        {
                            mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Export already exists between '{0}' and '{1}'", targetPort.Alias, initiatorPort.Alias);
                            result = new List<VirtualLogicalUnitData>();
                            result.Add(vlun);
                        }
                    }

                    try
                    {
                        if (result == null)
                        {
                            if (occupiedLunNumbers == null)
                                result = mRestClient.ServeVirtualDiskToHost(virtualDisk, targetPort.Id, initiatorPort.Id, out errorMessage);
                            else
                            {
                                var unusedLUN = GetUnusedLun(targetPort.Id, initiatorPort.Id, occupiedLunNumbers); // no self-sync between foo and unexport, could be another callthat uses occupied list that we calculated but were not served yet
                                if (unusedLUN == -1)
                                    errorMessage = "No lun number available for target " + targetPort.PortName + " and initiator " + initiatorPort.PortName;
                                else
                                {
                                    result = mRestClient.ServeVirtualDiskToHost(virtualDisk, targetPort.Id, initiatorPort.Id, (ulong)unusedLUN, out errorMessage);
                                }

                            }
                            if (!string.IsNullOrEmpty(errorMessage) || result == null || result.Count == 0)
                                throw new CStorageException("Failed to export LUN {0} to host {1}, error {2}", virtualDisk.Alias, hostData.HostName, errorMessage);
                            // Only the first VLUN returned is switched to read-only.
                            if (readOnly)
                            {
                                var vlun = result[0];
                                vlun = mRestClient.SetMappingPreferences(vlun.Id, LogicalUnitAccess.ReadOnly, vlun.Preferred, out errorMessage);
                                if (vlun == null)
                                    throw new CStorageException("Failed to Export LUN snaphot {0}, unable to set readonly.", virtualDisk.Alias);
                            }
                        }

                        if (result != null && result.Count > 0)
                        {
                            if (isFC)
                            {
                                var serverFcPortData = targetPort as ServerFcPortData;
                                exports.Add(new GenericExport(serverFcPortData.CurrentConfigInfo.NodeName.ToString(), targetPort.PortName, (int) result[0].Lun.Quad));
                            }
                            else
                            {
                                var serveriScsiPortData = targetPort as ServeriScsiPortData;
                                // having an array here does not seem to have any effect to the hosts that already connect to different path
                                if (!serveriScsiPortData.PortConfigInfo.PortalsConfig.IsNullOrEmpty()) // a port without portals is served but not listed
                                    exports.Add(new GenericExport(serveriScsiPortData.PortConfigInfo.PortalsConfig[0].Address, targetPort.PortName, (int) result[0].Lun.Quad));
                            }
                            UpdateNewMapping(result, hostData.Id, virtualDisk.Id);
                        }

                        // we have uplaoded the mapping so don't retry
                        retryCount = 0;
                    }
                    catch (CStorageException)
                    {
                        if (retryCount == 0) throw;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount == 0)
                            throw new CStorageException("Failed to export LUN {0} to host {1}, exception error {2}", virtualDisk.Alias, hostData.HostName, ex.Message);
                    }

                    // wait and refresh the mappings before retrying
                    if (retryCount > 0)
                    {
                        System.Threading.Thread.Sleep(sleepInMs);
                        UpdateMappingsFromRest();
                    }
                }
            }

            // A final refresh so the cache holds the VLUNs and VTDs the server actually created.
            UpdateMappingsFromRest();
            return exports;
        }

        public void UnexportLUNSnapshot(string snapshotId, string lunId, IISCSIHost iscsiHost)
        {
            var lunSnapshotId = BuildLUNSnapshotId(snapshotId, lunId);
            UnexportLUNSnapshot(lunSnapshotId, iscsiHost);
        }

        /// <summary>
        /// Export a snapshot to a Fibre Channel host.
        /// </summary>
        /// <param name="snapshotId"></param>
        /// <param name="fcHost"></param>
        /// <returns></returns>
        private CStorageFibreChannelSnapshotExport ExportLUNSnapshot(string snapshotId, IFibreChannelHost fcHost, bool readOnly,IEnumerable<int> occupiedLunNumbers)
        {
            // find the host
            var data = new List<CFCExport>();
            // The FC host must already be registered. Cables are matched from either end, and the
            // far end counts only if it is a server FC port owned by the server of the snapshot's
            // LD. An adapter with no known port is logged and skipped; no pairs at all gives an
            // empty export list.
            var clientHostData = FindFcHost(fcHost);
            if (clientHostData == null)
            {
                throw new CStorageException("EvveVex: Failed to Export LUN snaphot (Fc) there is no host with Port WWN {0}.", fcHost != null ? fcHost.Adapters[0].PortWWN : null);
            }
            // get the SCSI device ID
            LogicalDiskData logicalDisk;
            var virtualDisk = GetSnapshotVirtualAndLogicalDisks(snapshotId, out logicalDisk);
            var portPairs = new List<Tuple<ServerScsiPortData, ScsiPortData>>();
            foreach (var hostAdapter in fcHost.Adapters)
            {
                try
                {
                    // find our Fc adapter by PWWN
                    var initiatorPort = mPorts.Values.FirstOrDefault(p => p is FcPortData && string.Compare(p.PortName, hostAdapter.PortWWN, StringComparison.CurrentCultureIgnoreCase) == 0) as FcPortData;
                    if (initiatorPort == null)
                    {
                        mLogger.Warning("{0}ExportLunSnapshot cannot find Fc host adapter {1}", CRESTClient.EvveVexMessagePrefix, hostAdapter.PortWWN);
                        continue;

                    }
                    // find all frontend fabric ports of the server holding the logical disk
                    var cablesConnectedToAdapter = mPortConnections.Values.Where(p => p.PortAId == initiatorPort.Id || p.PortBId == initiatorPort.Id).ToList();
                    foreach (var cablesConnectedToAdapterItem in cablesConnectedToAdapter)
                    {
                        var port = (cablesConnectedToAdapterItem.PortAId == initiatorPort.Id) ? cablesConnectedToAdapterItem.PortBId : cablesConnectedToAdapterItem.PortAId;
                        ScsiPortData targetPort; // if someone deleted our exports recently we are kind of out of luck
                        if (port != null && mPorts.TryGetValue(port.ToUpper(CultureInfo.CurrentCulture), out targetPort) && targetPort is ServerFcPortData && targetPort.HostId == logicalDisk.ServerHostId)
                            // becomes true if the vd migrated
                            portPairs.Add(new Tuple<ServerScsiPortData, ScsiPortData>(targetPort as ServerScsiPortData, initiatorPort));
                    }
                }
                catch (Exception ex)
                {
                    throw new CStorageException(CRESTClient.EvveVexMessagePrefix +"Failed to Export LUN snaphot {0}, adapter {1}, error: {2}.", virtualDisk.Alias, hostAdapter.PortWWN, ex.Message);
                }
            }

            var exports = ExportGenericSnapshot(portPairs, clientHostData, virtualDisk, logicalDisk, readOnly, true, occupiedLunNumbers);
            foreach (var export in exports)
                data.Add(new CFCExport(export));
            return new CStorageFibreChannelSnapshotExport(data.ToArray(), virtualDisk.ScsiDeviceId.ScsiDeviceIdToString());
        }

        public IStorageFibreChannelSnapshotExport ExportLUNSnapshot(string snapshotId, string lunId, IFibreChannelHost fcHost,  IEnumerable<int> occupiedLunNumbers)
        {
            var canonicalFcHost = CanonizeFcHost(fcHost);
            var lunSnapshotId = BuildLUNSnapshotId(snapshotId, lunId);
            return ConvertReturnWwnsToColon(ExportLUNSnapshot(lunSnapshotId, canonicalFcHost,  true, occupiedLunNumbers));
        }


        public void UnexportLUNSnapshot(string snapshotId, string lunId, IFibreChannelHost fcHost)
        {
            var canonicalFcHost = CanonizeFcHost(fcHost);
            var lunSnapshotId = BuildLUNSnapshotId(snapshotId, lunId);
            UnexportFcSnapshot(lunSnapshotId, canonicalFcHost);
        }

        public CLUNClone CreateLUNSnapshotClone(string lunId, string snapshotId)
        {
            // extract the LD from snapshotID -> same VD -> maxdisk pool -> new VD on the current server.Id off this VD in the same pool, do PT of the backup side, expose that to veeam until the lunclone is deleted
            VirtualDiskData virtualDisk;
            ServerHostData server;
            EvveVexDiskData evveVexDisk;
            var sourcelun = Instance.GetLUN(lunId);
            // The InvariantCulture date text has 19 characters ("MM/dd/yyyy HH:mm:ss"), so length
            // = 19 + 10 + 2 = 31, and the source name is cut to the name limit minus 31. Clone
            // names therefore contain '/' and ':'.
            var dateSuffix = DateTime.Now.ToString(CultureInfo.InvariantCulture) ?? "";
            var sourceName = sourcelun.Name;
            var length = dateSuffix.Length + mVeeamClonePrefix.Length + 2; // 2 dashes
            // restorving Veeam backup from backup replicates runs into 63 name limit. Truncate name.
            if (length + sourceName.Length > CRESTClient.EvveVexMaxObjectNameLength)
                sourceName = sourceName.SafeSubstring(0, CRESTClient.EvveVexMaxObjectNameLength-length);
            var cloneName = "VeeamClone-" + sourceName + "-" + DateTime.Now.ToString(CultureInfo.InvariantCulture);
            // Names have one-second resolution. A clash with a cached clone is resolved by waiting
            // one second and rebuilding the name once.
            if (mVeeamLunClones.Values.Any(p => string.Compare(p.Name, cloneName, StringComparison.CurrentCultureIgnoreCase) == 0))
            {
                System.Threading.Thread.Sleep(1000);
                cloneName = "VeeamClone-" + sourceName + "-" + DateTime.Now.ToString(CultureInfo.InvariantCulture);
            }
            string errorMessage;
            SnapshotData snapshotData;
            if (!mSnapshots.TryGetValue(snapshotId, out snapshotData))
            {
                throw new CStorageException("snapshot '{0}' not found.", snapshotId);
            }
            LogicalDiskData logicalDiskData;
            if (!mLogicalDisks.TryGetValue(snapshotData.DestinationLogicalDiskId, out logicalDiskData))
            {
                throw new CStorageException("snapshot LD '{0}' of snapshot '{1}' not found.", snapshotData.DestinationLogicalDiskId, snapshotId);
            }
            if (!mVirtualDisks.TryGetValue(logicalDiskData.VirtualDiskId, out virtualDisk))
            {
                throw new CStorageException("Virtual Disk ID '{0}' of snapshot '{1}' not found.", logicalDiskData.VirtualDiskId, snapshotId);
            }
            if (!mServers.TryGetValue(logicalDiskData.ServerHostId, out server))
            {
                throw new CStorageException("Server ID '{0}' of snapshot '{1}' not found.", logicalDiskData.ServerHostId, snapshotId);
            }
            // one for the snapshot we just exposed, one for the previous clone
            var loopbackVDs = mPhysicalDiskData.Values.Where(p => p is EvveVexDiskData && ((EvveVexDiskData)p).VirtualDiskId == virtualDisk.Id && p.HostId == server.Id).ToList();
            // A physical disk for the snapshot VD on this server means the loopback is already
            // served and does not need serving again.
            if (loopbackVDs.Any())
                // may be null for passthrough
                evveVexDisk = loopbackVDs.First() as EvveVexDiskData;
            else
            {
                // we have to export the disk to make a pt
                ServeVirtualDisk(virtualDisk, server);
                // update physical disks - need to know the scsi id
                var loopbackExportedVDs = new List<PhysicalDiskData>();
                // Loopback wait: the first poll comes after 10 s and the rest every 5 s; a
                // DiskIndex of -1 means the disk is still loading. The timeout test runs after
                // each poll, so starting from 120 it gives up after 122 polls (about 10 + 121 × 5
                // ≈ 615 s) and unserves the loopback before throwing.
                int retryCount = RetryTimeoutCount;
                int sleepInMs = LoopbackReadyInitialDelay;
                // find our clone, we should have been populated 
                while (!loopbackExportedVDs.Any())
                {
                    System.Threading.Thread.Sleep(sleepInMs);
                    sleepInMs = LoopbackReadyRetry;
                    // since we have serverd the virtual disk, the physical disk data should be updated in some time
                    UpdatePhysicalDisksFromRest();
                    loopbackExportedVDs = mPhysicalDiskData.Values.Where(p => p is EvveVexDiskData && ((EvveVexDiskData)p).VirtualDiskId == virtualDisk.Id && p.DiskIndex != -1).ToList(); // -1 means still loading
                    if (retryCount-- < 0)
                    {
                        UnserveFromHost(virtualDisk, server);
                        throw new CStorageException("Unable to create clone of snapshot '{0}': Create loopback failed.", snapshotId);
                    }
                }
                evveVexDisk = loopbackExportedVDs.FirstOrDefault() as EvveVexDiskData;
            }
            if (evveVexDisk == null)
                throw new CStorageException("Unable to create clone of snapshot '{0}': PT logical disk not found (internal error).", snapshotId);
            // is the pt there already?
            // find the pt
            var passthroughLDs = mLogicalDisks.Values.Where(p => p is PassThroughLogicalDiskData && ((PassThroughLogicalDiskData)p).PhysicalDiskId == evveVexDisk.Id).ToList();
            // PTVD is set both when an existing passthrough VD is reused and when one is created;
            // the catch below deletes it only when it was created here.
            VirtualDiskData PTVD = null;
            CLUNClone lunClone = null;
            try
            {
                if (passthroughLDs.Any())
                {
                    if (!mVirtualDisks.TryGetValue(passthroughLDs.First().VirtualDiskId, out PTVD))
                    {
                        throw new CStorageException("Unable to create clone of snapshot '{0}': PT logical disk exists without VD (internal error).", snapshotId);
                    }
                }
                else
                {
                    // create pt and link to broken pair for stackability
                    PTVD = mRestClient.CreateLinearPassthroughVirtualDisk("VeeamClone PT " + DateTime.Now.ToString(CultureInfo.InvariantCulture), "Passthrough of " + snapshotData.Caption + " for VEEAM clone", evveVexDisk, out errorMessage);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        throw new CStorageException("Unable to create clone of snapshot '{0}': Create passthrough VD failed, error: {1}.", snapshotId, errorMessage);
                    }

                    if (!mVirtualDisks.ContainsKey(PTVD.Id))
                        mVirtualDisks.Add(PTVD.Id, PTVD);
                }

                // create the snapsht of the pt
                SnapshotData cloneSnapshot;
                // cloneVD is PT of backup vd!!! the snapshot info is cached
                CreateSnapshot(PTVD.Id, cloneName, "Clone of VEEAM snapshot " + snapshotData.Caption, out cloneSnapshot);

                // The clone is a snapshot of the passthrough VD. Its VD is what the host sees, and
                // the CLUNClone links it back to the original LUN and snapshot.
                LogicalDiskData cloneSnapshotLD;
                if (!mLogicalDisks.TryGetValue(cloneSnapshot.DestinationLogicalDiskId, out cloneSnapshotLD))
                {
                    throw new CStorageException("Unable to create clone of snapshot '{0}': Create snapshot of passthrough VD failed, internal error 1.", snapshotId);
                }
                VirtualDiskData cloneSnapshotVD;
                if (!mVirtualDisks.TryGetValue(cloneSnapshotLD.VirtualDiskId, out cloneSnapshotVD))
                {
                    throw new CStorageException("Unable to create clone of snapshot '{0}': Create snapshot of passthrough VD failed, internal error 2.", snapshotId);
                }
                // since we don't delete these VDs create these and store for later defloating.
                lunClone = new CLUNClone(cloneName, cloneSnapshot.Id, cloneSnapshotVD.ScsiDeviceId.ScsiDeviceIdToString(), lunId, snapshotId);
                mVeeamLunClones.Add(lunClone.Id, lunClone);
            }
            catch (CStorageException) // all cases
            {
                // On a CStorageException, the passthrough VD and the loopback made by this call
                // are removed; ones that already existed stay for the clones that use them. Other
                // exception types pass through without this cleanup.
                if (PTVD != null && !passthroughLDs.Any())
                    DeleteVirtualDisk(PTVD);
                if (!loopbackVDs.Any())
                    UnserveFromHost(virtualDisk, server); // physical disk exists only is served
                throw;
            }
      
            // LUN snapshots share Logical disk IDs with LUN clones, but we shouldn't need them anywhere ouside within UnexportLUNSnaphotClones
            return lunClone;
        }

        /// <summary>
        /// Derived only from cached frontend server ports.
        /// </summary>
        public EStorageProtocols GetSupportedProtocols()
        {
            var supportedProtocols = (EStorageProtocols)0;
            bool foundiSCSI = false;
            bool foundFC = false;

            foreach (var port in mPorts.Values)
            {
                if (port is ServerScsiPortData)
                {
                    var sPort = port as ServerScsiPortData;
                    if ((sPort.ServerPortProperties.Role & PortRole.Frontend) != 0)
                    {
                        if (sPort is ServeriScsiPortData) foundiSCSI = true;
                        if (sPort is ServerFcPortData) foundFC = true;

                    }
                }
            }
            if (foundiSCSI) supportedProtocols = supportedProtocols | EStorageProtocols.iSCSI;
            if (foundFC) supportedProtocols = supportedProtocols | EStorageProtocols.FC;
            return supportedProtocols;

        }

        /// <summary>
        /// Could be LUN snaphot clone or a production snaphot (a.k.a. application snapshot). They are both represented as VirtualDiskData
        /// </summary>
        /// <param name="lunCloneId"></param>
        /// <returns></returns>
        public CLUNClone GetLUNSnapshotClone(string lunCloneId)
        {
            // Clones exist only in mVeeamLunClones, which PopulateVeeam rebuilds.
            PopulateVeeam();
            UpdatePortsFromRest(); // does prepare for iSCSI or CDP
            if (!mVeeamLunClones.ContainsKey(lunCloneId))
            {
                throw new CStorageException("LUN clone '{0}' not found.", lunCloneId);
            }
            return mVeeamLunClones[lunCloneId];
        }

        /// <summary>
        /// The clone id is a snapshot id whose source LD is the passthrough. cloneSourceVD is the
        /// VD that passthrough loops back to, and sourceCDPBackupVD is the passthrough's own VD. If
        /// either fails ownership, nothing is deleted.
        /// </summary>
        public void DeleteLUNSnapshotClone(string lunCloneId)
        {
            SnapshotData snapshot;
            if (!mSnapshots.TryGetValue(lunCloneId, out snapshot))
            {
                throw new CStorageException("LUN clone '{0}' not found in mSnapshots.", lunCloneId);
            }
            var cloneSourceVD = GetCloneSourceVD(snapshot);
            LogicalDiskData sourceCDPBackupLD;
            if (!mLogicalDisks.TryGetValue(snapshot.SourceLogicalDiskId, out sourceCDPBackupLD))
            {
                throw new CStorageException("Failed to delete LUN clone, Internal Error: LD Id {0} not found.", snapshot.SourceLogicalDiskId);
            }
            VirtualDiskData sourceCDPBackupVD;
            if (!mVirtualDisks.TryGetValue(sourceCDPBackupLD.VirtualDiskId, out sourceCDPBackupVD))
            {
                throw new CStorageException("Failed to delete LUN clone, Internal Error: VD Id {0} not found.", sourceCDPBackupLD.VirtualDiskId);
            }
            // in case permission were changed since, exit gracefully, can't do anythig
            if (!CheckOwnership(cloneSourceVD.Id) || !CheckOwnership(sourceCDPBackupVD.Id))
                return;
            DeleteLUNCloneSnapshot(lunCloneId);
            DeleteClone(sourceCDPBackupVD, cloneSourceVD, lunCloneId); // virtual disk of the backup side of pair with newest crash point and hence also its children lun clones
        }

        /// <summary>
        /// sourceVirtualDisk must have exactly one LD on its first host, and that LD must be a
        /// passthrough. The passthrough VD is deleted, and the loopback unserved, only when no
        /// snapshot uses the passthrough as its source any more, so it outlives every clone taken
        /// from it.
        /// </summary>
        private void DeleteClone(VirtualDiskData sourceVirtualDisk, VirtualDiskData cloneVD, string recentlyDeletedSnapshotId = "")
        {
            var ldsOfCDPBackupVD = mLogicalDisks.Values.Where(p => p.VirtualDiskId == sourceVirtualDisk.Id && p.ServerHostId == sourceVirtualDisk.FirstHostId).ToList();
            if (ldsOfCDPBackupVD.Count() != 1)
            {
                throw new CStorageException("Failed to delete LUN clone, sourceLD of VD {0} not found (internal error).", sourceVirtualDisk.Alias);
            }
            if (!(ldsOfCDPBackupVD.First() is PassThroughLogicalDiskData))
            {
                throw new CStorageException("Failed to delete LUN clone, sourceLD of VD {0} not passthrough (internal error).", sourceVirtualDisk.Alias);
            }
            var ptDisk = ldsOfCDPBackupVD.First() as PassThroughLogicalDiskData;
            VirtualDiskData sourcePTVD;
            if (!mVirtualDisks.TryGetValue(ptDisk.VirtualDiskId, out sourcePTVD))
            {
                throw new CStorageException("Failed to delete LUN clone, sourceLD of VD {0} not found (internal error).", sourceVirtualDisk.Alias);
            }

            // wait until the recently deleted snapshot is no longer returned
            UpdateSnapshotsFromRest();
            // REST may still list a just-deleted snapshot. The loop waits up to 10 × 1 s for it to
            // vanish, otherwise the count below would keep the passthrough alive.
            if (!recentlyDeletedSnapshotId.IsNullOrEmpty())
            {
                for (var i = 1; i <= 10 && mSnapshots.ContainsKey(recentlyDeletedSnapshotId); i++)
                {
                    System.Threading.Thread.Sleep(1000);
                    mLogger.Message("RETRY {0} if deleted snapshots are also returned by REST call", i);
                    UpdateSnapshotsFromRest();
                }
            }

            // there are probably still some other LUN clone snapshots, we cannot delete pt and hence clear them all until the Veeam client restarts
            if (mSnapshots.Values.Where(p => p.SourceLogicalDiskId == ptDisk.Id).ToList().Count() == 0)
            {
                // no LUN exports
                DeleteVirtualDisk(sourceVirtualDisk);
                UnserveFromHost(cloneVD, mServers[cloneVD.FirstHostId]);
            }
        }

        /// <summary>
        /// Clones are exported read-write, and an unknown host is registered with the ESX
        /// description.
        /// </summary>
        public IStorageiSCSIExport[] ExportLUNSnapshotClone(string lunCloneId, IISCSIHost iscsiHost)
        {
            // read/write
            return ExportLUNSnapshot(lunCloneId, iscsiHost, false, false).Exports;
        }

        public void UnexportLUNSnapshotClone(string lunCloneId, IISCSIHost iscsiHost)
        {
            UnexportLUNSnapshot(lunCloneId, GetiSCSIHostId(iscsiHost));
        }

        /// <summary>
        /// Export a LUN snapshot clone to a Fibre Channel host.
        /// </summary>
        /// <param name="lunCloneId"></param>
        /// <param name="fcHost"></param>
        /// <returns></returns>
        public IStorageFibreChannelExport[] ExportLUNSnapshotClone(string lunCloneId, IFibreChannelHost fcHost)
        {
            // read / write  LUN clone snapshot
            if (FindFcHost(fcHost) == null)
            {
                throw new CStorageException("Failed to Export LUN snaphot clone (Fc) there is no host with Port WWN {0}.", fcHost != null ? fcHost.Adapters[0].PortWWN : null);
            }
            var canonicalFcHost = CanonizeFcHost(fcHost);
            return ConvertReturnWwnsToColon(ExportLUNSnapshot(lunCloneId, canonicalFcHost, false, null)).Exports;
        }

        public void UnexportLUNSnapshotClone(string lunCloneId, IFibreChannelHost fcHost)
        {
            var canonicalFcHost = CanonizeFcHost(fcHost);
            UnexportFcSnapshot(lunCloneId, canonicalFcHost);
        }


        public CSnapshot CreateVolumeSnapshot(string volumeId, string snapshotName, string snapshotDescription)
        {
            VirtualDiskData virtualDisk;
            if (!mVirtualDisks.TryGetValue(volumeId, out virtualDisk))
            {
                throw new CStorageException("CreateVolumeSnapshot: Volume '{0}' doesn't exist.", volumeId);
            }

            SnapshotData outSnapshot;
            CreateSnapshot(volumeId, snapshotName, snapshotDescription, out outSnapshot);
            var snapshot = new CSnapshot(outSnapshot, virtualDisk.Id, snapshotDescription);
            UpdateVirtualAndLogicalDisksFromRest();

            return snapshot;
        }
        public void DeleteVolumeSnapshot(string volumeId, string snapshotId)
        {
            VirtualDiskData virtualDisk;
            if (!mVirtualDisks.TryGetValue(volumeId, out virtualDisk))
            {
                throw new CStorageException("DeleteVolumeSnapshot: Volume '{0}' doesn't exist.", volumeId);
            }
            DeleteSnapshot(snapshotId);
        }

        /// <summary>
        /// Spaces and tabs are trimmed before the length check. Uniqueness is tested against every
        /// cached VD alias, case-insensitively, since snapshots are VDs too.
        /// </summary>
        public void ValidateSnapshotName(string volumeId, string snapshotName)
        {
            if (string.IsNullOrWhiteSpace(snapshotName))
            {
                // Display empty name error
                throw new CStorageException("Snapshot name cannot be blank.");
            }

            var snapshotNameStripped = snapshotName.Trim(new[] { ' ', '\t' });
            if (snapshotNameStripped.Length > CRESTClient.EvveVexMaxObjectNameLength)
            {
                // Display name too long error
                throw new CStorageException("Snapshot name '{0}' exceeds limit of {1} characters.", snapshotName, CRESTClient.EvveVexMaxObjectNameLength);
            }
            if (mVirtualDisks.Values.Any(p => string.Compare(p.Alias, snapshotNameStripped, StringComparison.CurrentCultureIgnoreCase) == 0))
            {
                // There already is a virtual disk with this name.
                throw new CStorageException("Name '{0}' is an existing snapshot or virtual disk name.", snapshotName);
            }
        }

        /// <summary>
        /// Uses the VD's first cached LD and does nothing when no VLUN on that LD maps to this
        /// host. After the REST unserve, it polls for up to about 60 s for the VLUN (same VTD and
        /// LUN) to vanish, then drops it and its export record from the cache regardless.
        /// </summary>
        private void UnserveFromHost(VirtualDiskData vd, HostData host)
        {
            string errorMessage;

            var ldisk = mLogicalDisks.Values.FirstOrDefault(p => p.VirtualDiskId == vd.Id);
            if (ldisk == null)
            {
                throw new CStorageException(CRESTClient.EvveVexMessagePrefix+ "Unable to Unexport disk '{0}' from host '{1}', internal error 1.", vd.Alias, host.Caption);
            }
            // Wait for the export to be unserved.
            var vlun = mVirtualLogicalUnits.Values.FirstOrDefault(p => p.LogicalDiskId == ldisk.Id && GetVlunHost(p)?.Id == host.Id);
            if (vlun == null)
                return;
            mRestClient.UnserveVirtualDiskFromHost(vd, host, out errorMessage);
            if (!string.IsNullOrEmpty(errorMessage))
            {
                throw new CStorageException(CRESTClient.EvveVexMessagePrefix + "Unable to unexport disk '{0}' from host '{1}', error: {2}.", vd.Alias, host.Caption, errorMessage);
            }
            var retryCount = RetryTimeoutCount;
            while (retryCount-- > 0)
            {
                UpdateMappingsFromRest();
                if (mVirtualLogicalUnits.Values.FirstOrDefault(p => p.VirtualTargetDeviceId == vlun.VirtualTargetDeviceId && p.Lun == vlun.Lun && GetVlunHost(p)?.Id == host.Id) == null)
                    break;
                System.Threading.Thread.Sleep(RetrySleep);
            }
            // unknown to Veeam
            if (mVirtualLogicalUnits.ContainsKey(vlun.Id))
                mVirtualLogicalUnits.Remove(vlun.Id);
            RemoveOccupiedLun(vd.Id, host.Id);
        }

        /// <summary>
        /// Does nothing when the VLUN's LD or VD is not cached.
        /// </summary>
        private void UnserveFromHost(VirtualLogicalUnitData vlun, ClientHostData host)
        {
            LogicalDiskData logicalDisk;
            if (!mLogicalDisks.TryGetValue(vlun.LogicalDiskId, out logicalDisk))
                return;
            VirtualDiskData virtualDisk;
            if (!mVirtualDisks.TryGetValue(logicalDisk.VirtualDiskId, out virtualDisk))
                return;
            UnserveFromHost(virtualDisk, host);
        }

        /// precondition: UpdateHostsFromRest(), UpdateVirtualAndLogicalDisksFromRest(), UpdateMappingsFromRest, and ConstructClientConnections has been called
        private void UnmapAndDeleteHost(ClientHostData host)
        {
            // The host is unregistered only when every VLUN mapped to it belongs to a VD that
            // passes ownership. A disk owned by another user keeps the host, although the other
            // mappings are still removed. Failures are logged and the sweep continues.
            string errorMessage;
            // Find the host to unmap.
            var virtualLogicalUnits = new List<VirtualLogicalUnitData>();
            foreach (var vLUN in mVirtualLogicalUnits.Values)
            {
                VirtualTargetDeviceData vtd;
                ScsiPortData port;
                // What is VTD? For IOModules it is the IOModule id, for initiator it is the initiator id
                if (mVirtualTargetDevices.TryGetValue(vLUN.VirtualTargetDeviceId, out vtd) && mPorts.TryGetValue(vtd.InitiatorPortId.ToUpper(CultureInfo.CurrentCulture), out port) && port.HostId == host.Id)
                    virtualLogicalUnits.Add(vLUN); // this is what we want
            }

            // preserve veeam-made snapshots and clones

            // The virtual disk may have multiple VLUNs, remove them all.
            var canContinue = true;
            foreach (var vLUN in virtualLogicalUnits)
            {
                var logicalDisk = mLogicalDisks[vLUN.LogicalDiskId];
                VirtualDiskData virtualDisk;
                if (mVirtualDisks.TryGetValue(logicalDisk.VirtualDiskId, out virtualDisk) && !CheckOwnership(virtualDisk.Id))
                    canContinue = false;
                else
                {
                    try
                    {
                        UnserveFromHost(vLUN, host);
                    }
                        /*
                         * The unserving process will typically fail on the first attempt to unserve a VDisk. The reason is, that the initiator will try to do a final write before disconnecting, but since the lun has been unexported, the request will fail. 
                         * The initiator will throw this dirty error to a incident log and windows event viewer. It will not throw any dirty prompt to the user.
                         * All the luns will be unexported eventually, and the initiator will log out from the server.
                         * There may also be some "over 60 seconds IO duration" warning present in the EvveVex Alert Log. This is not a big concern, but it will log the host again
                         */
                    catch (CStorageException ex) {
                        mLogger.Error(CRESTClient.EvveVexMessagePrefix + ex.Message);
                    } // Failed to unexport the volume. Continue on and unexport whatever we can.
                    catch (Exception ex)
                    {
                        mLogger.Error(CRESTClient.EvveVexMessagePrefix + "Failed to unserve snapshot {0}, error {1}", virtualDisk.Alias, ex.Message);
                    }
                }
            }

            if (canContinue)
            {
                // Unregister the host.
                try
                {
                    mRestClient.UnregisterHost(host.Id, out errorMessage);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        throw new CStorageException(CRESTClient.EvveVexMessagePrefix +"Unable to unregister host '{0}', error: {1}.", host.Caption, errorMessage);
                    }
                    if (mClients.ContainsKey(host.Id))
                        mClients.Remove(host.Id);
                }
                catch (CStorageException ex) {
                    mLogger.Error(CRESTClient.EvveVexMessagePrefix + ex.Message);
                } // Failed to unregister the host. Continue on.
                catch (Exception ex)
                {
                    mLogger.Error(CRESTClient.EvveVexMessagePrefix + "Failed to unregister host {0}, error {1}", host.HostName , ex.Message);
                }
            }
        }

        /// <summary>
        /// Only snapshots whose destination VD alias starts with "Veeam" and that pass ownership
        /// are touched. A VeeamClone source leads to clone deletion, and a VeeamBackup destination
        /// to a plain delete. Anything else, such as VeeamProduction, is unserved but kept. The
        /// loop iterates a copy because the deletions remove entries from mSnapshots.
        /// </summary>
        private void UnmapAndDeleteVeeamSnapshots()
        {
            // has been updated by UnmapAndDeleteHost
            // only delete our snapshots
            foreach (var snapshot in mSnapshots.Values.ToList())
            {
                LogicalDiskData destinationLD, sourceLD;
                if (!mLogicalDisks.TryGetValue(snapshot.DestinationLogicalDiskId, out destinationLD) || !mLogicalDisks.TryGetValue(snapshot.SourceLogicalDiskId, out sourceLD))
                    continue; // gone with a snapshot or clone deleted earlier in this sweep
                VirtualDiskData destinationVD;
                if (mVirtualDisks.TryGetValue(destinationLD.VirtualDiskId, out destinationVD) && CheckOwnership(destinationVD.Id))
                {
                    VirtualDiskData sourceVD;
                    if (!mVirtualDisks.TryGetValue(sourceLD.VirtualDiskId, out sourceVD)) // this may not exist for snapshots of CDP backup sides for image describing rollback points
                    {
                        // This throw is outside the try below, so it ends the whole sweep rather
                        // than only this snapshot.
                        throw new CStorageException("Source virtual disk for snapshot '{0}' does not exist.", destinationVD.Alias);
                    }
                    if (destinationVD.Alias.StartsWith(mVeeamString, StringComparison.CurrentCultureIgnoreCase))
                    {
                        try
                        {
                            UnServeSnapshot(snapshot);
                            if (sourceVD.Alias.StartsWith(mVeeamClonePrefix, StringComparison.CurrentCultureIgnoreCase)) // destination vd
                            {
                                mLogger.Message(CRESTClient.EvveVexMessagePrefix +"Deleting snapshot clone {0}", destinationVD.Alias);
                                DeleteLUNSnapshotClone(snapshot.Id);
                            }
                            if (destinationVD.Alias.StartsWith(mVeeamBackupPrefix, StringComparison.CurrentCultureIgnoreCase))
                            {
                                mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Deleting snapshot {0}", destinationVD.Alias);
                                DeleteSnapshot(snapshot.Id);
                            }
                        }
                        catch (CStorageException ex) {
                            mLogger.Error(CRESTClient.EvveVexMessagePrefix + ex.Message);
                        } // Failed to unexport the snapshot clone. Continue on and unexport and delete whatever we can.
                        catch(Exception ex)
                        {
                            mLogger.Error(CRESTClient.EvveVexMessagePrefix + "Failed to delete snapshot {0}, error {1}", destinationVD.Alias, ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unserves every mapping of the snapshot's destination LD to a client host; mappings to
        /// servers, such as loopbacks, are left alone.
        /// </summary>
        private void UnServeSnapshot(SnapshotData snapshot)
        {
            var vluns = mVirtualLogicalUnits.Values.Where(p => p.LogicalDiskId == snapshot.DestinationLogicalDiskId).ToList();
            foreach (var vLUN in vluns)
            {

                VirtualTargetDeviceData vtd;
                ScsiPortData port;
                ClientHostData host;
                if (mVirtualTargetDevices.TryGetValue(vLUN.VirtualTargetDeviceId, out vtd) && mPorts.TryGetValue(vtd.InitiatorPortId.ToUpper(CultureInfo.CurrentCulture), out port) && port.HostId != null && mClients.TryGetValue(port.HostId, out host))
                {
                    string hostDescription = "unknown";
                    LogicalDiskData ld;
                    if (mLogicalDisks.TryGetValue(snapshot.DestinationLogicalDiskId, out ld))
                    {
                        VirtualDiskData vd;
                        if (mVirtualDisks.TryGetValue(ld.VirtualDiskId, out vd))
                        {
                            hostDescription = vd.Alias;
                        }
                        mLogger.Message(CRESTClient.EvveVexMessagePrefix + "Unexporting snapshot {0} from host {1}", hostDescription, host.HostName);
                        UnserveFromHost(vLUN, host);

                    }
                }
            }
        }

        /// <summary>
        /// Picks VDs whose alias starts with VeeamClone, takes the LD on their first host and finds
        /// the VD it loops back to. A missing LD yields null from GetCloneVirtualDisk, and that VD
        /// is skipped.
        /// </summary>
        public void CleanupUnsnappedClones()
        {
            var veeamVds = mVirtualDisks.Values.Where(p => p.Alias.StartsWith(mVeeamClonePrefix, StringComparison.CurrentCultureIgnoreCase)).ToList();
            foreach (var virtualDisk in veeamVds)
            {
                // source disk for the mounted LUN clone
                var clonePtLd = mLogicalDisks.Values.FirstOrDefault(p => p.VirtualDiskId == virtualDisk.Id && p.ServerHostId == virtualDisk.FirstHostId);
                var cloneVd = GetCloneVirtualDisk(clonePtLd);
                // this may return null even if unwanted SANsymphony clone is present with another refresh
                if (cloneVd != null && CheckOwnership(cloneVd.Id))
                {
                    try
                    {
                        DeleteClone(virtualDisk, cloneVd);
                    }
                    catch (CStorageException ex)
                    {
                        mLogger.Error(CRESTClient.EvveVexMessagePrefix + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        mLogger.Error(CRESTClient.EvveVexMessagePrefix + "Failed to unserve snapshot {0}, error {1}", cloneVd.Alias, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Hosts are unmapped first so the snapshots lose their mappings and DeleteSnapshot's
        /// no-mapping check can pass; clones are handled last. This works on the cached state only,
        /// and nothing is refreshed here.
        /// </summary>
        public void DeleteTempStorageInfrastructure()
        {
            // Unmap all hosts and delete LUN snapshots.
            foreach (var host in mClients.Values.ToList().Where(p => p.Description == mProxyServerDescription || p.Description == mEsxServerDescription))
            {
                UnmapAndDeleteHost(host);
            }

            // need to delete veeam snapshots that has loaded CLUN but are not served to any host
            UnmapAndDeleteVeeamSnapshots();
            CleanupUnsnappedClones();
        }


        /// <summary>
        /// Returns the highest four-part ProductBuild, compared part by part, e.g. "15.0.1200.10"
        /// beats "15.0.1200.9". Builds without exactly four numeric parts are ignored; "Unknown
        /// Storage Version" is returned if none qualifies.
        /// </summary>
        public string GetStorageVersion()
        {
            var sansymphonyFriendlyVersion = "Unknown Storage Version";
            var sansymphonyMajorVersion = -1;
            int sansymphonyMinorVersion = -1;
            var sansymphonyBuildVersion = -1;
            var sansymphonyRevisonVersion = -1;

            // For each server, find the highest version and return that.
            foreach (var server in mServers.Values)
            {
                if (server.ProductBuild != null) // offline server, skip over them
                {
                    try
                    {
                        string[] components = server.ProductBuild.Split('.');

                        if (components.Length == 4)
                        {
                            var serverMajorVersion = Int32.Parse(components[0]);

                            var serverMinorVersion = Int32.Parse(components[1]);
                            var serverBuildVersion = Int32.Parse(components[2]);
                            var serverRevisionVersion = Int32.Parse(components[3]);
                            var returnVersion = false;

                            if (serverMajorVersion > sansymphonyMajorVersion)
                            {
                                returnVersion = true;
                            }
                            else if (serverMajorVersion == sansymphonyMajorVersion)
                            {
                                if (serverMinorVersion > sansymphonyMinorVersion)
                                {
                                    returnVersion = true;
                                }
                                else if (serverMinorVersion == sansymphonyMinorVersion)
                                {
                                    if (serverBuildVersion > sansymphonyBuildVersion)
                                    {
                                        returnVersion = true;
                                    }
                                    else if (serverBuildVersion == sansymphonyBuildVersion)
                                    {
                                        if (serverRevisionVersion > sansymphonyRevisonVersion)
                                        {
                                            returnVersion = true;
                                        }
                                    }
                                }
                            }

                            if (returnVersion)
                            {
                                sansymphonyMajorVersion = serverMajorVersion;
                                sansymphonyMinorVersion = serverMinorVersion;
                                sansymphonyBuildVersion = serverBuildVersion;
                                sansymphonyRevisonVersion = serverRevisionVersion;
                                sansymphonyFriendlyVersion = server.ProductBuild; // not used in any way, just informational
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // We want to ignore any servers that return bad version numbers.
                    }
                }
            }

            return sansymphonyFriendlyVersion;
        }

        public Version GetStorageMinVersion()
        {
            // The int.MaxValue sentinel surviving the loop means no server gave a usable four-part
            // build, so null is returned.
            var minVersion = new Version(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue);

            foreach (var server in mServers.Values)
            {
                if (server.ProductBuild != null) // offline server, skip over them
                {
                    try
                    {
                        string[] components = server.ProductBuild.Split('.');
                        if (components.Length == 4)
                        {
                            var serverMajorVersion = Int32.Parse(components[0]);
                            var serverMinorVersion = Int32.Parse(components[1]);
                            var serverBuildVersion = Int32.Parse(components[2]);
                            var serverRevisionVersion = Int32.Parse(components[3]);

                            var serverVersion = new Version(serverMajorVersion, serverMinorVersion, serverBuildVersion, serverRevisionVersion);

                            if (serverVersion < minVersion)
                            {
                                minVersion = serverVersion;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // We want to ignore any servers that return bad version numbers.
                    }
                }

            }

            if (minVersion.Major != int.MaxValue)
            {
                return minVersion;
            }
            return null;
        }


        private bool CanServerDetermineSnapshotPool()
        {
            try
            {
                // Only the third part of the lowest version is compared: "15.0.1600.0" gives true,
                // and one "15.0.1599.0" server makes it false. No usable version gives null, which
                // gives false.
                var storageVersion = GetStorageMinVersion();

                // The min version of EvveVex that the server picks the snapshot pool before the plugin.
                return storageVersion?.Build >= 1600;
            }
            catch
            {
                // In case the above code breaks.  The other behavior is the old behavior.
                return false;
            }
        }

        public string GetStorageName()
        {
            // mOurGroup comes from UpdateHostsFromRest and is null when no group is flagged as
            // ours.
            return mOurGroup.Alias;
        }
        #endregion
        #region static helpers

        /// <summary>
        /// Deletes every VLUN of the snapshot's LD whose VTD initiator port id equals portId,
        /// without checking the per-call error text. It then polls the mappings for up to about 60
        /// s until those (VTD, LUN) pairs are gone. RemoveOccupiedLun then drops the export record of
        /// the port's host once no mapping of the disk to that host is left.
        /// </summary>
        private void UnexportLUNSnapshot(string lunSnapshotId, string portId)
        {
            // don't use errorMessage since we populate mVLUNs ourselves
            string errorMessage;
            SnapshotData snapShotData;
            if (!mSnapshots.TryGetValue(lunSnapshotId, out snapShotData))
            {
                throw new CStorageException("Failed to find export for LUN '{0}'", lunSnapshotId);
            }
            LogicalDiskData logicalDiskData;
            if (!mLogicalDisks.TryGetValue(snapShotData.DestinationLogicalDiskId, out logicalDiskData))
            {
                throw new CStorageException("Failed to find export for LUN '{0}', Logical Disk not found (internal error)", lunSnapshotId);
            }
            VirtualDiskData virtualDiskData;
            if (!mVirtualDisks.TryGetValue(logicalDiskData.VirtualDiskId, out virtualDiskData))
            {
                throw new CStorageException("Failed to find export for LUN '{0}', Virtual Disk not found (internal error)", lunSnapshotId);
            }

            var lunAndTargetDevices = new List<Tuple<string, LUN>>();
            // Find the host to unmap.
            UpdateMappingsFromRest();
            foreach (var vlun in mVirtualLogicalUnits.Values)
            {
                if (vlun.LogicalDiskId == logicalDiskData.Id)
                {
                    // Find all the virtual target devices associated with the host adapter.
                    VirtualTargetDeviceData virtualTargetDeviceData;
                    if (mVirtualTargetDevices.TryGetValue(vlun.VirtualTargetDeviceId, out virtualTargetDeviceData))
                    {
                        if (string.Compare(virtualTargetDeviceData.InitiatorPortId, portId, StringComparison.CurrentCultureIgnoreCase) == 0)
                        {
                            mRestClient.DeleteVlun(vlun, out errorMessage);
                            lunAndTargetDevices.Add(new Tuple<string, LUN>(vlun.VirtualTargetDeviceId, vlun.Lun));
                        }
                    }
                }
            }

            var retryCount = RetryTimeoutCount;
            while (retryCount-- > 0)
            {
                UpdateMappingsFromRest();
                var allVLUNsRemoved = true;
                foreach (var lunTuple in lunAndTargetDevices)
                {
                    if (mVirtualLogicalUnits.Values.FirstOrDefault(p => p.VirtualTargetDeviceId == lunTuple.Item1 && p.Lun == lunTuple.Item2) != null)
                    {
                        allVLUNsRemoved = false;
                        break;
                    }
                }
                if (allVLUNsRemoved)
                    break;
                System.Threading.Thread.Sleep(RetrySleep);
            }

            // The host's export record goes with its last mapping of the disk; an FC host unexports
            // adapter by adapter.
            ScsiPortData initiatorPort;
            if (lunAndTargetDevices.Count > 0 && mPorts.TryGetValue(portId.ToUpper(CultureInfo.CurrentCulture), out initiatorPort) && initiatorPort.HostId != null
                && !mVirtualLogicalUnits.Values.Any(p => p.LogicalDiskId == logicalDiskData.Id && GetVlunHost(p)?.Id == initiatorPort.HostId))
                RemoveOccupiedLun(virtualDiskData.Id, initiatorPort.HostId);
        }

        private string GetiSCSIHostId(IISCSIHost iscsiHost)
        {
            return iscsiHost.IQN;
        }

        /// <summary>
        /// A client host is tried before a server; null is returned when the VTD or port is not
        /// cached or the port has no host.
        /// </summary>
        private HostData GetVlunHost(VirtualLogicalUnitData vlun)
        {
            VirtualTargetDeviceData virtualTargetDeviceData;
            if (!mVirtualTargetDevices.TryGetValue(vlun.VirtualTargetDeviceId, out virtualTargetDeviceData))
                return null;
            ScsiPortData portData;
            if (!mPorts.TryGetValue(virtualTargetDeviceData.InitiatorPortId.ToUpper(), out portData) || portData.HostId == null)
                return null;
            ClientHostData client;
            if (mClients.TryGetValue(portData.HostId, out client))
                return client;
            ServerHostData server;
            if (mServers.TryGetValue(portData.HostId, out server))
                return server;
            return null;
        }

        /// <summary>
        /// Colons become dashes, and a bare 16-digit WWN gets a dash after every two digits:
        /// "21000024ff4b1c2d" → "21-00-00-24-FF-4B-1C-2D". Null or empty gives "", and anything
        /// else is only upper-cased.
        /// </summary>
        private string GetCanonicalWWN(string wwn)
        {
            if (string.IsNullOrEmpty(wwn)) return "";
            var wwnTmp = wwn.Replace(":", "-"); // remove : introduced ny VAV Adapter, and veeam reuse the scsi port WWN set by REST
            if (!wwnTmp.Contains("-") && wwnTmp.Length == 16)
            {
                var dashedWwn = "";
                for (var i = 0; i < 8; i++)
                {
                    dashedWwn += wwnTmp.Substring(2 * i, 2);
                    if (i != 7) dashedWwn += "-";
                }

                wwnTmp = dashedWwn;
            }
            return wwnTmp.ToUpper(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// FC entry points canonicalise first so adapter WWNs compare equal to cached port names;
        /// the host name is upper-cased too.
        /// </summary>
        private IFibreChannelHost CanonizeFcHost(IFibreChannelHost fcHost)
        {
            var canonicalAdapterList = new List<CFCAdapter>();

            foreach (var adapter in fcHost.Adapters)
            {
                canonicalAdapterList.Add(new CFCAdapter(GetCanonicalWWN(adapter.NodeWWN), GetCanonicalWWN(adapter.PortWWN)));
            }
            // "-" are replaced by ":" outside for veeam restore
            var canonicalFcHost = new CVeeamFibreChannelHost(fcHost.Name.ToUpper(System.Globalization.CultureInfo.CurrentCulture), canonicalAdapterList.ToArray());
            return canonicalFcHost;
        }

        /// <summary>
        /// Returns the dash form to the caller with colons: "21-00-…" → "21:00:…". The LUN number
        /// and SCSI id are unchanged.
        /// </summary>
        private IStorageFibreChannelSnapshotExport ConvertReturnWwnsToColon(IStorageFibreChannelSnapshotExport snapshotExport)
        {
            var data = new List<CFCExport>();
            foreach (var export in snapshotExport.Exports)
            {
                data.Add(new CFCExport(export.NodeWWN.Replace("-", ":"), export.PortWWN.Replace("-", ":"), export.LUNNumber));
            }
            return new CStorageFibreChannelSnapshotExport(data.ToArray(), snapshotExport.SCSIUniqueId);
        }

        /// <summary>
        /// lunId is not used; a LUN snapshot id is the snapshot id.
        /// </summary>
        private string BuildLUNSnapshotId(string snapshotId, string lunId)
        {
            return string.Format("{0}", snapshotId);
        }

        /// <summary>
        /// Format: prefix-job-timestamp plus suffix, with spaces in the job name turned into
        /// underscores and a 24-character UTC timestamp. "VeeamBackup" with "My Job" gives 11 + 1 +
        /// 6 + 1 + 24 = 43 characters. The :u specifier has no effect because the argument is
        /// already a string.
        /// </summary>
        private string ConstructSnapshotName(string prefix, string backupJobName, string suffix)
        {
            return string.Format("{0}-{1}-{2:u}{3}", prefix, backupJobName.Replace(" ", "_"), DateTime.Now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fffZ"), suffix);
        }

        private string BuildSnapshotName(string prefix, string backupJobName)
        {
            string newSnapshotName;
            // VDs are refreshed so uniqueness is checked against current aliases. A name 5
            // characters over the limit drops 5 characters from the job name and is rebuilt; a
            // case-insensitive clash with any VD alias appends _1, _2 and so on.
            UpdateVirtualAndLogicalDisksFromRest();
            var suffix = "";
            var i = 1;
            while (true)
            {
                newSnapshotName = ConstructSnapshotName(prefix, backupJobName, suffix);
                if (newSnapshotName.Length > CRESTClient.EvveVexMaxObjectNameLength)
                {
                    // trim job name
                    var trimLength = newSnapshotName.Length - CRESTClient.EvveVexMaxObjectNameLength;
                    backupJobName = backupJobName.SafeSubstring(0, backupJobName.Length - trimLength);
                    continue;
                }
                // Is this snapshot name unique among VDs
                if (!mVirtualDisks.Values.Any(p => string.Compare(p.Alias, newSnapshotName, StringComparison.CurrentCultureIgnoreCase) == 0))
                {
                    break;
                }
                // Create potential snapshot name
                suffix = string.Format("_{0}", i++);
                if (newSnapshotName.Length + suffix.Length > CRESTClient.EvveVexMaxObjectNameLength)
                {
                    // trim job name
                    var trimLength = newSnapshotName.Length + suffix.Length - CRESTClient.EvveVexMaxObjectNameLength;
                    backupJobName = backupJobName.SafeSubstring(0, backupJobName.Length - trimLength);
                }
            }

            return newSnapshotName;
        }

        #endregion
    }
}

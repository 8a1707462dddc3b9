namespace EvveVex.Executive
{
    /// <summary>
	/// Describes executive status codes.
	/// </summary>
	public enum ExecutiveStatus
	{
		/// <summary>
		/// The status is unknown.
		/// </summary>
		Unknown						=	0,
		/// <summary>
		/// This operation is only for Unit Testing purposes.
		/// </summary>
		Test						=	1,
		/// <summary>
		/// Unhandled runtime error was encountered in the system.
		/// </summary>
		RuntimeError				=	2,
		/// <summary>
		/// The configuration on the system is invalid.
		/// </summary>
		ConfigurationError			=	3,
		/// <summary>
		/// The operation was not performed because the configuration is not in a synchronized state.
		/// </summary>
		ConfigNotSynchronized		=	4,
		/// <summary>
		/// EstablishPartnership failed while adding the Replication Partner Server.
		/// </summary>
		AddingReplicationParnerServer = 5,
		/// <summary>
		/// Trying to attach multiple servers with the same FQDN.
		/// </summary>
		AddingMultipleServers		=	6,
		/// <summary>
		/// Attach failed because a different server is not blank.
		/// </summary>
		AddingNonBlankServer		=	7,
		/// <summary>
		/// Attach failed because the other server is starting.
		/// </summary>
		AddingStartingServer		=	8,
		/// <summary>
		/// Attach failed because the other server is not running.
		/// </summary>
		CouldNotConnectToServer		=	9,
		/// <summary>
		/// The server is not online.
		/// </summary>
		ServerNotOnline				=	10,
		/// <summary>
		/// The node was not found.
		/// </summary>
		MissingNode					=	11,
		/// <summary>
		/// Object has been disposed.
		/// </summary>
		ObjectDisposed				=	12,
		/// <summary>
		/// Object does not exist.
		/// </summary>
		ObjectDoesNotExist			=	13,
		/// <summary>
		/// Object is not present - object is not bound to a server.
		/// </summary>
		ObjectNotPresent			=	14,
		/// <summary>
		/// The object is already present.
		/// Object cannot be added to a server because server already contains an object given the alias.
		/// </summary>
		ObjectPresent				=	15,
		/// <summary>
		/// Name is blank
		/// </summary>
		NameIsEmpty					=	16,
		/// <summary>
		/// Alias is blank
		/// </summary>
		AliasIsEmpty				=	17,
		/// <summary>
		/// Port with the same name already exists.
		/// </summary>
		PortNameExists				=	18,
		/// <summary>
		/// Machine with the name already exists.
		/// </summary>
		MachineNameExists			=	19,
		/// <summary>
		/// Cannot change roles of administrator or delete administrator.
		/// </summary>
		CantDeleteModifyAdmin		=	20,
		/// <summary>
		/// User with the name already exists.
		/// </summary>
		UserNameExists				=	21,
		/// <summary>
		/// User does not exist within EvveVex SAN Symphony.
		/// </summary>
		UserDoesNotExist			=	22,
		/// <summary>
		/// You cannot delete your own user account.
		/// </summary>
		UserCantDeleteSelf			=	23,
		/// <summary>
		/// Invalid user setting. At least one role must be assigned.
		/// </summary>
		RoleNotAssigned				=	24,
		/// <summary>
		/// Operation is not allowed on virtual disk.
		/// </summary>
		OperationNotAllowed			=	25,
		/// <summary>
		/// Inquiry Data field exceeds the 24 byte limitation.
		/// </summary>
		InquiryDataMaximumLenExceeded = 26,
		/// <summary>
		/// Port server or initiator cannot be created if the machine type does not match.
		/// </summary>
		InvalidPortType				=	27,
		/// <summary>
		/// Port is not in expected mode.
		/// </summary>
		InvalidPortMode				=	28,
		/// <summary>
		/// Cannot change port to have an incompatible role if there are existing mappings or snapshots.
		/// </summary>
		InvalidPortRoleWithMappings	=	29,
		/// <summary>
		/// Cannot change port to have an incompatible mode if there are existing mappings.
		/// </summary>
		InvalidPortModeWithMappings	=	30,
		/// <summary>
		/// Port to be bound must have a role to the machine.
		/// </summary>
		InvalidRoleBackendMappings	=	31,
		/// <summary>
		/// The specified size conflicts with sizes of other disks, or specified disk is too small to accommodate data.
		/// </summary>
		InvalidDiskSize				=	32,
		/// <summary>
		/// The sector size of the disks does not match. All disks in the system must report the same sector size.
		/// </summary>
		InvalidDiskSectorSize		=	33,
		/// <summary>
		/// The specified disk size is larger than what the disk can actually provide or what fits into the backend inside the system.
		/// </summary>
		DiskSizeExceeded			=	34,
		/// <summary>
		/// Invalid mask for captioning (disk caption).
		/// </summary>
		InvalidCaptionMask			=	35,
		/// <summary>
		/// Invalid connection string, can not read from XML file.
		/// </summary>
		InvalidConnectionString		=	36,
		/// <summary>
		/// Invalid format of an incident.
		/// </summary>
		InvalidIncidentFormat		=	37,
		/// <summary>
		/// Invalid hostname.
		/// </summary>
		InvalidHostName				=	38,
		/// <summary>
		/// Invalid machine in Nexus.
		/// </summary>
		InvalidMachineInNexus		=	39,
		/// <summary>
		/// Invalid virtual disk alias.
		/// </summary>
		InvalidVirtualDiskAlias		=	40,
		/// <summary>
		/// Invalid path. One or both of the specified initiator and target ports do not exist on specified machines.
		/// </summary>
		InvalidTargetMachineForPath	=	41,
		/// <summary>
		/// Invalid path. One or both of the specified initiator and target ports do not exist on specified machines.
		/// </summary>
		InvalidInitiatorMachineForPath = 42,
		/// <summary>
		/// Invalid data related to the machine in nexus.
		/// </summary>
		InvalidMachineNexus			=	43,
		/// <summary>
		/// Object or string cannot be null.
		/// </summary>
		NullArgument				=	44,
		/// <summary>
		/// Cannot add because port is already bound.
		/// </summary>
		PortAlreadyBound			=	45,
		/// <summary>
		/// Port is not bound to a machine.
		/// </summary>
		PortNotBoundToMachine		=	46,
		/// <summary>
		/// Port is used for mappings.
		/// </summary>
		PortUsedForMappings			=	47,
		/// <summary>
		/// Port cannot be added because the server has no ports.
		/// </summary>
		MachineHasNoPorts			=	48,
		/// <summary>
		/// Port not started.
		/// </summary>
		PortNotStarted				=	49,
		/// <summary>
		/// Cannot delete a machine with the type set to client, if virtual disks are being served to it.
		/// </summary>
		ClientCannotBeDeleted		=	50,
		/// <summary>
		/// Cannot change SCSI Device Id of disk because it is in replication.
		/// </summary>
		CantChangeScsiDeviceIdDiskInReplication = 51,
		/// <summary>
		/// Cannot change SCSI Device Id of disk because it is served.
		/// </summary>
		CantChangeScsiDeviceIdDiskMapped = 52,
		/// <summary>
		/// Invalid SCSI Device Id because it's more than 32 characters.
		/// </summary>
		CantChangeScsiDeviceIdInvalidId = 53,
		/// <summary>
		/// Cannot delete virtual disk if it has a protected mapping.
		/// </summary>
		CantDeleteProtectedDisk		=	54,
		/// <summary>
		/// Cannot resize a served disk if it has the same SCSI device identifier..
		/// </summary>
		CantResizeServedDisk		=	55,
		/// <summary>
		/// Cannot splitting a served disk.
		/// </summary>
		CantSplitServedDisk			=	56,
		/// <summary>
		/// Cannot split disk that is in replication. Delete the replication first.
		/// </summary>
		CantSplitDiskInReplication	=	57,
		/// <summary>
		/// Maximum amount of disk space you can reserve.
		/// </summary>
		CantReserveMoreThanDiskSize	=	58,
		/// <summary>
		/// You cannot re-size a virtual disk that cannot be resized.
		/// </summary>
		DiskNotResizable			=	59,
		/// <summary>
		/// Second port cannot be bound before first port.
		/// </summary>
		CantBindSecondBeforeFirst	=	60,
		/// <summary>
		/// Second port cannot be from the same machine as the first.
		/// </summary>
		CantBindSecondFromSameMachine = 61,
		/// <summary>
		/// You cannot bind to a port type Snapshot.
		/// </summary>
		CantBindToSnapshot			=	62,
		/// <summary>
		/// You cannot create a snapshot of a snapshot.
		/// </summary>
		CantCreateSnapshotOfSnapshot = 63,
		/// <summary>
		/// You can't remove more than one role from a user if user have Administrator role.
		/// </summary>
		CantRemoveSingleRoleFromUser = 64,
		/// <summary>
		/// Machine name exceeds 15 chars.
		/// </summary>
		MachineNameTooLong			=	65,

		/// <summary>
		/// Cannot resize, mount or bind snapshot disk to the source.
		/// </summary>
		VDiskMapped					= 66,
		/// <summary>
		/// Client already has a mapping to the specified virtual target port.  A client cannot see more than a single disk through a given virtual target port.
		/// </summary>
		LunExists					=	67,
		/// <summary>
		/// Logical Disk is not on the same server with the target port.
		/// </summary>
		LuDoesNotBelongToTarget		=	68,
		/// <summary>
		/// Cannot add serial device mapping because the physical port which is now being bound doesn't belong to VT server port.
		/// </summary>
		TargetDeviceDoesNotBelogToDomain = 69,
		/// <summary>
		/// Cannot replace log disk with its replacement.
		/// </summary>
		LogDiskCannotReplaceWithSame = 70,
		/// <summary>
		/// Log disk and mirror disk for that Nexus already mapped.
		/// </summary>
		LogDiskNexusAlreadyMapped	=	71,
		/// <summary>
		/// Log disk or log mirror disk mapping is not found for provided server and log disk ids.
		/// </summary>
		LogDiskNexusNotFound		=	72,
		/// <summary>
		/// Lun number must be in range 0-16382.
		/// </summary>
		InvalidLunNumber			=	73,
		/// <summary>
		/// Virtual disk with the alias already exists.
		/// </summary>
		VDiskAliasExists			=	74,
		/// <summary>
		/// Alias exceeds 80 bytes.
		/// </summary>
		AliasTooLong				=	75,
		/// <summary>
		/// Tag exceeds 256 bytes.
		/// </summary>
		TagTooLong					=	76,
		/// <summary>
		/// Name exceeds 44 bytes.
		/// </summary>
		NameTooLong					=	77,
		/// <summary>
		/// Description exceeds 1024 bytes.
		/// </summary>
		DescriptionTooLong			=	78,
		/// <summary>
		/// Port not bound to port group.
		/// </summary>
		PortNotBound				=	79,
		/// <summary>
		/// Target port on the server with the alias already exists.
		/// </summary>
		VirtualTargetExists			=	80,
		/// <summary>
		/// Logical disks are not built.
		/// </summary>
		VDiskNotBuilt				=	81,
		/// <summary>
		/// Logical disks are not mirrored.
		/// </summary>
		VDiskNonMirrored			=	82,
		/// <summary>
		/// Logical disks are not simple, mirrored or proxy.
		/// </summary>
		VDiskTypeInvalid			=	83,
		/// <summary>
		/// Cannot delete virtual disk when server is not available.
		/// </summary>
		VDiskCannotDeleteWhenServerNotAvailable = 84,
		/// <summary>
		/// Mapping cannot be created because ALUA supported option does not match with the server.
		/// </summary>
		CantServeALUASupportDiff	=	85,
		/// <summary>
		/// Mapping cannot be modified while disk is served as ALUA.
		/// </summary>
		CantChangeAluaDiskServed	=	86,
		/// <summary>
		/// Virtual disk already assigned to a virtual disk group.
		/// </summary>
		VDiskAlreadyInGroup			=	87,
		/// <summary>
		/// Virtual disk group with the same name already exists.
		/// </summary>
		VirtualDiskGroupExists		=	88,
		/// <summary>
		/// Virtual disk not a part of the group.
		/// </summary>
		VDiskNotInGroup				=	89,
		/// <summary>
		/// There is no free connection to server.
		/// </summary>
		NoFreeConnection			=	90,
		/// <summary>
		/// Physical port with such name already present in database.
		/// </summary>
		PhysicalPortNameExists		=	91,
		/// <summary>
		/// Port cannot be deleted if it is used for mapping.
		/// </summary>
		CantDeleteMappedPort		=	92,
		/// <summary>
		/// There are no connecitons available to do a port replacement.
		/// </summary>
		CantReplaceNoConnections	=	93,
		/// <summary>
		/// Cannot replace existing EvveVex Fibre Channel port with an iSCSI port because this would result in a single point of failure.
		/// </summary>
		CantReplaceRedundantWithiScsi = 94,
		/// <summary>
		/// Cannot map with an iSCSI to a client that is connected through a redundant Fibre Channel initiator port.  This would result in a single point of failure.
		/// </summary>
		CantMapRedundantiScsi		=	95,
		/// <summary>
		/// Operation is not implemented.
		/// </summary>
		NotImplemented				=	96,
		/// <summary>
		/// Unit testing mode is not enabled on this service.
		/// </summary>
		DiagnosticModeDisabled		=	97,
		/// <summary>
		/// Incorrect reference to an event.
		/// </summary>
		InvalidEvent = 98,
		/// <summary>
		/// Event manager is disabled.
		/// </summary>
		NoEventManager = 99,

		/// <summary>
		/// There was a problem activating the Fibre Channel and iSCSI Drivers.
		/// </summary>
		FailedToActivateDrivers		=	100,
		/// <summary>
		/// There was a problem starting the ExecutiveE service.
		/// </summary>
		FailedToStartExecutive		=	101,
		/// <summary>
		/// Timeout occurred while creating log disk.
		/// </summary>
		CreateLogDiskTimeout		=	102,

		/// <summary>
		/// Cannot create log disk because the partner disk is wrong disk number.
		/// </summary>
		LogDiskCreateFailedWrongDiskNumber = 103,
		/// <summary>
		/// Cannot create log disk due failing of log mirror disk creation.
		/// </summary>
		LogDiskCreateCallFailed		=	104,
		/// <summary>
		/// Not enough free space for log disk creation.
		/// </summary>
		LogDiskCreateFailedNoSpace	=	105,
		/// <summary>
		/// Cannot create log disk extent because its size is less than page size.
		/// </summary>
		LogDiskCreateFailedExtentTooSmall = 106,
		/// <summary>
		/// Extents count of log disk and log mirror disk must be equal.
		/// </summary>
		LogDiskCreateFailedMirrorsNotEqual = 107,
		/// <summary>
		/// Cannot create log disk from pool disk.
		/// </summary>
		LogDiskCreateFailedPoolDisk = 108,
		/// <summary>
		/// Sum of extents is less than log disk size.
		/// </summary>
		LogDiskCreateFailedSizeTooSmall = 109,
		/// <summary>
		/// Cannot create log disk from data[CORE] disk.
		/// </summary>
		LogDiskCreateFailedEvveVexDisk = 110,
		/// <summary>
		/// Cannot create log disk that resides in more than one virtual disk.
		/// </summary>
		LogDiskCantResideInMultipleVDsik = 111,
		/// <summary>
		/// Cannot create log disk because the log disk is not mirrored and cannot be bound.
		/// This may mean the disk was paused or broken.
		/// At this time, SANsymphony-V does not support the ability to migrate a mirrored disk to a simple disk or a proxy disk.
		/// </summary>
		LogDiskNotBound				=	112,
		/// <summary>
		/// Delete log disk failed.
		/// </summary>
		LogDiskDeleteFailed			=	113,
		/// <summary>
		/// Failed to complete the log disk configuration task of replacing, enabling or disabling.
		/// </summary>
		LogDiskConfigFailed			=	114,
		/// <summary>
		/// Trim log disk failed.
		/// </summary>
		LogDiskTrimFailed			=	115,
		/// <summary>
		/// Abort log disk trimming failed.
		/// </summary>
		LogDiskTrimAbortFailed		=	116,

		/// <summary>
		/// Pool cannot be deleted because there are existing disk logs. .
		/// </summary>
		CantDeletePoolWithLDisks	=	117,
		/// <summary>
		/// Cannot replace a log disk, if the host virtual disk of that log disk is not mirrored.
		/// </summary>
		CantReplaceLDiskInNonMirrored = 118,
		/// <summary>
		/// Replace a log disk, if the log disk is shared across servers.
		/// </summary>
		CantReplaceSharedLDisk		=	119,
		/// <summary>
		/// Cannot replace a log disk, if the log disk is a snapshot disk and currently served.
		/// </summary>
		CantReplaceLDiskWithServedSnapshot = 120,
		/// <summary>
		/// Cannot replace a log disk, if the log disk is a rollback disk and currently served.
		/// </summary>
		CantReplaceLDiskWithServedRollback = 121,

		/// <summary>
		/// Cannot create log disk because the extent sizes of log disk and log mirror disk is not equal.
		/// </summary>
		LogDiskCreateFailedSizeNotEqual = 122,
		/// <summary>
		/// Logical disk size is too small.
		/// </summary>
		LogicalDiskSizeTooSmall		=	123,
		/// <summary>
		/// Creating a snapshot of a shared virtual disk with different divisibles is not allowed.
		/// </summary>
		SharedVirtualDiskCantHaveDiffSnapshots = 124,
		/// <summary>
		/// The virtual disk was already assigned this role.
		/// </summary>
		VDiskRoleAlreadyAssigned	=	125,
		/// <summary>
		/// Proxy and backing disk view size differ.
		/// </summary>
		VDiskProxySizeDifferent		=	126,

		/// <summary>
		/// Unsupported replacement, no source port provided.
		/// </summary>
		CantReplaceNoSource			=	127,
		/// <summary>
		/// Unsupported replacement, no old disk is provided.
		/// </summary>
		CantReplaceNoDisk			=	128,
		/// <summary>
		/// Cannot replace disk with disk on a different server!
		/// </summary>
		CantReplaceDiskOnDiffServer	=	129,
		/// <summary>
		/// The disks are not same size.
		/// </summary>
		CantReplaceDiffSize			=	130,
		/// <summary>
		/// Cannot replace disk that is replicating, stop replicating first!
		/// </summary>
		CantReplaceLDiskInReplication = 131,
		/// <summary>
		/// There is no free space to reserve on this disk!
		/// </summary>
		CantReserveNoFreeSpace		=	132,
		/// <summary>
		/// Chunk allocation is not available..
		/// </summary>
		CantCreateNoFreeChunks		=	133,
		/// <summary>
		/// Unsupported operation (no source port provided).
		/// </summary>
		CantUnbindNoSource			=	134,
		/// <summary>
		/// Unsupported operation (first port provided).
		/// </summary>
		CantUnbindFirstDisk			=	135,
		/// <summary>
		/// Chunk allocation is not available.
		/// </summary>
		ChunkAllocationNotAvailable	=	136,
		/// <summary>
		/// Initiator and target port are not of same type.
		/// </summary>
		InitiatorTargetDiffType		=	137,
		/// <summary>
		/// Disk does not belong to server.
		/// </summary>
		DiskDoesNotBelongtoServer	=	138,
		/// <summary>
		/// Cannot add disk(s) to pool due to a storage provider error.
		/// </summary>
		CreatePoolFailed			=	139,
		/// <summary>
		/// Cannot add disk to the pool, max tier exceeded.
		/// </summary>
		PoolIncorrectMaxTierNumber	=	140,
		/// <summary>
		/// Cannot add disk to the pool, max tier number is too small.
		/// </summary>
		PoolMaxTierNumberTooSmall	=	141,
		/// <summary>
		/// Cannot add disk to the pool, incorrect tier reserved percentage.
		/// </summary>
		PoolIncorrectTierReservedPct = 142,
		/// <summary>
		/// The Pool feature is not available.
		/// </summary>
		PoolsNotAvailable			=	143,
		/// <summary>
		/// Disk pool with the alias already exists.
		/// </summary>
		PoolAliasExists				=	144,
		/// <summary>
		/// Cannot add disk to the pool, unknown error.
		/// </summary>
		PoolAddDiskError			=	145,
		/// <summary>
		/// Cannot add disk to the pool, incorrect disk tier.
		/// </summary>
		PoolCantAddDiskIncorrectTier = 146,
		/// <summary>
		/// Remove Pool Disk error.
		/// </summary>
		PoolRemoveDiskError			=	147,
		/// <summary>
		/// Import Pool error.
		/// </summary>
		PoolImportError				=	148,
		/// <summary>
		/// Create Pool error.
		/// </summary>
		PoolCreateError				=	149,
		/// <summary>
		/// Storage profile with such name already present in database.
		/// </summary>
		StorageProfileAliasExists	=	150,
		/// <summary>
		/// Cannot map: initiator isn't server.
		/// </summary>
		CantMapInitiatorNotServer	=	151,
		/// <summary>
		/// Mapping cannot be created because the disk is not bound.
		/// </summary>
		CantMapUnboundLogicalDisk	=	152,
		/// <summary>
		/// Physical Disk is not ready.
		/// </summary>
		DiskNotReady				=	153,
		/// <summary>
		/// Physical Disk is partitioned. Partitioned disks can be added to a disk pool if the 'Disable disk partition format check' property of the disk pool is set.
		/// </summary>
		DiskPartitioned				=	154,
		/// <summary>
		/// Physical Disk is connected to multiple server ports. Dual ported disks are not currently supported in a disk pool.
		/// </summary>
		DiskDualPorted				=	155,
		/// <summary>
		/// Physical Disk is connected to multiple server ports. Dual ported disks are not currently supported in a disk pool.
		/// </summary>
		PoolDualPorted				=	156,
		/// <summary>
		/// Physical Disk is served to server or is do not passthrough. Please remove disk from pool.
		/// </summary>
		DiskPassthrough				=	157,
		/// <summary>
		/// Physical Disk is too small. Please replace it with bigger one.
		/// </summary>
		DiskTooSmall				=	158,
		/// <summary>
		/// Disk is already pass through
		/// </summary>
		DiskAlreadyPassThrough		=	159,
		/// <summary>
		/// The pool to which the disk belongs does not allow the disk to be set to the pass through mode.
		/// </summary>
		DiskCantBeSetToPassThrough  =   160,
		/// <summary>
		/// Disk pool disk is not in sync (at least one changed block is not scheduled to be synced).
		/// Please try to replace the disk in minute or two.
		/// As alternative try to wait 10 minutes and make sure that no errors are recorded at the log files.
		/// </summary>
		PoolDiskNotInSync			=	161,
		/// <summary>
		/// Mapping failed: initiator isn't server.
		/// </summary>
		MappingFailedInitiatorNotServer = 162,
		/// <summary>
		/// Cannot delete Server port used for iSCSI/Fibre Channel connections.
		/// </summary>
		CantDeleteServerPort		=	163,
		/// <summary>
		/// Initiator port can only be in a RedundantFrontEnd mode.
		/// </summary>
		InitiatorPortModeInvalid	=	164,
		/// <summary>
		/// Target port can only be in a FrontEnd mode.
		/// </summary>
		TargetPortModeInvalid		=	165,
		/// <summary>
		/// There is no connection to the host. Please check the connection details.
		/// </summary>
		NoConnectionToHost			=	166,
		/// <summary>
		/// Changing type of access on mirror mapping is prohibited.
		/// </summary>
		CantChangeAccessOfMirrorMappings = 167,
		/// <summary>
		/// Changing type of access on system created mapping is prohibited.
		/// </summary>
		CantChangeAccessOfSystemCreatedMapping = 168,
		/// <summary>
		/// Attempting to login iSCSI initiator to target device but failed.
		/// </summary>
		CantLogin					=	169,
		/// <summary>
		/// Attempting to logout iSCSI initiator from target device but failed due to no active iSCSI session.
		/// </summary>
		CantLogout					=	170,
		/// <summary>
		/// Specified target portal does not exist on the Initiator Node.
		/// </summary>
		TargetPortalDoesNotExist	=	171,
		/// <summary>
		/// Specified iSNS server does not exist on the Initiator Node.
		/// </summary>
		iSnsServerDoesNotExist		=	172,
		/// <summary>
		/// Specified iSNS server already exists on the Initiator Node.
		/// </summary>
		iSnsServerAlreadyExists		=	173,
		/// <summary>
		/// Specified Initiator Node Name does not exist on the Initiator Node.
		/// </summary>
		InvalidInitiatorNodeName	=	174,
		/// <summary>
		/// Both remote username and password must be set to update the CHAP properties on the target.
		/// If current remote username and password do not have values assigned to them, an exception will be thrown.
		/// Another option is to set the Action Flags to CHAPOptions.None
		/// </summary>
		InvalidRemoteUsername		=	175,
		/// <summary>
		/// Both local username and password must be set to update the CHAP properties on the target.
		/// If current local username and password do not have values assigned to them, an exception will be thrown.
		/// Another option is to set the Action Flags to CHAPOptions.None
		/// </summary>
		InvalidLocalUsername		=	176,
		/// <summary>
		/// CHAP Secret must be a 12-16 characters.
		/// </summary>
		InvalidChapSecretLength		=	177,
		/// <summary>
		/// The CHAP Secret for Target and Initiator cannot be same.
		/// </summary>
		TargetInitiatorPasswordSame	=	178,
		/// <summary>
		/// The given iSCSI Name "" is invalid.
		/// </summary>
		InValidIScsiName			=	179,
		/// <summary>
		/// Busy session connection modes cannot be changed to or from Multiple.
		/// </summary>
		ConnectionModeNotSupported	=	180,
		/// <summary>
		/// Cannot change the connection mode on an established session.
		/// </summary>
		ConnectionModeNotSupportedAtDataRate = 181,
		/// <summary>
		/// Cannot create a data rate group for %1 %2 because the initiator node is not in use by any iSCSI sessions.
		/// </summary>
		DataRateModeNotSupported	=	182,
		/// <summary>
		/// Cannot change the persistent mode.
		/// </summary>
		ScsiModeNotSupported = 183,
		/// <summary>
		/// Maximum active iSCSI commands count of the initiator HBA must be in range 1..65535.
		/// </summary>
		InvalidMaxActiveICommands	=	184,
		/// <summary>
		/// Maximum active iSCSI commands count of the target HBA must be in range 1..65535.
		/// </summary>
		InvalidMaxActiveTCommands	=	185,
		/// <summary>
		/// Disk already in pool.
		/// </summary>
		DiskAlreadyInPool			=	186,
		/// <summary>
		/// Cannot add data[core] disk to pool.
		/// </summary>
		CantAddEvveVexDisk			=	187,
		/// <summary>
		/// Cannot add the disk as the pool is foreign.
		/// </summary>
		PoolForeign					=	188,
		/// <summary>
		/// Cannot import the pool as the pool is not foreign.
		/// </summary>
		PoolNotForeign				=	189,
		/// <summary>
		/// Cannot import the pool as there are missing disks.
		/// </summary>
		CantImportForeignMissingDisks = 190,
		/// <summary>
		/// Cache size too small.
		/// </summary>
		CacheSizeTooSmall			=	191,
		/// <summary>
		/// Cache size too large.
		/// </summary>
		CacheSizeTooLarge			=	192,
		/// <summary>
		/// Cannot remove physical disk from disk pool as it is used / mapped.
		/// </summary>
		CantRemovePhysicalDiskUsed	=	193,
		/// <summary>
		/// Pool offline.
		/// </summary>
		PoolOffline					=	194,
		/// <summary>
		/// Pool unknown.
		/// </summary>
		PoolUnknown					=	195,
		/// <summary>
		/// Physical disk is already served as mirror and cannot be used for mirroring again.
		/// </summary>
		PhysicalDiskAlreadyMirrored = 196,
		/// <summary>
		/// Physical disk is incorrect tier.
		/// </summary>
		PhysicalDiskIncorrectTier	=	197,
		/// <summary>
		/// Physical disk is missing in the pool.
		/// </summary>
		PhysicalDiskMissingInPool	=	198,
		/// <summary>
		/// Physical disk is not in the pool.
		/// </summary>
		PhysicalDiskNotInPool		=	199,
		/// <summary>
		/// Server with the name or pair of id/role was not found.
		/// </summary>
		ServerNotFound				=	200,
		/// <summary>
		/// Replication Definition already exists.
		/// </summary>
		ReplicationAlreadyDefined	=	201,
		/// <summary>
		/// Replication Definition Replication does not exist.
		/// </summary>
		ReplicationNotDefined		=	202,
		/// <summary>
		/// Operation cannot be performed because the replication server is not in the deactivating state.
		/// </summary>
		ReplicationNotInDeactivatingState = 203,
		/// <summary>
		/// Operation cannot be performed because the replication server is not in the deleting state.
		/// </summary>
		ReplicationNotInDeletingState = 204,
		/// <summary>
		/// Replication server does not exist within this SANsymphony-V configuration.
		/// </summary>
		ReplicationServerNotPresent	=	205,
		/// <summary>
		/// Replication Disk does not exist within this SANsymphony-V configuration.
		/// </summary>
		ReplicationDiskNotPresent	=	206,
		/// <summary>
		/// Requested state and action are inconsistent state transition.
		/// Click More for possible states and correct actions.
		/// </summary>
		ReplicationInvalidTransition = 207,
		/// <summary>
		/// Server involved in replication must be a SameLunTarget server marked Master.
		/// Click More to revise server settings and resubmit.
		/// </summary>
		ReplicationInvalidServer	=	208,
		/// <summary>
		/// Replication target disk (sometimes referred to as a standby or secondary disk) requires a virtual target (iSCSI or FC) and a secondary pool to be served from it.
		/// The virtual target(s) and pool must be defined prior to using replication.
		/// Further information can be found in the Help.
		/// </summary>
		ReplicationLogicalDiskNotAvailable = 209,
		/// <summary>
		/// Loopback disks are not supported.
		/// </summary>
		ReplicationDiskIsLoopback	=	210,
		/// <summary>
		/// Operation cannot be performed because the disk is mapped to clients.
		/// Remove existing disk mappings before proceeding.
		/// </summary>
		ReplicationDiskMustNotBeMappedToClients = 211,
		/// <summary>
		/// The mapping to standby disk cannot be removed while it is in replication role. Delete the replication first.
		/// </summary>
		ReplicationCantDeleteSystemMapping = 212,
		/// <summary>
		/// Cannot automatically map standby disk due to lack of a suitable 'virtual target' application.
		/// </summary>
		ReplicationFailedToMapStandbyDisk = 213,
		/// <summary>
		/// Operation cannot be performed while target is in a failed state with backing disk smaller than source.
		/// Delete replication and try again.
		/// </summary>
		ReplicationStandbyDiskIsSmallerThanSource = 214,
		/// <summary>
		/// Disks servers and ports are structured well but have duplicate replication roles.
		/// Both servers and ports are either source or target already.
		/// </summary>
		ReplicationBothRolesAreIdentical = 215,
		/// <summary>
		/// Disk identifier must be unique within this SANsymphony-V configuration.
		/// Please assign a new identifier or click Cancel and select another disk.
		/// Please note that synchronization cannot be restarted when there are duplicate disk identifiers within this SANsymphony-V configuration.
		/// </summary>
		ReplicationDuplicateDiskId	=	216,
		/// <summary>
		/// Operation cannot be performed because the target of operation is already in replication.
		/// Please stop current replication first.
		/// </summary>
		ReplicationDuplicateServerId = 217,
		/// <summary>
		/// Replication server can not be deleted while defining or in replication
		/// To delete a server, any disk in replication with that server must be split or pause replication.
		/// </summary>
		ReplicationCantDeleteServer	=	218,
		/// <summary>
		/// Operation is valid with source of replication only.
		/// </summary>
		ReplicationSideMustBeActive	=	219,
		/// <summary>
		/// Operation cannot be performed at target of replication.
		/// </summary>
		ReplicationCantPauseStandbySide = 220,
		/// <summary>
		/// Operation is not supported when disk is in replication role.
		/// To support this operation, delete replication first.
		/// </summary>
		ReplicationCantReverseReplication = 221,
		/// <summary>
		/// Replication is not in paused state.
		/// </summary>
		ReplicationCantDeleteReplication = 222,
		/// <summary>
		/// Replication buffer folder is not set.
		/// </summary>
		ReplicationBufferFolderNotSet = 223,
		/// <summary>
		/// Replication disk is not allowed to be a snapshot destination.
		/// </summary>
		ReplicationDiskIsSnapshotDestination = 224,
		/// <summary>
		/// Replication disk is not allowed to be a rollback destination.
		/// </summary>
		ReplicationDiskIsRollbackDestination = 225,
		/// <summary>
		/// Disk is not resizable, but it is currently in replication. Please stop replicating before resizing.
		/// </summary>
		ReplicationDiskNotResizable	=	226,
		/// <summary>
		/// An error has occurred when creating replication.
		/// Operation cannot be performed at this time, because there is an operation in progress.
		/// Click More for more details and possible resolutions.
		/// </summary>
		ReplicationOperationFailed	=	227,
		/// <summary>
		/// Synchronization was paused due to there are modifications on the standby.
		/// Synchronization can only continue to the unmodified state.
		/// Please refer to the user guide for other methods to recover this state.
		/// </summary>
		ReplicationDiskNotUpToDate	=	228,
		/// <summary>
		/// Replication configuration mismatch.
		/// </summary>
		ReplicationConfigurationMismatch = 229,
		/// <summary>
		/// Marker notification data mismatch.
		/// </summary>
		ReplicationMarkerNotificationDataMismatch = 230,
		/// <summary>
		/// Local logical disk is not ready to handle remote requests.
		/// </summary>
		ReplicationLocalDiskNotReady = 231,
		/// <summary>
		/// Replication operation is in progress already.
		/// </summary>
		ReplicationOperationInProgress = 232,
		/// <summary>
		/// Replication disks are of different sizes.
		/// </summary>
		ReplicationDisksAreOfDifferentSizes = 233,
		/// <summary>
		/// Failed to set replication buffer folder to a value: %1
		/// </summary>
		FailedToSetReplicationFolder = 234,
		/// <summary>
		/// EstablishPartnership failed to connect to the server.
		/// </summary>
		EstablishPartnershipFailedToConnect = 235,
		/// <summary>
		/// The partner controller has been detected as not being upgraded or downgraded to a major version until this controller is also upgraded.
		/// </summary>
		PartnerControllerNotPresent = 236,
		/// <summary>
		/// Cannot abort migrate because there is no operation in progress.
		/// </summary>
		SnapshotFailedToAbortMigration	=	237,
		/// <summary>
		/// Cannot abort the update from source because there is no operation in progress.
		/// </summary>
		SnapshotFailedToAbortUpdateSource = 238,
		/// <summary>
		/// Cannot delete snapshot when another source operation is in progress.
		/// </summary>
		SnapshotFailedToDelete		=	239,
		/// <summary>
		/// Cannot delete snapshot while in recovery.
		/// </summary>
		SnapshotFailedToDeleteDueToActiveOperation = 240,
		/// <summary>
		/// Cannot create snapshot with an operation in progress.
		/// </summary>
		SnapshotFailedToCreate		=	241,
		/// <summary>
		/// Cannot create snapshot when revert is in progress.
		/// </summary>
		SnapshotFailedToCreateRevertInProgress = 242,
		/// <summary>
		/// Cannot start migrate an operation is in progress.
		/// </summary>
		SnapshotFailedToMigrate		=	243,
		/// <summary>
		/// Cannot resnap because there is no operation in progress.
		/// </summary>
		SnapshotFailedToResnap		=	244,
		/// <summary>
		/// Cannot start revert because another source operation is in progress.
		/// </summary>
		SnapshotFailedToRevert		=	245,
		/// <summary>
		/// Cannot start revert when source is in active operation.
		/// </summary>
		SnapshotFailedToRevertSourceBusy = 246,
		/// <summary>
		/// Snapshot and source must have the same resizable status.
		/// </summary>
		SnapshotDiskNotResizable	=	247,
		/// <summary>
		/// Snapshot destination must be on the same server as source.
		/// </summary>
		SnapshotSrcDestNotOnSameServer = 248,
		/// <summary>
		/// Snapshot creation is only supported on Pool Disks.
		/// </summary>
		SnapshotPoolOnly			=	249,
		/// <summary>
		/// Virtual disk being recovered to this logical disk cannot be resized, resizing is not supported.
		/// </summary>
		RecoveryDiskNotResizable	=	250,
		/// <summary>
		/// Snapshot creation is not supported on Disks within recovery.
		/// </summary>
		SnapshotDiskIsInRecovery	=	251,
		/// <summary>
		/// Virtual Disk is not active.
		/// </summary>
		SnapshotDiskIsNotOnline		=	252,
		/// <summary>
		/// Cannot delete virtual disk that is part of a snapshot.
		/// </summary>
		CantDeleteVdPartOfSnapshot	=	253,
		/// <summary>
		/// Cannot delete virtual disk that has a served snapshot.
		/// </summary>
		CantDeleteVdWithServedSnapshot = 254,
		/// <summary>
		/// Cannot delete virtual disk that has a served rollback.
		/// </summary>
		CantDeleteVdWithServedRollback = 255,

		/// <summary>
		/// Cannot detach the partner controller because no partner is attached, or the attached partner is remote.
		/// </summary>
		CantDeletePartnerController	=	256,
		/// <summary>
		/// Cannot add a self as the controller's replication partner.
		/// </summary>
		CantAddSelfControllerAsPartner = 257,
		/// <summary>
		/// Partner is already added to the controller.
		/// </summary>
		ControllerIsAlreadyPartnered = 258,
		/// <summary>
		/// Partnership configuration mismatch.
		/// Please try again after upgrading this controller.
		/// </summary>
		PartnershipConfigurationMismatch = 259,
		/// <summary>
		/// Invalid character in port name; a port name must be a string, beginning with a letter, and may contain the following characters: 0-9a-zA-Z, '-', '_'.
		/// </summary>
		InvalidPortName				=	260,
		/// <summary>
		/// MapStore must be located on the same server as the disk log.
		/// </summary>
		MapstorePoolMustbeOnSameServer =261 ,
		/// <summary>
		/// Rolling Snapshot disk does not belong to server/pool server.
		/// </summary>
		DiskDoesNotBelongToPoolServer = 262,
		/// <summary>
		/// Failed to create data[core] disk.
		/// </summary>
		DiskStreamFailedToCreate	=	263,
		/// <summary>
		/// Failed to update data[core] disk.
		/// </summary>
		DiskStreamFailedToUpdate	=	264,
		/// <summary>
		/// Failed to delete data[core] disk.
		/// </summary>
		DiskStreamFailedToDelete	=	265,
		/// <summary>
		/// Failed to clean rollbacks for data[core] disk.
		/// </summary>
		DiskStreamFailedToCleanRollbacks = 266,
		/// <summary>
		/// Cannot create data[core] disk on the disk, the disk is already attached.
		/// </summary>
		DiskStreamAlreadyAttached	=	267,
		/// <summary>
		/// Data[core] disk cannot be attached to mapped linear disk.
		/// </summary>
		DiskStreamCantAttachMappedLinear = 268,
		/// <summary>
		/// Cannot update data[core] disk due to unexpected state transition.
		/// </summary>
		DiskStreamUpdateIncorrectState = 269,
		/// <summary>
		/// Cannot update data[core] disk to the size smaller than existing data[core] disk.
		/// </summary>
		DiskStreamUpdateIncorrectSize = 270,
		/// <summary>
		/// Cannot update data[core] disk due to unexpected state transition.
		/// </summary>
		DiskStreamDetachIncorrectState = 271,
		/// <summary>
		/// Failed to create rollback in data[core] disk.
		/// </summary>
		DiskStreamFailedToCreateRollback = 272,
		/// <summary>
		/// Cannot set data[core] disk online because data[core] disk is broken. Please delete data[core] disk and recreate.
		/// </summary>
		DiskStreamBrokenCannotBeForcedOnline = 273,
		/// <summary>
		/// Cannot create Rollback, Restore Point is incorrect.
		/// </summary>
		RollbackRelationCreateIncorrectRestorePoint = 274,
		/// <summary>
		/// Cannot create Rollback due to unexpected state transition.
		/// </summary>
		RollbackRelationCreateIncorrectState = 275,
		/// <summary>
		/// Cannot delete non existent Rollback.
		/// </summary>
		RollbackRelationDeleteNotExistent = 276,
		/// <summary>
		/// Cannot split Rollback, destination was not specified.
		/// </summary>
		RollbackRelationSplitDestinationNotSet = 277,
		/// <summary>
		/// Cannot revert Rollback, destination was not specified.
		/// </summary>
		RollbackRelationRevertDestinationNotSet = 278,
		/// <summary>
		/// Cannot revert Rollback, cannot clean destination data[core] disk Rollbacks.
		/// </summary>
		RollbackRelationRevertFailedCleaningRollbacks = 279,
		/// <summary>
		/// Cannot revert Rollback to selected Restore Point.
		/// </summary>
		RollbackRelationFailedToRevert = 280,
		/// <summary>
		/// Cannot revert Rollback from a served disk.
		/// </summary>
		RollbackRelationCannotRevertFromServedDisk = 281,
		/// <summary>
		/// Cannot revert Rollback to a served disk.
		/// </summary>
		RollbackRelationCannotRevertToServedDisk = 282,
		/// <summary>
		/// Mirrored disk is not allowed to be a rollback destination.
		/// </summary>
		RollbackRelationCannotRevertToMirrorDisk = 283,
		/// <summary>
		/// Replication disk is not allowed to be a rollback destination.
		/// </summary>
		RollbackRelationCannotRevertToReplicationDisk = 284,
		/// <summary>
		/// Snapshot disk is not allowed to be a rollback destination.
		/// </summary>
		RollbackRelationCannotRevertToSnapshotDisk = 285,



		/// Port Alias already exists.
		PortAliasExists = 286,
		/// ThresholdPerfMonitor level thresholds are not in a growing order.
		ThresholdPerfMonitorInconsistentLevels = 287,
		/// Maximum number of objects reached.
		MaximumObjectCountExceeded	=	288,

		/// Invalid Run Time for Task.
		InvalidRunTime				=	289,
		/// Invalid Delay Time for Task.
		InvalidDelayTime			=	290,
		/// Invalid argument for action type.
		ActionTypeMismatch			=	291,
		/// Invalid argument for trigger type.
		TriggerTypeMismatch			=	292,
		/// The target object is not compatible with the task action.
		InvalidTargetForAction		=	293,
		/// Argument is invalid.
		InvalidArgument				=	294,
		/// Task state is invalid to execute the particular operation.
		InvalidTaskState			=	295,
		/// Virtual disk cannot be mirrored on smaller physical disk.
		DiskSmallerThanMirror		=	296,
		/// Invalid email address provided.
		InvalidEmailAddress			=	297,
		/// If trigger type is schedule then must have gap time between runs.
		ScheduleIntervalZero		=	298,
		/// Virtual disk of serve unused pool disk cannot be trimmed.
		TrimVirtualDiskNotPoolDisk	=	299,
		/// Cannot trim virtual disk when it is not a pool master.
		TrimVirtualDiskNoPoolMaster	=	300,
		/// Cannot find initiator port on the client that is registered for the portal (IP Address).
		InitiatorPortalNotFound		=	301,
		/// SANsymphony Controller is stopping.
		ControllerStopping			=	302,
		/// Cannot revert to/from virtual disk that is served.
		CannotRevertWhileMapped		=	303,
		/// No Initiator Ports on the Client for the end point.
		NoInitiatorPortOnClient		=	304,
		/// Missing Parameter in SMTP Setting.
		MissingSmtpSetting			=	305,
		/// Sending email failed. Check the SMTP settings.
		SmtpSettingTestFailed		=	306,
		/// Backup Folder cannot be empty.
		BackupPathNotDefined		=	307,
		/// License expired.
		LicenseExpired				=	308,
		/// License import error.
		LicenseImportNotSatisfied	=	309,
		/// License server limit exceeded.
		LicenseServerLimitExceeded	=	310,
		/// One partnered SANsymphony server has exceeded the license limit.
		LicensePartnerLimitExceeded	=	311,
		/// License storage limit violation.
		LicenseStorageLimitViolation = 312,
		/// Execution state of server is invalid
		LicenseServerStateInvalid	=	313,
		/// The license is invalid.
		LicenseInvalid				=	314,
		/// No installation ID can be obtained to load the license.
		LicenseNoInstallId			=	315,
		/// Cannot load the license key.
		LicenseLoadFailed			=	316,
		/// Storage limit exceeded due to thin provisioning.
		LicenseViolationThinProvisioning = 317,
		/// Asynchronous replication is not licensed.
		LicenseViolationBiDirectAyncReplic = 318,
		/// Snapshot not licensed.
		LicenseViolationSnapshot	=	319,
		/// Fibre Channel not licensed.
		LicenseViolationFc			=	320,
		/// Virtual iSCSI ports not licensed.
		LicenseViolationISCSI		=	321,
		/// Evaluation product keys are inactive.
		LicenseViolationNoProductKeys = 322,
		/// Invalid license structure (license does not contain 'License' section).
		LicenseViolationMissingLicenseSection = 323,
		/// Server cannot be removed as it has mirrored virtual disks attached.
		CantRemoveServerWithMirroredVDs = 324,
		CannotMapWhileReverting		=	325,
		CannotResizeRollback		=	326,
		CantCollectWhilePreserving	=	327,
		CantPreserveWhileCollecting	=	328,
		InvalidPerfCounterName		=	329,
		OperationCommunicationFailed = 330,
		OperationTimeoutError		=	331,
		/// The server cannot be added to itself as a partner.
		CantAddSelf					=	332,

		/// Cannot replace disk when logical disk and its host virtual port are not on the same side.
		LogicalDiskAndPortNotOnTheSameSide = 333,
		/// Invalid day number. Day number must be in range 1 - 31.
		InvalidDayNumber			=	334,
		/// Invalid cache state.
		InvalidCacheState			=	335,
		/// Cannot get performance information because the object does not have it
		ObjectDoesNotHavePerformanceInfo = 336,
		/// Cannot bind the disk, when its log disk is on the same server.
		LogicalDiskOnSameServer		=	337,
		/// Date/time is not in a UTC standard.
		NonUtcDateTime				=	338,
		/// Cannot reserve the size if it less than the Storage Allocation Unit, this violates Storage Limit.
		CantReserveLessThanSAU		=	339,
		CantMixMirrorPortTypes		=	340,
		/// Mapstore pool must be defined.
		MapstorePoolMustBeDefined	=	341,
		ReplicationOfflineInitAlreadyStarted = 342,
		ReplicationOfflineInitNotStarted = 343,
		/// Operation is valid with replication source during offline initialization only.
		ReplicationNotInOfflineInitializationMode = 344,
		ReplicationCantSetInitTypeIfNotActive = 345,
		/// Operation cannot be performed because the replication server is initializing replication.
		ReplicationNotInInitialization = 346,
		/// Operation cannot be performed while offline initialization is in progress.
		ReplicationOperationNotAllowedDuringInitialization = 347,
		LicenseViolationIncompatibleProductVersions = 348,
		/// Specified offline replication path is not supported. Please use non-blank format: drive-letter:/folder
		ReplicationOfflineInitNotSupported = 349,
		/// Error occurred in Core Replication Service.
		ReplicationCoreServiceError	=	350,
		/// The replica side logical disk is not in a state that allows it to be forced online.
		/// This may be due to the disk not being fully synchronized yet, or because there are other errors and inconsistencies with the disk.
		CantForceLDiskOnlineBecauseNotPresent = 351,
		ReplicationOperationFailedDriverInLogOrRecovery = 352,
		ReplicationServerNotConnected = 353,
		/// Rollback is not enabled.
		RollbackNotEnabled			=	354,

		LicenseCantLicensePartnerServer = 355,
		/// The license retrieval failed with a message. 
		LicenseActivationFailed		=	356,
		ReplicationDirectoryNotFound = 357,
		ReplicationDirectoryNotEmpty = 358,
		/// The configuration versions do not match.
		ConfigurationVersionMismatch = 359,
		/// Path Preference is allowed only for Fibre Channel.
		PathPreferenceRequiresFC	=	360,
		ReplicationTestModeNotSupportedForActiveSide = 361,
		ReplicationFailedToActivateTestMode = 362,
		ReplicationOperationNotValidInTestMode = 363,
		/// Cannot start test mode when offline init is in progress.
		ReplicationTestModeNotSupportedDuringOfflineInit = 364,
		ReplicationOfflineInitNotSupportedInTestMode = 365,
		InvalidWeekNumber			=	366,
		InvalidMonthNumber			=	367,
		InvalidOperationOnSnapshotGroup = 368,
		SnapshotCantBeAddedToVDGroup = 369,
		RollbackCantBeAddedToVDGroup = 370,
		InvalidOperationOnSnapshot	=	371,
		MemberNotInGroup			=	372,
		AddPhysicalDiskMirrorDuringRemove = 373,
		PoolDiskSetTierIncorrectState = 374,
		/// Cannot remove pool disk because it has been marked for removal already.
		PoolDiskRemovalAlreadyStarted = 375,
		/// Cannot cancel removing pool disk because there is no operation in progress.
		PoolDiskNoRemovalToCancel	=	376,
		PoolDiskSetTierFailed		=	377,
		PoolDiskStartRemoveFailed	=	378,
		PoolDiskCancelRemoveFailed	=	379,
		NoOperationsAvalailableOnEmptyGroup = 380,
		RollbackDiskIsRollbackDestination = 381,
		RollbackDiskIsSnapshotDestination = 382,
		/// Cannot resnap because an operation is in progress.
		CantResnapOnSnapshotDueToActiveOperation = 383,
		/// Cannot revert because an operation is in progress.
		CantRevertOnSnapshotDueToActiveOperation = 384,
		InvalidOperationOnRollbackGroup = 385,
		SnapshotDiskIsSnapshotDestination = 386,
		RollbackRelationCantRevertDueToInactive = 387,
		RollbackRelationCantSplitDueToInactive = 388,
		GroupDiskStreamAlreadyAttached = 389,
		GroupDiskStreamDetachIncorrectState = 390,
		GroupRollbackNotEnabled		=	391,
		/// Server is not match with the server of the pool.
		ServerDoesNotMatchPoolServer = 392,
		/// New server is not in update mode.
		ServerNotInUpdateMode		=	393,
		ServerInUpdateMode			=	394,
		/// Cannot attach a server that is older than this one.
		AddingOlderServer			=	395,
		/// Machine nexus is not defined for the local or remote server.
		NexusNotDefined				=	396,

		/// Virtual disks with duplicate SCSI Device Ids cannot be served to the same client.
		CantServeDuplicateScsiIds	=	397,
		TaskAliasExists				=	398,
		DuplicateTaskName			=	399,
		LicenseIsExpired			=	400,
		VimConnectionError			=	401,
		VimServiceNotConnected		=	402,
		VimServiceAlreadyConnected	=	403,
		VimConnectionToESX			=	404,
		VimAlreadyRegistered		=	405,
		VimConnectorUnregistered	=	406,
		CreateDatastoreOnNonVimHost	=	407,
		CreateDatastoreOnUnmanagedVimClient = 408,
		CreateDatastoreOnUndiscoveredLun = 409,
		CreateDatastoreNoOptions	=	410,
		/// Pool operations is automated by SANsymphony-V because it has Auto Tiering enabled.
		PoolRemoveDiskAutoTieringDisabledError = 411,
		/// Space cannot be reserved for metadata. Possibly there is not enough free space or the disk is too small.
		CantDesignateMapstoreNoFreeSpace = 412,
		NoWeekdaySelected			=	413,
		/// Cannot change test mode settings after replication is paused. Please enter test mode before pausing.
		ReplicationCantEnterTestMode = 414,
		/// Inquiry Data field is invalid. Valid characters are ASCII characters \x20-\x7E.
		InquiryDataInvalid			=	415,
		/// Replication must be running in order to change replication test mode.
		ReplicationOperationFailedNotInRunningState = 416,
		/// Access denied for replication buffer folder to a value: %1
		/// If local system account does not have permissions to cross the machine boundary.
		/// In that case you may try to specify a network path using UNC notation, i.e. \\127.0.0.1\Replication_buffer_relative_path
		ReplicationBufferFolderNotAccessible = 417,
		/// The hostname is too long. Hostnames restricted to 64 bytes.
		HostNameTooLong				=	418,
		/// Hostnames must start with a letter or number.
		InvalidHostNameIllegalStartCharacter = 419,
		/// Hostnames must end in a letter or number.
		InvalidHostNameIllegalEndCharacter = 420,
		/// Pool is not present on the server.
		SharedPoolNotOnServer		=	421,
		PhysicalDiskIsNotVisibleOnAllAutorized = 422,
		/// Cannot add disk to a different server.
		CannotAddDiskToUnauthorizedPool = 423,
		PoolAuthorizeFailed			=	424,
		/// Can't create a snapshot of a replication disk that has non-empty recovery list
		SnapshotOnReplicationDestination = 425,
		CantCreateMirroredOnSharedPool = 426,
		PerformanceTypeDoesNotExist	=	427,
		PerformanceInvalidTimeInterval = 428,
		PerformanceResolutionIsInvalid = 429,
		PerformanceCollectionSetIsEmpty = 430,
		PerformanceInvalidRecordingPoint = 431,
		PerformanceRecordingDisabled = 432,
		RecordingDataStoreEndpointNotSpecified = 433,
		RecordingEndpointConnectionFailed = 434,
		RequestedRecordedPerformanceTooLarge = 435,
		PerformanceResolutionInvalid = 436,
		ServerAuthorizedForDiskPool	=	437,
		ReplicationCantDuplicateDiskIdForLocalReplication = 438,
		PoolNeedsImport				=	439,
		ReplicationCantSetSnapshotForRemotePartner = 440,
		/// When calling SetDiskLogSnapshot database disk id specified for replication.Snapshot property does not belong to the disk
		ReplicationSnapshotDoesntBelongToDisk = 441,
		LicenseViolationSharedStorage = 442,
		VirtualDiskIsShared			=	443,
		ServerUnreachable			=	444,
		CantRemoveLastDiskPoolNotEmpty = 445,
		LogicalDiskAlreadyBound		=	446,
		SnapshotCantDeleteBecauseReplicationSnapshot = 447,
		DuplicateScsiDeviceId		=	448,
		PoolRenameError				=	449,
		PoolSetMaxTierError			=	450,
		EmailActionInvalidRecipient	=	451,
		ReplicationCantSplitWhileInTestMode = 452,
		PhysicalDiskAliasExists		=	453,
		CantRemoveLastPresentServer	=	454,
		/// <summary>
		/// ReplicationCantEnterTestModeNoMapstore and
		/// ReplicationCantEnterTestModeMapstoreNotRunning separate a missing mapstore from one that
		/// is present but not running.
		/// </summary>
		ReplicationCantEnterTestModeNoMapstore = 455,
		ReplicationCantEnterTestModeMapstoreNotRunning = 456,
		InvalidHistoryLogSize		=	457,
		/// Shared disks are not supported in replication test mode.
		ReplicationCantEnableTestModeSharedDisk = 458,
		ReplicationCantEnterTestModeNotEnoughSpace = 459,
		/// There is no replication defined for the partner server.
		NoReplicationDefinedForPartner = 460,
		/// <summary>
		/// CantSplitSharedSnapshotSource and CantSplitSnapshotNotFull report two distinct
		/// preconditions for the same split operation.
		/// </summary>
		CantSplitSharedSnapshotSource = 461,
		CantSplitSnapshotNotFull	=	462,
		VirtualDiskInternal			=	463,
		ReplicationDiskNotHealthy	=	464,
		CantDeleteVirtualDiskIsMapStore = 465,
		PoolAuthorizeFailedMirroredPhysicalDisks = 466,
		/// Cannot create a dual disk unless it is on a shared pool.
		CantCreateDualFromNonSharedPool = 467,
		/// Dual disk cannot have rollback disk associated.
		DualVirtualDiskCantHaveRollback = 468,
		/// Dual disk cannot have mapped cache.
		DualVdCannotCache			=	469,
		CantRemovePhysicalDiskMigration = 470,
		ServerNotLicensedForReplication = 471,
		MachineNotFound				=	472,
		PortNotFound				=	473,
		StorageProfileInUse			=	474,
		/// Cannot edit or delete the default storage profile. Please select different storage profile.
		CannotEditDefaultStorageProfile = 475,
		/// Invalid recovery priority value.
		InvalidRecoveryPriorityValue = 476,
		/// Mapstore disk is automatically created by the system and cannot be mapped to hosts.
		CannotMapMapstoreDisk		=   477,
		VirtualDiskNotFound			=	478,
		RecordingServerIncorrectVersion = 479,
		/// Host already in group.
		HostAlreadyInGroup			=	480,
		/// Host is not in group.
		HostNotInGroup				=	481,
		/// Remote database server not specified.
		RemoteDbServerNotSet		=	482,
		/// Remote database name not specified.
		RemoteDbNameNotSet			=	483,
		/// Username and password not specified.
		UserCredentialsNotSet		=	484,
		/// Host group with this name already exists.
		HostGroupExists				=	485,
		/// Copy virtual disks requires that the destination consists of disk pool disks.
		/// For more information, see remarks.
		CopyVirtualDisksRequiresPoolDisks = 486,
		/// One or more pool resources failed to be deleted
		PoolDeletionError = 487,
		VimHostsNotAllowedInGroup	=	488,
		/// Vim clients cannot be renamed from the user interface.
		CannotRenameVimClients		=	489,
		VerifyConnectionFailed		=	490,
		InvalidPauseRecoveryOperation = 491,
		InvalidResumeRecoveryOperation = 492,
		/// Physical disk pool limit reached
		PoolLimitExceeded			=	493,
		/// Cannot create disk with specified target application. Choose a different one.
		CantReplaceInvalidSnapshotType = 494,
		/// Invalid recovery speed.
		InvalidRecoverySpeed		=	495,
		/// Cannot replace virtual disk that has another replacement operation in progress.
		CantReplaceDiskAlreadyReplacing = 496,
		/// Cannot abort disk move operation because there is no operation in progress.
		CantAbortNotMoving			=	497,
		/// Cannot split snapshot that is being migrated.
		CantSplitSnapshotNotMigrated = 498,
		/// Cannot map the virtual disk because it has reached the maximum number of hosts.
		MaxMappedHostsLimitReached	=	499,
		/// Cannot create snapshot while the virtual disk is being moved.
		SnapshotFailedToCreateMoveInProgress = 500,
		/// Failed to configure replication buffer folder to a value: %1
		/// If local system account does not have permissions to cross the machine boundary.
		/// In that case you may try to specify a network path using UNC notation, i.e. \\127.0.0.1\Replication_buffer_relative_path
		CantSetReplicationBufferFolder = 501,
		/// Data loss is possible due to missing disks.
		DataLossPossible			=	502,
		/// Force recovery failed.
		ForceVirtualDiskRecoveryFailed = 503,
		/// Cannot move snapshot, rollback, or replication disk source.
		CantMoveSnapshotSource		=	504,
		/// Cannot move mirror target with an attached data[core] disk.
		CantMoveStreamAttached		=	505,
		/// Cannot unbind logical disk that is being deleted.
		LogicalDiskInDeletePending	=506,
		/// When disk pool is removed, there are virtual disks associated with all or some of the disks and the action cannot be performed without data loss.
		/// This may happen when auto tiering is disabled, and one or more disks along with all virtual disks should be removed.
		/// To do such an action, remove all virtual disks in the pool that are not safe to remove manually using the SPLIt or DELEte menu option
		/// (asterisk appears on disk) and restart the wizard.
		PurgeSplitOrDeleteAllSnapshots = 507,
		/// Cannot disable continuous data protection and delete the associated disk in a single action .
		PurgeDeleteCdpDisk			=	508,
		/// Cannot split virtual disk replication and delete the associated disk in a single action .
		PurgeSplitReplication		=	509,
		/// Pool must be authorized for the server with shared pools in order to enable Capacity Optimization.
		PurgeUnauthorized			=	510,
		/// Cannot split mirror and delete the associated disk in a single action .
		PurgeSplitMirrorAndDeleteCdpDisk = 511,
		/// Cannot delete rollback and the associated disk in a single action.
		PurgeDeleteRollback			=	512,
		/// Cannot split snapshot that has other mapping and the associated disk in a single action.
		PurgeSplitOrDeleteAsSnapshot = 513,
		/// Cannot split snapshot failed mirror replacement and delete the associated disk in a single action.
		PurgeSplitFailedMirror		=	514,
		/// Cannot split mirror or power on partner.
		PurgeSplitMirrorOrPowerOnParner = 515,
		/// Cannot split mirror and delete the associated sequential storage disk in a single action.
		PurgeSplitMirrorAndDeleteSequentialStorageDisk = 516,
		/// Cannot delete sequential storage disk in a single action.
		PurgeDeleteSequentialStorageDisk = 517,
		CantMoveNoConnections		=	518,
		LicenseExpiredSnapshot		=	519,
		LicenseExpiredRollback		=	520,
		LicenseExpiredVirtualDisk	=	521,
		/// The virtual disk which is under synchronization process can not be merged.
		ReplicationMergeWrongVdisk	=	522,
		OnlyNotPresentPortCanBeDeleted = 523,
		MissingSharedPoolCatalogDisk = 524,
		/// Pool must be offline before removing last group member.
		/// Prior to this step, create DAA or TDP group or join an existing group.
		PoolMustBeOffline			=	525,
		/// When pool is offline, a disk must be marked as failed in order to remove it.
		DiskMustBeFailed			=	526,
		MirrorDiskMustBeFailed		=	527,
		/// In order to remove disk, pool must be offline or another member must be failed.
		PoolMustHaveNonFailedDisk	=	528,
		CantUnserveDiskUsedInPool	=	529,
		CantRemoveServerWithVDsUsedInPools = 530,
		CantSetHypervHostToPhysicalServer = 531,
		CantSetHypervisorMaxHostsLimitViolation = 532,
		CantMixPortTypesLoopback	=	533,
		IllegalCtrlCharacter			=	534,
		/// Not SequentialStorage target cannot be bound to SequentialStorage target
		CantBindNotSequentialStorage = 535,
		/// SequentialStorage target cannot be bound to any target.
		CantBindSequentialStorage	=	536,
		/// SequentialStorage target cannot be moved to different server or machine.
		CantMoveSequentialStorageDisk = 537,
		/// SequentialStorage is already enabled on the logical disk.
		SequentialStorageAlreadyEnabled = 538,
		/// Data Protection cannot be enabled on a pass-through disk.
		CantEnableDataProtectionOnPassthroughDisk = 539,
		/// Data Protection and Sequential Storage cannot be enabled on the same logical disk.
		CantEnableDataProtectionOnSequentialStorage = 540,
		/// Data Protection and Sequential Storage cannot be enabled on the same logical disk.
		CantEnableSequentialStorageOnDataProtectedDisk = 541,
		/// Sequential Storage cannot be enabled on a pass-through disk.
		CantEnableSequentialStorageOnPassthroughDisk = 542,
		/// Data Protection and Sequential Storage cannot be disabled on the same logical disk.
		CantDisableDataProtectionOnSequentialStorage = 543,
		/// Data Protection and Sequential Storage cannot be disabled on the same logical disk.
		CantDisableSequentialStorageOnDataProtectedDisk = 544,
		/// Cannot replace sequential write enabled disk with primitive mode disk.
		CantReplaceSequentialWithPassthroughDisk = 545,
		/// Sequential Storage Group has virtual disk(s) that cannot be enabled with Sequential Writing to Disk.
		GroupHasNonEligibleDisksForSequentialStorage = 546,
		/// Continuous Data Protection Group has virtual disk(s) that cannot be enabled with Continuous Data Protection.
		GroupHasNonEligibleDisksForDataProtection = 547,
		/// Sequential Storage Group disable incorrect state.
		GroupSequentialStorageDisableIncorrectState = 548,
		/// Sequential Storage disable incorrect state.
		SequentialStorageDisableIncorrectState = 549,
		/// Sequential Storage enable incorrect state.
		SequentialStorageEnableIncorrectState = 550,
		/// Data Protection attach incorrect state.
		DiskStreamAttachIncorrectState = 551,
		CantCreateDualVdDataProtection = 552,
		CantCreateDualVdSequentialStorage = 553,
		DataProtectionCantConvertToDual = 554,
		SequentialStorageCantConvertToDual = 555,
		VirtualDiskSourceMoving		=	556,
		CantEnableSeqWriteNotSupported = 557,
		DataProtectionDiskIsSnapshotDestination = 558,
		SeqStorageDiskIsSnapshotDestination = 559,
		DataProtectionDiskIsRollbackDestination = 560,
		SeqStorageDiskIsRollbackDestination = 561,
		LogicalDiskUnbound			=	562,
		TotalLicenseStorageLimitViolation = 563,
		ServerLicensedReplicationSitesLimitReached = 564,
		LicenseViolationSequentialStorage = 565,
		LicenseViolationSequentialStorageServers = 566,
		ValueOutOfTheLimit = 567,
		CannotRemoveChargeBackCounter = 568,
		DiskStreamServerDoesNotSupportRollbackMarkers = 569,
		CantUseNonSharedPoolForDual	=	570,
		PoolSuspendError			=	571,
		PoolResumeError				=	572,
		CantMoveToMirrorServerMachine = 573,
		CantExecuteRedistributionWithoutSMPALicensing = 574,
		SequentialStorageCantEnableServedDisk = 575,
		CacheFlushFailed			=	576,
		NoSameInitiatorTargetFC		=	577,
		CantForceDiskOnlineMirrorDiskNotPresent = 578,
		CannotStartOrStopSystemRecordingSession	=	579,
		PoolIsNotSMPAApproved		=	580,
		PoolInSharedMode			=	581,
		MapStorePoolNotPresent		=	582,
		CannotResolveObjectId		=	583,
		ReplicationSideMustBeStandby = 584,
		CommonReplicationConsistencyPointNotFound = 585,
		/// Invalid support bundle relay address.
		InvalidSupportBundleRelayAddress = 586,
		ConsistencyPointAtRestoreTimeNotFound = 587,
		InvalidSupportBundleRelayAddressChar = 588,
		InvalidSupportBundleRelayAddressTooLong = 589,
		InvalidSupportBundleRelayAddressIllegalStartCharacter = 590,
		InvalidSupportBundleRelayAddressIllegalEndCharacter = 591,
		InvalidSupportBundleRelayAddressPort = 592,
		/// <summary>
		/// EndpointDoesNotExist and RecordingSessionAliasExists begin the recording endpoint and
		/// session block, which runs to 603.
		/// </summary>
		EndpointDoesNotExist		=	593,
		RecordingSessionAliasExists	=	594,
		/// Cannot edit or remove the system recording session.
		CannotEditOrRemoveSystemRecordingSession = 595,
		/// Cannot remove the default recording session.
		CannotRemoveDefaultSession	=	596,
		RecordingEndpointAlreadyExists = 597,
		/// Recording endpoint that is created by the system cannot be renamed.
		CannotRenameAutoCreatedRecordingEndpoint = 598,
		CannotRenameAutoCreatedRecordingSession = 599,
		RecordingEndpointNameCannotStartWith = 600,
		RecordingSessionNameCannotStartWith = 601,
		/// The system-recording endpoint is already present."
		RecordingEndpointIsSystem	=	602,
		/// .Cannot change retention period when the retention options are inherited
		/// .from the global settings.
		/// .To change retention period for this recording point, 
		/// .you must disable the "Use Global Recording Settings" setting first.
		DiskStreamUpdateIncorrectRetentionPeriod = 603,
		ProtocolEndpointNotDefined	=	604,
		MustSupplyVVOL				=	605,
		MustSupplyProtocolEndpoint	=	606,
		/// Cannot delete an endpoint that is bound to a VVOL.
		ProtocolEndPointIsBound		=	607,
		/// Cannot delete a VVOL that is bound to an endpoint or client.
		VvoIsBound					=	608,
		/// You cannot rename the VVOL pool.
		CantRenameVvolPool			=	609,
		/// The VVOL is already bound to the specified client.
		VvolAlreadyBoundToClient	=	610,
		FailedToFlushCache			=	611,
		/// Cannot connect to the specified address. Please verify that the Support Bundle Relay service is running on the other server.
		CantConnectToSupportBundleRelayAddress = 612,
		VirtualDiskTemplateAliasExists = 613,
		CantCreateMirroredOnSameServer = 614,
		CantDeletePoolWithVirtualDiskTemplates = 615,
		CantDeleteStorageProfileWithVirtualDiskTemplates = 616,
		/// .Cannot create HostAccountServerSettings because the specified
		/// .DomainName already exists across all SANsymphony servers.
		/// .If you merged domains and are in this situation, then delete HostAccountServerSettings from domains that are
		/// .not attached to the merged domain using the DeleteHostAccountServerSettings command.
		TargetDomainAlreadyExists	=	617,
		/// .Cannot remove the server because it has a pool that is used by virtual disk templates.
		CantRemoveServerWithPoolsInTemplate = 618,
		/// The license feature mode is set to Normal. You cannot enable bulk protocol.
		LicenseViolationNoBulk		=	619,
		/// The license feature mode is set to Bulk only. N.B. Bulk protocol only supported on Q2.2019+ servers.
		LicenseViolationOnlyBulk	=	620,
		/// The license feature mode is set to Bulk only. You cannot enable pass-through disks nor replace disks with pass-through disks.
		LicenseViolationNoPassThroughOnBulkServer = 621,
		/// The pool is used by data[core] disk or CD&P disk. You cannot delete the pool.
		CantDeletePoolInuse			=	622,
		InvalidMaxActiveITCommands	=	623,
		VirtualDiskTemplateReadOnly	=	624,
		/// Format must begin with server.sdffile, for example, %servername%%date%.sdffile.
		FailedToSetBackUpFolderInvalidFormat = 625,
		/// To limit Executive service access, backup path cannot set to C:\Program Files\EvveVex or to C:\ProgramData\EvveVex.
		FailedToSetBackUpFolderInstallationFolder = 626,
		/// Backup path cannot be the same as the backup file.
		FailedToSetBackUpFolderFile	=	627,
		FailedToSetBackUpFolderWrongRoot = 628,
		ThresholdPerfMonitorMaxValueConstraintExceeded = 629,
		/// A data[core] disk cannot be detached when a rollback exists. Please delete rollback first.
		DiskStreamDetachRollback	=	630,
		CantDeleteVirtualDiskIsLogStore = 631,
		/// Mirror mappings cannot be created for a VD with Trunk mappings.
		VdContainsTrunkMappings		=	632,
		CantCreateMirrorMappingsWhileUsingTrunk = 633,
		/// Trunk mappings can only have one destination.
		CantServeTrunkToClient		=	634,
		/// You cannot create a mirrored disk on a trunk server.
		CantCreateMirrorsForTrunk	=	635,
		TrunkMappingsNotValid		=	636,
		/// Operation is not allowed for disks with a trunk mapping.
		InvalidTrunkOperation		=	637,
		/// Role with this name already exists.
		RoleNameExists				=	638,
		/// Role cannot be deleted because it is assigned.
		RoleIsAssigned				=	639,
		CantAddServerWithTemplates	=	640,
		AuthorizationFailed			=	641,
		RoleIsPredefined			=	642,
		NoMirrorConnectionsAvailable = 643,
		/// <summary>
		/// DualVdCannotHaveDataProtectionOrSequentialStorage combines two conditions that were
		/// earlier split across 552 and 553.
		/// </summary>
		DualVdCannotHaveDataProtectionOrSequentialStorage = 644,
		/// Cannot create data protection on the disk, this disk is a rollback destination.
		VirtualDiskIsNotRollbackDesination = 645,
		/// Cannot create data protection on the disk, this disk is a snap destination.
		VirtualDiskIsNotSnapshotDesination = 646,
		/// One of the servers is not licensed for mirroring.
		MirroringNotLicensed		=	647,
		PortDoesNotHaveRequiredRole	=	648,
		/// ISCSI Target can be replaced only with ISCSI initiators.
		CantReplaceMappingWithDifferentPortType = 649,
		VDiskTPThresholdsNoMonitor	=	650,
		PortGroupValidOnlyOnServerPorts = 651,
		PortGroupTooLong			=	652,
		/// Cannot create logical disk on the initiator server.
		LogicalDiskOnSameServerAsTheInitiator = 653,
		FailedToMove				=	654,

		/// Cannot unserve VD, trunk mapping in use.
		CantUnserveWhileTrunkInUse	=	655,
		/// Create failed, preferred client path with ALUA is not supported.
		VirtualDiskPreferredClientPathWithoutALUA = 656,
		/// Create failed, preferred server path with ALUA is not supported.
		ClientPreferredServerWithoutALUA = 657,
		/// Create failed, ALUA is requires MPIO to be enabled.
		CannotAluaWithoutMpioEnabled = 658,
		MirrorRoleRequiredForMirroring = 659,
		DestinationPoolNotOnTheSameServerAsEnabledCdp = 660,
		/// Create failed, neither primary nor secondary server is available.
		ServersNotAvailable			=	661,
		MoveLogicalDiskNotAllowed	=	662,
		IncorrectSourceLogicalDisk	=	663,
		CannotAddMoreMirrors		=	664,
		CannotAddMirrorToADualVirtualDisk = 665,

		/// Number of data copies must be greater than the minimum base value of 1.
		NumberOfDataCopiesLessThanOne = 666,
		/// Number of data copies must be less than the maximum value of 3.
		NumberOfDataCopiesMoreThanThree = 667,
		ReplicationStandbyNotSupportedOnBackup = 668,
		/// Unable to deactivate the replication side.
		ReplicationCantDemoteStandby = 669,
		/// Unable to change the replication side to standby from the current state.
		DemotionNotAllowed			=	670,
		/// Unable to change the replication side to standby.
		DemotionFailed				=	671,
		/// Redundancy restoration delay must be greater than zero.
		InvalidRedundancyRestorationDelay = 672,
		/// Cannot service Backup Virtual Disk to the initiator server.
		BackUpVdCanNotBeInitiator	=	673,
		/// Backup Virtual Disk can only be mapped to its backup nonparent.
		BackUpCanNotBeMappedToNonParent = 674,
		/// No storage found in the initiator server to service the request.
		NoStorageSourceOnInitiatorMachine = 675,
		/// Not enough serving port detail to complete the operation.
		NotEnoughServingDetails		=	676,
		/// No communication between the target server and the nonparent server.
		NoConnectionBetweenBackupAndNonParent = 677,
		RestoreRedundancyFailed		=	678,
		NoMatchingActiveDiskForBind	=	679,
		CannotDeleteVirtualDiskOnPurgingServer = 680,
		OneOrMoreServersNotPresentAndOnline = 681,
		/// Cannot delete the witness as one or more active virtual disks are associated with it.
		CantDeleteWitnessUsedByVirtualDisks = 682,
		CantDeleteDefaultServerGroupWitness = 683,
		InvalidWitnessCombination	=	684,
		WitnessExists				=	685,
		WitnessNotAllowed			=	686,
		/// No servers were found to be valid to store the selected option. Options for No Storage or Unallocated only.
		NoAvailableServersWithStorage = 687,
		InvalidBackupLdOperation	=	688,
		/// Replication snapshot disk not found. It is required when snapshot function is selected for Target Application.
		ReplicationVirtualDiskNotFound = 689,
		FcPortCapabilitiesUnknown	=	690,
		/// VLUN mask is not supported on the device.
		FcPortCapabilitiesUnsupported = 691,
		CantChangeNVMeMappedDisk	=	692,
		InvalidLunForNVMe			=	693,
		InvalidParameter			=	694,
		EncryptionNotSupported		=	695,
		/// Encryption settings don't match between the redundant parents or siblings, which is not allowed.
		EncryptionMixedSettingsNotAllowed = 696,
		/// Specified KMIP endpoint or KMIP cluster already exists.
		KmipAddressAlreadyExists	=	697,
		/// Specified KMIP endpoint is in use in authenticated resource group.
		KmipEndpointInUse			=	698,
		/// The path contains a remote (network) drive or external drive. Please check the path again or choose an internal absolute path.
		ReplicationOfflineInitializationPathInvalid = 699,
		ForeignPoolOffline			=	700,
		LicenseOutOfCompliance		=	701,
		CantEnableEncryptionOnPassthroughDisk = 702,
		/// Invalid KMIP parameters.
		InvalidKmipParameters		=	703,
		CantReplaceLDiskWithSnapshot = 704,
		WindowsServer2016Required	=	705,
		SharedPhysicalDisksNotSupported = 706,
		CantDeleteDvaPoolWithVols	=	707,
		/// The disk is part of a shared disk pool that belongs to another server. Please move the pool before attempting to use the disk.
		SharedDiskPoolsNotSupported	=	708,
		/// <summary>
		/// CantDeleteDvaVolInPool, DvaPoolUsedForDeduplication and DeduplicationNotEnabled are
		/// separate deduplication preconditions.
		/// </summary>
		CantDeleteDvaVolInPool		=	709,
		DvaPoolUsedForDeduplication	=	710,
		DeduplicationNotEnabled		=	711,
		/// Cannot create deduplicated virtual disk because pool does not have enough space for 1.5x allowance
		CantDisablePoolDeduplicationNoSpace = 712,
		/// Deduplicated pools are not licensed.
		CantAddServerWithDeduplication = 713,
		CantAddServerWithDvaPools	=	714,
		CreateDvaVolFailed			=	715,
		DeleteDvaVolFailed			=	716,
		/// Cannot create the DVA pool due to a storage provider error.
		CreateDvaPoolFailed			=	717,
		DeleteDvaPoolFailed			=	718,
		RepairDvaPoolFailed			=	719,
		ImportDvaPoolFailed			=	720,
		AddDvaPoolDiskFailed		=	721,
		ReplaceDvaPoolDiskFailed	=	722,
		RemoveDvaPoolDiskFailed		=	723,
		DualVdCannotHaveCapacityOptimization = 724,
		CantRemoveLoopbackifPassthrough = 725,
		CannotAddSharedDiskToCapacityOptimizedPool = 726,
		CannotDisableCapacityOptimizationPoolInUse = 727,
		LicenseViolationILDC		=	728,
		DeduplicationRequiresPoolWithDisks = 729,
		/// Cannot create deduplicated virtual disk because pool does not have enough space for 1.5x allowance
		NotEnoughStandardStorageAvailable = 730,
		/// Continuous Data Protection not licensed.
		LicenseViolationCDP			=	731,
		/// .This option is not currently supported.
		/// .Please configure the port to use only ALUA tpg1 optimized paths.
		PathPreferenceTcNotAllowed	=	732,
		/// .Unable to change the metaslab delay because the pool is in use; virtual disks must be removed first.
		/// .Please collect Technical Support logs to root cause
		ConfigureMetaSlabDelayFailed = 733,
		EncryptedVdCannotHaveCapacityOptimization = 734,
		CantDeleteModifyInternalUser = 735,
		LoopbackPortsNotPresent		=	736,
		/// Operation cannot be performed with the virtual disk because the driver is in an invalid state. Consider retrying.
		ReplicationOperationFailedInvalidDriverState = 737,
		VimDatastoreMustHaveVirtualDisk = 738,
		CapacityOptimizationConfigLocked = 739,
		SystemManagedMirrorsNotEnabled = 740,
		VimHostRequired				=	741,
		ProxySettingsInvalid		=	742,
		ProxySettingsInvalidRestart	=	743,
		MoveFailedActiveOperationInProgress = 744,
		LogDiskCreateFailedNoPhysicalDisks = 745,
		PreferredSnapshotOrDefaultSnapshotNotSet = 746,
		PreferredOrDefaultOrDestinationPoolMustSet = 747,
		/// Data[core] syslog service failed to initialize. Please check syslog settings.
		MissingSyslogSetting = 748,
		InvalidNumberOfDisks		=	749,
		DisksCountNotMatch			=	750,
		/// Multiple disks share the same serial number. Disks serial numbers must be unique in order to create the RAID.
		MultipleDisksWithSameName = 751,
		InvalidRaidlevel			=	752,
		NotRaid0Type				=	753,
		NotRaid5Type				=	754,
		/// The pool is not a RAID.
		NotRaid						=	755,
		SizeTooSmall				=	756,
		InvalidSpecialMirrorInput	=	757,
		MultipleSpecialMirrorNotSupported = 758,
		MirrorNotExist				=	759,
		ReplaceForMultipleDiskFailureNotAllowed = 760,
		DeviceAlreadyInDvaPool		=	761,
		/// Cannot perform replace or split a failed disk. Please perform force repair first.
		DvaPoolHasFailedDisk		=	762,
		ReplaceForL2ARCNotAllowed	=	763,
		CannotRemoveFailedRAID0Disk	=	764,
		RemoveSpecialMirror			=	765,
		/// Please disable capacity optimization before clearing the foreign status.
		RepairCapacityOptimizationNotAllowed = 766,
		RepairDvaPoolOperationFailed = 767,
		DiskTooSmallForCO			=	768,
		DisableCOFailedDuringDvaPoolDeletion = 769,
		/// Please disable capacity optimization first before deleting DVA Pool.
		CantDeleteDvaPoolWithDisablingCO = 770,
		/// Cannot remove the special mirror disk as it has a single data disk. To remove, try replacing the special mirror disk with a data disk.
		RemoveSingleSpecialMirrorDiskNotSupported = 771,
		CannotRemoveDiskFromRaid5Group = 772,
		SnapshotFailedToResnapSourceBusy = 773,
		InvalidFeatureFlag			=	774,
		EncryptedSnapshotCannotHaveCompression = 775,
		CannotEnableCompressionWithDestinationPoolCODisabled = 776,
		CantCreateSnapWithDiskPoolCODisabled = 777,
		FeatureFlagNotEnabled		=	778,
		SnapshotGroupCreationDataCountNotMatch = 779,
		DestinationPoolCantbeNullForVD = 780,
		CannotEnableStaleDatawithoutILDC = 781,
		InvalidStaleDataWeight		=	782,
		InvalidStaleDataStep		=	783,
		CantCreateRollbackWithDiskPoolCODisabled = 784,
		EncryptedRollbackCannotHaveCompression = 785,
		CantCreateCompressedRollbackGroupDueToEncVD = 786,
		CannotEnableCOOnPoolItsNotDisabled = 787,
		CannotDisableCOOnPoolItsNotEnabled = 788,
	}
}

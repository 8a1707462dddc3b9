using System;
using EvveVex.Executive.iSCSI;

namespace EvveVex.Executive.Scsi
{
	// Ports, the cables between them and the mappings that serve a logical disk through a pair of
	// ports, as the storage server's REST service sends them. The reader picks the subclass of a
	// port or a connection by the keys an item carries, so those marker members are declared on
	// the subclasses alone.

	/// <summary>
	/// A SCSI port: an initiator port of a client host, or a port of a storage server.
	/// </summary>
	public class ScsiPortData
	{
		public string Id { get; set; }

		public string Alias { get; set; }

		public string Caption { get; set; }

		/// <summary>IQN of an iSCSI port, WWN of a Fibre Channel port.</summary>
		public string PortName { get; set; }

		public ScsiPortType PortType { get; set; }

		/// <summary>The host that owns the port; null while unassigned.</summary>
		public string HostId { get; set; }
	}

	public enum ScsiPortType
	{
		FibreChannel,
		iSCSI,
		iScsi = iSCSI,
	}

	/// <summary>
	/// A port of a storage server, told apart by RoleCapability.
	/// </summary>
	public class ServerScsiPortData : ScsiPortData
	{
		public PortRole RoleCapability { get; set; }

		public ServerPortPropertiesData ServerPortProperties { get; set; }
	}

	public class ServerPortPropertiesData
	{
		public PortRole Role { get; set; }
	}

	[Flags]
	public enum PortRole
	{
		Frontend = 1,
	}

	/// <summary>
	/// An iSCSI target port of a storage server, told apart by CapabilityInfo.
	/// </summary>
	public class ServeriScsiPortData : ServerScsiPortData
	{
		public object CapabilityInfo { get; set; }

		public iScsiPortConfigInfo PortConfigInfo { get; set; }
	}

	/// <summary>
	/// The iSCSI initiator of a storage server, told apart by InitiatorPortals.
	/// </summary>
	public class ServerMSiScsiInitiatorData : ServerScsiPortData
	{
		public string[] InitiatorPortals { get; set; }
	}

	/// <summary>
	/// A Fibre Channel port of a storage server, told apart by CapabilityInfo.
	/// </summary>
	public class ServerFcPortData : ServerScsiPortData
	{
		public object CapabilityInfo { get; set; }

		public FcPortConfigInfo CurrentConfigInfo { get; set; }
	}

	public class FcPortConfigInfo
	{
		public string NodeName { get; set; }
	}

	/// <summary>
	/// A Fibre Channel port of a client host.
	/// </summary>
	public class FcPortData : ScsiPortData
	{
	}

	/// <summary>
	/// A connection between port A and port B.
	/// </summary>
	public class PortConnectionData
	{
		public string Id { get; set; }

		public string Caption { get; set; }

		public string PortAId { get; set; }

		public string PortBId { get; set; }
	}

	/// <summary>
	/// An iSCSI session, told apart by Target.
	/// </summary>
	public class iScsiSessionData : PortConnectionData
	{
		public string Target { get; set; }
	}

	/// <summary>
	/// A Fibre Channel connection, told apart by Present.
	/// </summary>
	public class FcConnectionData : PortConnectionData
	{
		public bool Present { get; set; }
	}

	/// <summary>
	/// The pair of a target port and an initiator port that logical units are mapped on.
	/// </summary>
	public class VirtualTargetDeviceData
	{
		public string Id { get; set; }

		public string Caption { get; set; }

		public string TargetPortId { get; set; }

		public string InitiatorPortId { get; set; }
	}

	/// <summary>
	/// A logical disk mapped at a LUN on a target device.
	/// </summary>
	public class VirtualLogicalUnitData
	{
		public string Id { get; set; }

		public string Caption { get; set; }

		public string LogicalDiskId { get; set; }

		public string VirtualTargetDeviceId { get; set; }

		public LUN Lun { get; set; }

		public PreferredPathOption Preferred { get; set; }
	}

	/// <summary>
	/// A logical unit number; two are equal when their Quad values are.
	/// </summary>
	public struct LUN : IEquatable<LUN>
	{
		public UInt64 Quad { get; set; }

		public bool Equals(LUN other)
		{
			return Quad == other.Quad;
		}

		public override bool Equals(object obj)
		{
			return obj is LUN && Equals((LUN)obj);
		}

		public override int GetHashCode()
		{
			return Quad.GetHashCode();
		}

		public static bool operator ==(LUN left, LUN right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(LUN left, LUN right)
		{
			return !left.Equals(right);
		}
	}

	public enum LogicalUnitAccess
	{
		ReadOnly,
	}

	/// <summary>
	/// The path preference of a mapping; the plugin passes it back as it was read.
	/// </summary>
	public enum PreferredPathOption
	{
	}
}

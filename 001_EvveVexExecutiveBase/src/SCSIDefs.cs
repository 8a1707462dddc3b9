using System;

namespace EvveVex.Executive.Base
{
	/// <summary>
	/// Type of identifier
	/// </summary>
	public enum IdentifierType
	{
		/// <summary>
		/// Identifier type code from SCSI device identification data, held in 4 bits, so 0xF is the
		/// highest value.
		/// </summary>
		VendoSpecific = 0x0,
		/// <summary>
		/// A vendor-specific designator names the device without any naming authority, so it is
		/// not unique across devices; descriptor lists skip it.
		/// </summary>
		DeviceIdentifier = VendoSpecific,
		T10 = 0x1,
		EUI64 = 0x2,
		NAA = 0x3,
		RelativeTargetPort = 0x4,
		TargetPortGroup = 0x5,
		LogicalUnitGroup = 0x6,
		MD5 = 0x7,
		ScsiName = 0x8,
		Reserved = 0xF
	}

	/// <summary>
	/// Identifier association
	/// </summary>
	public enum IdentifierAssociation
	{
		/// <summary>
		/// Association code, the 2-bit field of a device identification descriptor.
		/// </summary>
		LogicalUnit = 0x00,
		TargetPort = 0x01,
		TargetDevice = 0x2,
		Reserved = 0x3
	}
}

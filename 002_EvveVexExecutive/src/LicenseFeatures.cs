using System;

namespace EvveVex.Executive
{
	/// <summary>
	/// Whether a licensed feature is present, and if so whether it is switched on. A member left
	/// unset is not present.
	/// </summary>
	public enum LicenseSettingState
	{
		NotPresent = 0,
		Disabled = 1,
		Enabled = 2
	}

	/// <summary>
	/// How a license is paid for.
	/// </summary>
	public enum LicenseType
	{
		Subscription = 0,
		Cloud = 1
	}

	/// <summary>
	/// The limits and features a license grants to a server or a server group.
	/// </summary>
	public class LicenseFeatures
	{
		public DataSize StorageCapacity { get; set; }

		public long LicensedBulkStorage { get; set; }

		public LicenseSettingState BulkEnabled { get; set; }

		/// <summary>
		/// Retention time in ticks.
		/// </summary>
		public long RetentionTime { get; set; }

		public int MaxPartnerGroups { get; set; }

		public int MaxMappedHosts { get; set; }

		public int MaxServers { get; set; }

		public int MaxBypassThreads { get; set; }

		public int MaxPollerThreads { get; set; }

		public LicenseSettingState BidirectionalReplication { get; set; }

		public LicenseSettingState ThinProvisioning { get; set; }

		public LicenseSettingState FiberChannel { get; set; }

		public LicenseSettingState Snapshot { get; set; }

		public LicenseSettingState iSCSI { get; set; }

		public LicenseSettingState AutoTiering { get; set; }

		public LicenseSettingState HeatMaps { get; set; }

		public LicenseSettingState SharedStorage { get; set; }

		public LicenseSettingState ResourceAuthorization { get; set; }

		public LicenseSettingState PerformanceAnalysis { get; set; }

		public LicenseSettingState SequentialStorage { get; set; }

		public LicenseSettingState Mirroring { get; set; }

		public LicenseSettingState Witness { get; set; }

		public LicenseSettingState DataAtRestEncryption { get; set; }

		public LicenseSettingState ILDC { get; set; }

		/// <summary>
		/// A copy that can be changed without touching this instance.
		/// </summary>
		public LicenseFeatures Clone()
		{
			return (LicenseFeatures)MemberwiseClone();
		}
	}
}

using System;
using System.Configuration;

namespace EvveVex.VeeamPlugin.Internal
{
	/// <summary>
	/// Whether rollbacks of continuous data protection are listed as snapshots.
	/// </summary>
	internal enum CDPConfigRollbackType
	{
		Disabled,
		/// <summary>Rollbacks are listed, except those that expire by themselves.</summary>
		Persistent,
	}

	/// <summary>
	/// Which continuous-data-protection virtual disks have their rollbacks listed.
	/// </summary>
	internal enum CDPConfigVirtualDiskType
	{
		Disabled,
		/// <summary>Only mirrored CDP disks on a pair of online servers.</summary>
		Mirrored,
	}

	/// <summary>
	/// The continuous-data-protection settings InfrastructureModel reads.
	/// </summary>
	internal interface IConfigManager
	{
		CDPConfigRollbackType CDP_RollbackType { get; }

		CDPConfigVirtualDiskType CDP_VirtualDiskType { get; }

		void ReloadConfiguration();
	}

	/// <summary>
	/// Reads the settings from the appSettings of the plugin's own configuration file
	/// (EvveVex.VeeamPlugin.dll.config beside the assembly). Both are Disabled when the file or a
	/// key is missing; InfrastructureModel reloads them before each use.
	/// </summary>
	internal sealed class ConfigManager : IConfigManager
	{
		public CDPConfigRollbackType CDP_RollbackType { get; private set; }

		public CDPConfigVirtualDiskType CDP_VirtualDiskType { get; private set; }

		/// <summary>
		/// Reads the file again; a key with an unknown value throws, and the previous values stay.
		/// </summary>
		public void ReloadConfiguration()
		{
			var settings = ConfigurationManager.OpenExeConfiguration(typeof(ConfigManager).Assembly.Location).AppSettings.Settings;
			var rollbackType = Read(settings, "CDP_RollbackType", CDPConfigRollbackType.Disabled);
			var virtualDiskType = Read(settings, "CDP_VirtualDiskType", CDPConfigVirtualDiskType.Disabled);
			CDP_RollbackType = rollbackType;
			CDP_VirtualDiskType = virtualDiskType;
		}

		private static T Read<T>(KeyValueConfigurationCollection settings, string key, T defaultValue) where T : struct
		{
			var setting = settings[key];
			if (setting == null || String.IsNullOrEmpty(setting.Value))
				return defaultValue;
			return (T)Enum.Parse(typeof(T), setting.Value, true);
		}
	}
}

/*
 * Supplies the fixed plugin description that CPluginImpl exposes through Info: identity GUID,
 * name, description, versions, UI images, storage type name and default port.
 */
using System;
using EvveVex.VeeamPlugin.Properties;

using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	internal sealed class StoragePluginInfo : IStoragePluginInfo
	{
		private const string _pluginId = "{81BC608B-4CC7-4441-8FE4-FC7FEDB69762}";

		/// <summary>
		/// Fixed at 443, the standard HTTPS port, and has no setter.
		/// </summary>
		public int DefaultPluginPort
		{
			get
			{
				return 443;
			}
		}


		public Guid Id
		{
			get; private set;
		}

		public string Name
		{
			get; private set;
		}

		public string Description
		{
			get; private set;
		}

		public Version PluginVersion
		{
			get; private set;
		}

		public IStorageUIImages Images
		{
			get; private set;
		}

		public string StorageTypeName
		{
			get; private set;
		}

		public Version SdkVersion	 
		{
			get; private set;
		}

		/// <summary>
		/// Initializes storage plugin information.
		/// </summary>
		public StoragePluginInfo()
		{
			// Guid.Parse accepts the braced form of the constant, and the resulting Id is the same
			// on every construction.
			Id = Guid.Parse(_pluginId);

			Name = "EvveVex";
			Description = "Adds SANsymphony and EvveVex HyperConverged Virtual SAN storage system. Fibre Channel and iSCSI connectivity is supported.";
			PluginVersion = new Version(1, 2, 1, 1);
			Images = new StorageUIImages();
			StorageTypeName = "SANsymphony";
			SdkVersion = GetFileVersion();
		}

		/// <summary>
		/// Gets plugin and SDK version.
		/// </summary>
		/// <returns>The version of plugin and SDK.</returns>
		private static Version GetFileVersion()
		{
			// Returns a hard-coded version, so SdkVersion changes only when this line is edited.
			return new Version(1, 0, 0, 1);
		}

	}

}

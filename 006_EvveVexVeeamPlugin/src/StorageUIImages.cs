using EvveVex.VeeamPlugin.Properties;
using System.Drawing;
using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// Defines several kinds of images that will be used across the Veeam Backup &amp; Replication GUI to indicate the plugin in some way.
	/// </summary>
	internal sealed class StorageUIImages : IStorageUIImages
	{
		/// <summary>
		/// Gets the storage plugin image with 64 x 64 image size
		/// The default image that will be displayed in the left corner of an add/edit storage wizard dialog.
		/// </summary>
		/// <returns>
		/// 64 x 64 plugin image.
		/// </returns>
		public Image PluginImage64
		{
			// Each getter reads a generated Resources property, so renaming a resource breaks the
			// build here instead of failing at run time.
			get
			{
				// Nothing here scales the image, so the plugin_64 resource itself must be 64 x 64.
				return Resources.plugin_64;
			}
		}

		/// <summary>
		/// Gets the storage plugin image with 16 x 16 image size
		/// </summary>
		/// <returns>
		/// 16 x 16 plugin image.
		/// </returns>
		public Image PluginImage16
		{
			get
			{
				// Must be 16 x 16 as stored; the same holds for the other 16-pixel getters.
				return Resources.plugin_16;
			}
		}

		/// <summary>
		/// Gets the storage 16 x 16 image that will be displayed next to a storage name.
		/// </summary>
		/// <returns>
		/// 16 x 16 storage element image.
		/// </returns>
		public Image StorageImage16
		{
			get
			{
				return Resources.storage_16;
			}
		}

		/// <summary>
		/// Gets the volume 16 x 16 image that will be displayed next to a volume name.
		/// </summary>
		/// <returns>
		/// 16 x 16 volume element image.
		/// </returns>
		public Image VolumeImage16
		{
			get
			{
				return Resources.volume_16;
			}
		}

		/// <summary>
		/// Gets the snapshot 16 x 16 image that will be displayed next to a snapshot name.
		/// </summary>
		/// <returns>
		/// 16 x 16 snapshot element image.
		/// </returns>
		public Image SnapshotImage16
		{
			get
			{
				return Resources.snapshot_16;
			}
		}
	}

}

using System.Drawing;

namespace EvveVex.VeeamPlugin.Properties
{
	/// <summary>
	/// The plugin's images, embedded in the assembly from the Resources folder (blank
	/// placeholders). Each read gives a new image.
	/// </summary>
	internal static class Resources
	{
		internal static Image plugin_64 { get { return Load("plugin_64"); } }

		internal static Image plugin_16 { get { return Load("plugin_16"); } }

		internal static Image storage_16 { get { return Load("storage_16"); } }

		internal static Image volume_16 { get { return Load("volume_16"); } }

		internal static Image snapshot_16 { get { return Load("snapshot_16"); } }

		private static Image Load(string name)
		{
			// A bitmap read from a stream needs that stream for its whole life, so a copy is
			// returned and the stream closed.
			using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("EvveVex.VeeamPlugin.Resources." + name + ".png"))
			using (var image = new Bitmap(stream))
				return new Bitmap(image);
		}
	}
}

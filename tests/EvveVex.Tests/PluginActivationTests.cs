using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Veeam.Backup.PublicStoragePlugin.Interaction;
using Xunit;

namespace EvveVex.Tests
{
	/// <summary>
	/// The plugin as the backup server starts it: the assembly loaded by path, the plugin created
	/// through its [PluginActivator] class.
	/// </summary>
	public class PluginActivationTests
	{
		static IStoragePluginActivator LoadActivator()
		{
			// the plugin is loaded by path from the build folder, as the host loads it
			var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvveVex.VeeamPlugin.dll");
			var activatorType = Assembly.LoadFrom(path).GetTypes().Single(t => t.IsDefined(typeof(PluginActivatorAttribute), false));
			return (IStoragePluginActivator)Activator.CreateInstance(activatorType);
		}

		[Fact]
		public void ActivatorCreatesThePluginWithItsInfoAndImages()
		{
			var activator = LoadActivator();
			var plugin = activator.CreateInstance();
			Assert.Same(plugin, activator.CreateInstance());

			var info = plugin.Info;
			Assert.Equal("EvveVex", info.Name);
			Assert.Equal(new Guid("81BC608B-4CC7-4441-8FE4-FC7FEDB69762"), info.Id);
			Assert.Equal(new Version(1, 2, 1, 1), info.PluginVersion);
			Assert.Equal("SANsymphony", info.StorageTypeName);
			Assert.Equal(443, info.DefaultPluginPort);

			Assert.Equal(64, info.Images.PluginImage64.Width);
			foreach (var image in new[] { info.Images.PluginImage16, info.Images.StorageImage16, info.Images.VolumeImage16, info.Images.SnapshotImage16 })
				Assert.Equal(16, image.Height);
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Veeam.Backup.PublicStoragePlugin.Interaction;

/// <summary>
/// Plays the backup server's part, and no more: loads a storage plugin assembly, creates the
/// plugin through its [PluginActivator] class and runs one command against it.
/// Usage: PluginHost.exe [plugin.dll] [command [arguments...]]
/// The plugin defaults to EvveVex.VeeamPlugin.dll beside this program; the command to info-plugin.
/// The storage commands (Commands.cs) connect first: command &lt;port&gt; &lt;user&gt; &lt;password&gt; [arguments].
/// </summary>
static class Program
{
	/// <summary>
	/// Command name to what it does with the plugin and the command's arguments.
	/// </summary>
	static readonly Dictionary<string, Action<IStoragePlugin, string[]>> sCommands = new Dictionary<string, Action<IStoragePlugin, string[]>>(StringComparer.OrdinalIgnoreCase)
	{
		{ "info-plugin", (plugin, args) => PrintInfo(plugin.Info) },
	};

	static int Main(string[] args)
	{
		var pluginPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvveVex.VeeamPlugin.dll");
		if (args.Length > 0 && args[0].EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
		{
			pluginPath = Path.GetFullPath(args[0]);
			args = args.Skip(1).ToArray();
		}
		var command = args.Length > 0 ? args[0] : "info-plugin";
		Action<IStoragePlugin, string[]> run;
		if (!sCommands.TryGetValue(command, out run) && !Commands.TryGet(command, out run))
		{
			Console.Error.WriteLine("Unknown command '{0}'. Commands: {1}", command, String.Join(", ", sCommands.Keys.Concat(Commands.Names)));
			return 2;
		}
		try
		{
			run(LoadPlugin(pluginPath), args.Skip(1).ToArray());
			return 0;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine("{0}: {1}", ex.GetType().Name, ex.Message);
			return 1;
		}
	}

	/// <summary>
	/// Loads the assembly by path, as the backup server does, and creates the plugin through the
	/// one class marked [PluginActivator].
	/// </summary>
	static IStoragePlugin LoadPlugin(string path)
	{
		var assembly = Assembly.LoadFrom(path);
		var activatorType = assembly.GetTypes().Single(t => t.IsDefined(typeof(PluginActivatorAttribute), false));
		var activator = (IStoragePluginActivator)Activator.CreateInstance(activatorType);
		return activator.CreateInstance();
	}

	static void PrintInfo(IStoragePluginInfo info)
	{
		Console.WriteLine("Name:           {0}", info.Name);
		Console.WriteLine("Id:             {0}", info.Id);
		Console.WriteLine("Description:    {0}", info.Description);
		Console.WriteLine("Plugin version: {0}", info.PluginVersion);
		Console.WriteLine("SDK version:    {0}", info.SdkVersion);
		Console.WriteLine("Storage type:   {0}", info.StorageTypeName);
		Console.WriteLine("Default port:   {0}", info.DefaultPluginPort);
	}
}

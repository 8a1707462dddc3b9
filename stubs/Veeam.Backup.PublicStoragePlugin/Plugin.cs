// Stand-in for the backup server's storage plugin SDK (the server that loads the plugin is not
// on this machine): only the types and members the plugin names. The host finds the class marked
// [PluginActivator], creates the plugin through it, reads its Info and connects through it.
using System;
using System.Drawing;

namespace Veeam.Backup.PublicStoragePlugin.Interaction
{
	/// <summary>
	/// Marks the one class of a plugin assembly that the host instantiates to get the plugin.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public sealed class PluginActivatorAttribute : Attribute
	{
	}

	public interface IStoragePluginActivator
	{
		IStoragePlugin CreateInstance();
	}

	public interface IStoragePlugin
	{
		IStoragePluginInfo Info { get; }

		IStorageClient Connect(string hostName, int port, IStorageCredentials credentials, IStoragePluginLogger logger);
	}

	public interface IStoragePluginInfo
	{
		int DefaultPluginPort { get; }
		Guid Id { get; }
		string Name { get; }
		string Description { get; }
		Version PluginVersion { get; }
		IStorageUIImages Images { get; }
		string StorageTypeName { get; }
		Version SdkVersion { get; }
	}

	public interface IStorageUIImages
	{
		Image PluginImage64 { get; }
		Image PluginImage16 { get; }
		Image StorageImage16 { get; }
		Image VolumeImage16 { get; }
		Image SnapshotImage16 { get; }
	}

	public interface IStorageCredentials
	{
		string Username { get; }
		string Password { get; }
	}

	public enum EStoragePluginLogLevels
	{
		SPL_INFO,
	}

	/// <summary>
	/// The host's log. Each call is a composite format string and its arguments; the plugin also
	/// passes server text as the format with no arguments, and that text may hold braces.
	/// </summary>
	public interface IStoragePluginLogger
	{
		void Message(string format, params object[] args);
		void Message(EStoragePluginLogLevels level, string format, params object[] args);
		void Warning(string format, params object[] args);
		void Error(string format, params object[] args);
		void Exception(Exception exception, string format, params object[] args);
	}
}

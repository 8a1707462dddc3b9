using System;
using System.Diagnostics.CodeAnalysis;
using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	/// <summary>
	/// Defines available methods that storage plugin may perform with storage device.
	/// </summary>
	[SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification = "Follow Veeam API.")]
	internal sealed class CPluginImpl : IStoragePlugin
	{
		/// <summary>
		/// Initializes the Instance singleton.
		/// </summary>
		private static readonly Lazy<CPluginImpl> _instance = new Lazy<CPluginImpl>(() =>
		{
			// Lazy<T> in its default mode is thread-safe, so concurrent first reads of Instance
			// still build only one CPluginImpl.
			return new CPluginImpl();
		});

		/// <summary>
		/// Gets the singleton instance of the CPluginImpl class.
		/// </summary>
		/// <value>
		/// The CPluginImpl class instance.
		/// </value>
		public static CPluginImpl Instance
		{
			get
			{
				return _instance.Value;
			}
		}

		/// <summary>
		/// Gets the storage plugin information.
		/// The <see cref="IStoragePluginInfo"/> interface contains all generic information that is required to describe the storage
		/// plugin functionality. It includes such information as the plugin name, version, supported protocols, storage name, and related
		/// information.
		/// </summary>
		/// <returns>
		/// Information about storage plugin (<see cref="IStoragePluginInfo"/> object).
		/// </returns>
		public IStoragePluginInfo Info
		{
			get;
			private set;
		}

		/// <summary>
		/// Private, so Instance is the only way to get an object; the activator hands out that one.
		/// </summary>
		private CPluginImpl()
		{
			Info = new StoragePluginInfo();
		}

		/// <summary>
		/// Opens connection with the storage, if the storage supports sessions.
		/// </summary>
		/// <param name="hostName">The storage host IP/Name.</param>
		/// <param name="port">The storage host port.</param>
		/// <param name="credentials">The credentials to authenticate on the specified storage.</param>
		/// <param name="logger">The logger that can be used to write logs of the specified level.</param>
		/// <returns>
		/// The current <see cref="IStorageClient"/> instance with opened session, if a session is supported by the storage.
		/// </returns>
		public IStorageClient Connect(string hostName, int port, IStorageCredentials credentials, IStoragePluginLogger logger)
		{
			// Each call builds a new client with its own REST connection. All clients share one
			// InfrastructureModel, which every client constructor initialises again.
			return new CStorageClientVeeam(hostName, port, credentials, logger);
		}
	}
}

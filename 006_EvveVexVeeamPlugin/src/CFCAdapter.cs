using Veeam.Backup.PublicStoragePlugin.Interaction;

namespace EvveVex.VeeamPlugin
{
	internal class CFCAdapter : IFibreChannelAdapter
	{
		/// Gets the adapter NodeWWN string.
		public string NodeWWN { get; private set; }

		/// Gets the adapter PortWWN string.
		public string PortWWN { get; private set; }

		/// <summary>
		/// Initializes a new instance of the CFCAdapter class.
		/// </summary>
		/// <param name="nodeWwn">Adapter NodeWWN string</param>
		/// <param name="portWwn">Adapter PortWWN string</param>
		public CFCAdapter(string nodeWwn, string portWwn)
		{
			// Both WWN strings are stored as given, with no format check and no normalisation.
			NodeWWN = nodeWwn;
			PortWWN = portWwn;
		}
	}
}

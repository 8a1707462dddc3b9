namespace EvveVex.Executive.iSCSI
{
	/// <summary>
	/// The configuration of an iSCSI target port: its portals.
	/// </summary>
	public class iScsiPortConfigInfo
	{
		/// <summary>Null when the port has no portal.</summary>
		public iScsiPortalConfigInfo[] PortalsConfig { get; set; }
	}

	/// <summary>
	/// One portal of an iSCSI target port.
	/// </summary>
	public class iScsiPortalConfigInfo
	{
		public string Address { get; set; }
	}
}

namespace EvveVex.Executive.Base
{
	/// <summary>
	/// Constants for version.
	/// </summary>
	internal static class Versions
	{
		/// <summary>
		/// The constants are zero-based, so V1 is 0.
		/// </summary>
		internal const int V1 = 0;
		internal const int V2 = 1;
		internal const int V3 = 2;
		internal const int V4 = 3;
	}
}

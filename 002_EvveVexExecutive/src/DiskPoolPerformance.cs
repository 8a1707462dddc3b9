using System;

namespace EvveVex.Executive
{
	/// <summary>
	/// Performance record of a disk pool, as the storage server reports it.
	/// </summary>
	public class DiskPoolPerformance
	{
		public UInt64 BytesAvailable { get; set; }

		public UInt64 MaxPoolBytes { get; set; }
	}
}

using System;

namespace EvveVex.Executive
{
	/// <summary>
	/// Performance record of a disk pool, as the storage server reports it.
	/// </summary>
	[PerfContractDescription(PerformanceType.DiskPool, 1)]
	public class DiskPoolPerformance : PerformanceData
	{
		[PerfMemberDescription(PerfCounterType.Instantaneous, PerfValueType.Bytes, SystemHealthMonitored = true)]
		public UInt64 BytesAvailable { get; set; }

		[PerfMemberDescription(PerfCounterType.Instantaneous, PerfValueType.Bytes)]
		public UInt64 MaxPoolBytes { get; set; }
	}
}

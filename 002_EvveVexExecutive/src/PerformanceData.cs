namespace EvveVex.Executive
{
	using System;

	//*************************************************************************

	/// <summary>
	/// The base of every performance record: the time the sample was taken and a copy of it.
	/// </summary>
	public abstract class PerformanceData
	{
		//*********************************************************************
		/// <summary>
		/// Gets or sets the time at which this sample was collected.
		/// </summary>
		[PerfMemberDescription(PerfCounterType.Date, PerfValueType.Date)]
		public DateTime CollectionTime { get; set; }

		//*********************************************************************
		/// <summary>
		/// Creates a copy of this sample, so that changing the copy leaves the original as it was.
		/// </summary>
		/// <returns>A copy of this sample.</returns>
		public virtual PerformanceData Clone()
		{
			return (PerformanceData)this.MemberwiseClone();
		}
	}
}

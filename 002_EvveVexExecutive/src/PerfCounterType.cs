namespace EvveVex.Executive
{
	//*************************************************************************

	/// <summary>
	/// How PerformanceProcessor turns the raw values of a counter into rates and values.
	/// </summary>
	public enum PerfCounterType
	{
		/// <summary>
		/// A value read as it is in each sample.
		/// </summary>
		Instantaneous,
		/// <summary>
		/// A raw count that only grows; reported as a rate per second.
		/// </summary>
		Cumulative,
		/// <summary>
		/// Accumulated time divided by the growth of its dependency (time per operation).
		/// </summary>
		Time,
		/// <summary>
		/// Accumulated time as a percentage of the time between samples.
		/// </summary>
		TimePercentage,
		/// <summary>
		/// An operation count whose dependency holds the accumulated operation time.
		/// </summary>
		AverageQueueLength,
		/// <summary>
		/// The largest value seen; read as it is in each sample.
		/// </summary>
		Maximum,
		/// <summary>
		/// A date, reported as ticks.
		/// </summary>
		Date,
		/// <summary>
		/// A value where UInt64.MaxValue marks that no constraint applies.
		/// </summary>
		ConstrainedInstantaneous
	}
}

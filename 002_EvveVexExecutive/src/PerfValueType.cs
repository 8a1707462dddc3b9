namespace EvveVex.Executive
{
	//*************************************************************************

	/// <summary>
	/// The unit of a counter's value.
	/// </summary>
	public enum PerfValueType
	{
		Count,
		Bytes,
		Milliseconds,
		Percentage,
		Date
	}
}

using System;

namespace EvveVex.Executive.Base
{
	/// <summary>
	/// Batches the calls of a callback method that takes one array: calls made within
	/// MaxDelayBetweenCallbacks of the first are delivered as one call carrying all their
	/// elements, up to MaxGroupedArgumentArraySize elements.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class CallbackAggregationAttribute : Attribute
	{
		public bool CallbackGrouping { get; set; } = true;

		/// <summary>
		/// In milliseconds, rounded down to a multiple of 100.
		/// </summary>
		public int MaxDelayBetweenCallbacks { get; set; } = 1000;

		public int MaxGroupedArgumentArraySize { get; set; } = int.MaxValue;
	}

	/// <summary>
	/// On a callback contract: every callback issued to a subscriber is traced.
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface)]
	public sealed class CallbackLogAttribute : Attribute
	{
	}

	/// <summary>
	/// On a service operation: Enabled = false keeps <see cref="LoggingBehavior"/> from logging it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class LogOperationAttribute : Attribute
	{
		public bool Enabled { get; set; } = true;
	}
}

namespace EvveVex.Executive
{
	using System;

	//*************************************************************************

	/// <summary>
	/// Describes one counter (public property) of a performance record.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, Inherited = true)]
	public sealed class PerfMemberDescriptionAttribute : Attribute
	{
		//*********************************************************************
		public PerfMemberDescriptionAttribute(PerfCounterType counterType, PerfValueType valueType)
		{
			this.CounterType = counterType;
			this.ValueType = valueType;
			// UInt64.MaxValue is the processor's mark for a value with no constraint.
			this.MaxValue = UInt64.MaxValue;
		}

		//*********************************************************************
		public PerfCounterType CounterType { get; private set; }

		//*********************************************************************
		public PerfValueType ValueType { get; private set; }

		//*********************************************************************
		/// <summary>
		/// Gets or sets the property name of the counter this one is computed against, for Time
		/// and AverageQueueLength counters.
		/// </summary>
		public String Dependency { get; set; }

		//*********************************************************************
		public Boolean ChargeBackCounter { get; set; }

		//*********************************************************************
		public Boolean SystemHealthMonitored { get; set; }

		//*********************************************************************
		/// <summary>
		/// Gets or sets the largest value the counter may take.
		/// </summary>
		public UInt64 MaxValue { get; set; }
	}
}

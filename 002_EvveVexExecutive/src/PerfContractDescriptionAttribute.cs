namespace EvveVex.Executive
{
	using System;

	//*************************************************************************

	/// <summary>
	/// Marks a performance record type with its kind and the version of its layout.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class PerfContractDescriptionAttribute : Attribute
	{
		//*********************************************************************
		public PerfContractDescriptionAttribute(PerformanceType perfType, byte version)
		{
			this.PerfType = perfType;
			this.Version = version;
		}

		//*********************************************************************
		public PerformanceType PerfType { get; private set; }

		//*********************************************************************
		public byte Version { get; private set; }
	}
}

namespace EvveVex.Executive
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;



	//*************************************************************************

	public static class PerformanceMetadataReader
	{
		//*********************************************************************
		//*********************************************************************

		static PerformanceMetadataReader()
		{
			// The lookup tables are built once, from the public types in the assembly that
			// declares PerformanceData, so types declared in other assemblies are never
			// registered.
			sBasePerformanceDataType = typeof(PerformanceData);
			sPerformanceDataTypeToInfoTable = new Dictionary<Type, PerfContractDescriptionAttribute>();
			sEnumToPerformanceDataTypeTable = new Dictionary<PerformanceType, Type>();

			// Only exported types are scanned; a non-public data type with a contract attribute is
			// not found and lookups for it throw.
			Type[] xSupportedTypes = sBasePerformanceDataType.Assembly.GetExportedTypes();
			foreach (Type xType in xSupportedTypes)
			{
				// The base type itself is included when it carries a contract attribute, since
				// IsAssignableFrom is true for the same type.
				if (sBasePerformanceDataType.IsAssignableFrom(xType))
				{
					PerfContractDescriptionAttribute xAttribute =
						ReflectPerformanceDataAttribute(xType);
					// Types without a contract description are left out of both tables, so
					// GetPerformanceKind and GetPerformanceDataVersion throw ArgumentException for
					// them.
					if (xAttribute != null)
					{
						// When two types declare the same PerfType, the one enumerated last wins
						// in this table, while both stay in the type-to-info table.
						sEnumToPerformanceDataTypeTable[xAttribute.PerfType] = xType;
						sPerformanceDataTypeToInfoTable[xType] = xAttribute;
					}
				}
			}
		}

		//*********************************************************************
		// Public Methods

		//*********************************************************************
		/// <summary>
		/// Gets the performance data type for a given performance type.
		/// </summary>
		/// <param name="performanceKind">The performance type.</param>
		/// <returns>The performance data type.</returns>
		public static Type GetPerformanceDataType(PerformanceType performanceKind)
		{
			Type xSourceType;
			// Throws ArgumentException when no exported type declares this performance kind.
			if (!sEnumToPerformanceDataTypeTable.TryGetValue(performanceKind, out xSourceType))
			{
				throw new ArgumentException(
					String.Format("Unable to find runtime type for: {0}", performanceKind), "performanceKind");
			}
			return xSourceType;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the performance type for a given performance data type.
		/// </summary>
		/// <param name="performanceDataType">The performance data type.</param>
		/// <returns>The performance type.</returns>
		public static PerformanceType GetPerformanceKind(Type performanceDataType)
		{
			return GetPerformanceDataAttribute(performanceDataType).PerfType;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the version number for a given performance data type.
		/// </summary>
		/// <param name="performanceDataType">The performance data type.</param>
		/// <returns>The version number.</returns>
		public static byte GetPerformanceDataVersion(Type performanceDataType)
		{
			return GetPerformanceDataAttribute(performanceDataType).Version;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the dependency performance data for a counter of a given performance type.
		/// </summary>
		/// <param name="counter">The property name of the counter.</param>
		/// <param name="performanceKind">The performance type.</param>
		/// <returns>The property name of the dependency.</returns>
		public static string GetCounterDependency(String counter, PerformanceType performanceKind)
		{
			Type xPerfType = GetPerformanceDataType(performanceKind);
			return GetCounterDependency(counter, xPerfType);
		}

		//*********************************************************************
		/// <summary>
		/// Gets the dependency performance data for a counter of a given performance data type.
		/// </summary>
		/// <param name="counter">The property name of the counter.</param>
		/// <param name="performanceDataType">The performance data type.</param>
		/// <returns>The property name of the dependency.</returns>
		public static string GetCounterDependency(String counter, Type performanceDataType)
		{
			// Unlike the overload taking the type first, an unknown property name yields null here
			// instead of an exception.
			PropertyInfo xPropInfo = performanceDataType.GetProperty(counter);
			if (xPropInfo != null)
			{
				return GetPropertyDependency(xPropInfo);
			}
			return null;
		}

		//*********************************************************************
		public static Type[] GetSystemHealthPerformanceDataTypes()
		{
			// Only types with a known kind and at least one counter flagged for system health are
			// returned; order follows dictionary enumeration.
			return sPerformanceDataTypeToInfoTable
				.Where(SkipUnspecified)
				.Where(IsTypeSystemHealthMonitored)
				.Select(pair => pair.Key)
				.ToArray();
		}

		//*********************************************************************
		private static bool SkipUnspecified(KeyValuePair<Type, PerfContractDescriptionAttribute> pair)
		{
			return pair.Value.PerfType != PerformanceType.Unspecified;
		}

		//*********************************************************************
		private static bool IsTypeSystemHealthMonitored(KeyValuePair<Type, PerfContractDescriptionAttribute> pair)
		{
			// Every public property must carry a counter attribute, because
			// ReflectCounterAttribute indexes the first element and throws on a property without
			// one.
			return pair.Key.GetProperties().Any(IsSystemHealthCounter);
		}

		//*********************************************************************
		/// <summary>
		/// Determines if a counter is a Delta-Value counter
		/// </summary>
		/// <param name="property">The property info to check.</param>
		/// <returns><see langword="true" /> if the counter is a Delta-Value counter; otherwise, <see langword="false" />.</returns>
		public static bool IsDeltaCounter(PropertyInfo property)
		{
			PerfCounterType xCounterType = ReflectCounterAttribute(property).CounterType;
			// These types are computed from the change between two samples, not from a single
			// sample's value.
			return ((xCounterType == PerfCounterType.Cumulative) ||
					(xCounterType == PerfCounterType.Time) ||
					(xCounterType == PerfCounterType.TimePercentage));
		}

		//*********************************************************************
		/// <summary>
		/// Determines if a counter is an instantaneous or absolute counter.
		/// </summary>
		/// <param name="property">The property info to check.</param>
		/// <returns><see langword="true" /> if the counter is an Instantaneous counter; otherwise, <see langword="false" />.</returns>
		public static bool IsAbsoluteCounter(PropertyInfo property)
		{
			PerfCounterType xCounterType = ReflectCounterAttribute(property).CounterType;

			// Any counter type not listed, including Cumulative, Time and TimePercentage, reports
			// false.
			switch (xCounterType)
			{
				case PerfCounterType.Instantaneous:
				case PerfCounterType.Date:
				case PerfCounterType.Maximum:
				case PerfCounterType.AverageQueueLength:
				case PerfCounterType.ConstrainedInstantaneous:
					return true;
			}

			return false;
		}

		//*********************************************************************
		/// <summary>
		/// Determines if a counter is a charge-back counter.
		/// </summary>
		/// <param name="property">The property info to check.</param>
		/// <returns><see langword="true" /> if the property is a charge-back counter; otherwise, <see langword="false" />.</returns>
		public static bool IsChargeBackCounter(PropertyInfo property)
		{
			return ReflectCounterAttribute(property).ChargeBackCounter;
		}

		//*********************************************************************
		/// <summary>
		/// Determines if a counter is a system health counter.
		/// </summary>
		/// <param name="property">The property info to check.</param>
		/// <returns><see langword="true" /> if the property is a system health counter; otherwise, <see langword="false" />.</returns>
		public static bool IsSystemHealthCounter(PropertyInfo property)
		{
			return ReflectCounterAttribute(property).SystemHealthMonitored;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the Performance Counter Value Type associated with a <see cref = "PropertyInfo" />.
		/// </summary>
		/// <param name="property">The property info to check.</param>
		/// <returns>The <see cref = "PerfValueType" />.</returns>
		public static PerfValueType GetPropertyValueType(PropertyInfo property)
		{
			return ReflectCounterAttribute(property).ValueType;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the performance counter dependency for  a <see cref = "PropertyInfo" />.
		/// </summary>
		/// <param name="property">The property info to check.</param>
		/// <returns>The property name of the dependency.</returns>
		public static string GetPropertyDependency(PropertyInfo property)
		{
			return ReflectCounterAttribute(property).Dependency;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the Performance Counter Type associated with a <see cref = "PropertyInfo" />.
		/// </summary>
		/// <param name="property">The property info to check.</param>
		/// <returns>The <see cref = "PerfCounterType" />.</returns>
		public static PerfCounterType GetPropertyCounterType(PropertyInfo property)
		{
			return ReflectCounterAttribute(property).CounterType;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the Performance Counter Value Type associated with a performance data type and counter.
		/// </summary>
		/// <param name="performanceDataType">The performance data type.</param>
		/// <param name="counter">The property name of the counter.</param>
		/// <returns>The <see cref = "PerfValueType" />.</returns>
		public static PerfValueType GetCounterValueType(Type performanceDataType, String counter)
		{
			// Throws ArgumentException when the property does not exist, and
			// IndexOutOfRangeException when it has no counter attribute.
			return ReflectCounterAttribute(GetCounterPropertyInfo(performanceDataType, counter)).ValueType;
		}

		//*********************************************************************
		/// <summary>
		/// GetThe performance counter dependency for a performance data type and counter.
		/// </summary>
		/// <param name="performanceDataType">The performance data type.</param>
		/// <param name="counter">The property name of the counter.</param>
		/// <returns>The property name of the dependency.</returns>
		public static string GetCounterDependency(Type performanceDataType, String counter)
		{
			return ReflectCounterAttribute(GetCounterPropertyInfo(performanceDataType, counter)).Dependency;
		}

		//*********************************************************************
		/// <summary>
		/// GetThe performance counter type for a performance data type and counter.
		/// </summary>
		/// <param name="performanceDataType">The performance data type.</param>
		/// <param name="counter">The property name of the counter.</param>
		/// <returns>The <see cref = "PerfCounterType" />.</returns>
		public static PerfCounterType GetCounterCounterType(Type performanceDataType, String counter)
		{
			return ReflectCounterAttribute(GetCounterPropertyInfo(performanceDataType, counter)).CounterType;
		}

		//*********************************************************************
		/// <summary>
		/// Gets the maximum value constraint for a performance data type and counter.
		/// </summary>
		/// <param name="performanceDataType">The performance data type.</param>
		/// <param name="counter">The property name of the counter.</param>
		/// <returns>The maximum value for the specified counter.</returns>
		public static ulong GetCounterMaxValueConstraint(Type performanceDataType, string counter)
		{
			return ReflectCounterAttribute(GetCounterPropertyInfo(performanceDataType, counter)).MaxValue;
		}


		//*********************************************************************
		/// <summary>
		/// Get charge-back counters
		/// </summary>
		/// <param name="performanceDataType">The performance data type.</param>
		/// <returns>Array of charge-back counters</returns>
		public static String[] GetChargeBackCounters(Type performanceDataType)
		{
			// All public properties are inspected, so each needs a counter attribute or this call
			// throws.
			return performanceDataType.GetProperties()
				.Where(IsChargeBackCounter)
				.Select(prop => prop.Name)
				.ToArray();
		}

		//*********************************************************************
		/// <summary>
		/// Get system health counters
		/// </summary>
		/// <param name="performanceDataType">The performance data type.</param>
		/// <returns>Array of system health counters</returns>
		public static String[] GetSystemHealthCounters(Type performanceDataType)
		{
			return performanceDataType.GetProperties()
				.Where(IsSystemHealthCounter)
				.Select(prop => prop.Name)
				.ToArray();
		}

		//*********************************************************************
		/// <summary>
		/// Get Max value counters
		/// </summary>
		/// <param name="performanceDataType">The performance data type.</param>
		/// <returns>Array of max value counters</returns>
		public static String[] GetMaxCounters(Type performanceDataType)
		{
			return performanceDataType.GetProperties()
				.Where(IsMaxCounter)
				.Select(prop => prop.Name)
				.ToArray();
		}

		//*********************************************************************
		private static bool IsMaxCounter(PropertyInfo property)
		{
			return ReflectCounterAttribute(property).CounterType == PerfCounterType.Maximum;
		}

		#region Utility Methods

		/// <summary>
		/// Lookup is by exact type, so a subclass of a registered type without its own attribute is
		/// rejected.
		/// </summary>
		private static PerfContractDescriptionAttribute GetPerformanceDataAttribute(
			Type performanceDataType)
		{
			PerfContractDescriptionAttribute xAttribute;
			if (!sPerformanceDataTypeToInfoTable.TryGetValue(performanceDataType, out xAttribute))
			{
				throw new ArgumentException(
					String.Format("Unable to find runtime type for: {0}", performanceDataType), "performanceDataType");
			}

			return xAttribute;
		}

		private static PerfContractDescriptionAttribute ReflectPerformanceDataAttribute(Type performanceDataType)
		{
			// Attributes inherited from a base type are not considered, so each data type must
			// declare its own contract description.
			return (PerfContractDescriptionAttribute)performanceDataType
				.GetCustomAttributes(typeof(PerfContractDescriptionAttribute), false)
				.FirstOrDefault();
		}

		private static PerfMemberDescriptionAttribute ReflectCounterAttribute(PropertyInfo info)
		{
			// Inherited attributes are included here; a property without one throws
			// IndexOutOfRangeException instead of returning null.
			return (PerfMemberDescriptionAttribute)(info.GetCustomAttributes(typeof(PerfMemberDescriptionAttribute), true)[0]);
		}

		private static PropertyInfo GetCounterPropertyInfo(Type performanceDataType, String counter)
		{
			PropertyInfo xInfo = performanceDataType.GetProperty(counter);
			if (xInfo == null)
			{
				throw new ArgumentException(
					ExtensionMethods.FormatString("The type {0} does not contain the property {1}", performanceDataType, counter), "counter");
			}

			return xInfo;
		}

		#endregion

		private static readonly Type sBasePerformanceDataType;
		private static readonly Dictionary<Type, PerfContractDescriptionAttribute> sPerformanceDataTypeToInfoTable;
		private static readonly Dictionary<PerformanceType, Type> sEnumToPerformanceDataTypeTable;
	}

}

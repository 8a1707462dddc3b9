namespace EvveVex.Executive
{
	using System;
	using System.Collections.Generic;
	using System.Reflection;

	//*************************************************************************

	/// <summary>
	/// Reads the public properties of one record type as UInt64 values: numbers as they are and
	/// dates as ticks.
	/// </summary>
	/// <typeparam name="T">The base type of the records read.</typeparam>
	public class GenericPropertyAccessor<T> where T : class
	{
		//*********************************************************************
		public GenericPropertyAccessor(Type recordType, Predicate<PropertyInfo> propertyFilter, Converter<Object, UInt64> valueConverter)
		{
			mRecordType = recordType;
			mValueConverter = valueConverter ?? ToUInt64;
			mGetters = new Dictionary<String, MethodInfo>();
			foreach (PropertyInfo xProperty in recordType.GetProperties())
			{
				if (xProperty.CanRead && xProperty.GetIndexParameters().Length == 0 &&
					(propertyFilter == null || propertyFilter(xProperty)))
				{
					mGetters[xProperty.Name] = xProperty.GetGetMethod();
				}
			}
		}

		//*********************************************************************
		/// <summary>
		/// Gets the value of a property of a record.
		/// </summary>
		/// <param name="record">The record, of the type this accessor was made for.</param>
		/// <param name="property">The property name.</param>
		/// <returns>The value as UInt64.</returns>
		public UInt64 GetValue(T record, String property)
		{
			MethodInfo xGetter;
			if (!mGetters.TryGetValue(property, out xGetter))
			{
				throw new ArgumentException(
					ExtensionMethods.FormatString("The type {0} does not contain the property {1}", mRecordType, property), "property");
			}

			return mValueConverter(xGetter.Invoke(record, null));
		}

		//*********************************************************************
		private static UInt64 ToUInt64(Object value)
		{
			if (value == null)
			{
				return 0;
			}
			if (value is DateTime)
			{
				return (UInt64)((DateTime)value).Ticks;
			}

			return Convert.ToUInt64(value);
		}

		//*********************************************************************
		private readonly Type mRecordType;
		private readonly Converter<Object, UInt64> mValueConverter;
		private readonly Dictionary<String, MethodInfo> mGetters;
	}
}

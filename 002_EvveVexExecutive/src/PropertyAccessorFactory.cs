namespace EvveVex.Executive
{
	using System;
	using System.Collections.Generic;
	using System.Reflection;

	//*************************************************************************

	/// <summary>
	/// Makes and keeps one GenericPropertyAccessor for each record type.
	/// </summary>
	/// <typeparam name="T">The base type of the records read.</typeparam>
	public class PropertyAccessorFactory<T> where T : class
	{
		//*********************************************************************
		/// <param name="propertyFilter">Selects the properties read; null reads all public ones.</param>
		/// <param name="valueConverter">Turns a property value into UInt64; null for the default.</param>
		public PropertyAccessorFactory(Predicate<PropertyInfo> propertyFilter, Converter<Object, UInt64> valueConverter)
		{
			mPropertyFilter = propertyFilter;
			mValueConverter = valueConverter;
			mAccessors = new Dictionary<Type, GenericPropertyAccessor<T>>();
		}

		//*********************************************************************
		/// <summary>
		/// Gets the accessor of a record type, which must derive from T.
		/// </summary>
		public GenericPropertyAccessor<T> this[Type recordType]
		{
			get
			{
				if (recordType == null || !typeof(T).IsAssignableFrom(recordType))
				{
					throw new ArgumentException(
						ExtensionMethods.FormatString("The type {0} is not a {1}", recordType, typeof(T)), "recordType");
				}

				lock (mAccessors)
				{
					GenericPropertyAccessor<T> xAccessor;
					if (!mAccessors.TryGetValue(recordType, out xAccessor))
					{
						xAccessor = new GenericPropertyAccessor<T>(recordType, mPropertyFilter, mValueConverter);
						mAccessors.Add(recordType, xAccessor);
					}
					return xAccessor;
				}
			}
		}

		//*********************************************************************
		private readonly Predicate<PropertyInfo> mPropertyFilter;
		private readonly Converter<Object, UInt64> mValueConverter;
		private readonly Dictionary<Type, GenericPropertyAccessor<T>> mAccessors;
	}
}

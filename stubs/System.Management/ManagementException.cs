// Stand-in for the WMI classes of System.Management (a Windows service this machine lacks):
// only the members the project calls. The logger reads the error code and description of a
// ManagementException.
using System.Collections.Generic;

namespace System.Management
{
	public enum ManagementStatus
	{
		Failed = -2147217407,
	}

	public class ManagementException : SystemException
	{
		public ManagementException(ManagementStatus errorCode, string message, ManagementBaseObject errorInformation)
			: base(message)
		{
			ErrorCode = errorCode;
			ErrorInformation = errorInformation;
		}

		public ManagementStatus ErrorCode { get; }

		public ManagementBaseObject ErrorInformation { get; }
	}

	public class ManagementBaseObject
	{
		public ManagementBaseObject(IDictionary<string, object> properties)
		{
			Properties = new PropertyDataCollection(properties);
		}

		public PropertyDataCollection Properties { get; }

		public object this[string propertyName] => Properties[propertyName]?.Value;
	}

	public class PropertyDataCollection
	{
		readonly IDictionary<string, object> mValues;

		internal PropertyDataCollection(IDictionary<string, object> values)
		{
			mValues = values;
		}

		/// <summary>The named property, or null when the object has none.</summary>
		public PropertyData this[string propertyName] =>
			mValues.TryGetValue(propertyName, out var value) ? new PropertyData(propertyName, value) : null;
	}

	public class PropertyData
	{
		internal PropertyData(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }

		public object Value { get; }
	}
}

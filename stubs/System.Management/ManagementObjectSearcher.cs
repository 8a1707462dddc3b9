// Stand-in for WMI queries of System.Management (a Windows service this machine lacks): only the
// members the project calls. "SELECT * FROM Win32_ComputerSystem" answers one object whose Model is
// this machine's DMI product name, or no object when the machine has none.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class ManagementObjectSearcher : IDisposable
	{
		const string ProductNamePath = "/sys/class/dmi/id/product_name";

		readonly string mQuery;

		public ManagementObjectSearcher(string queryString)
		{
			mQuery = queryString;
		}

		public ManagementObjectCollection Get()
		{
			var match = Regex.Match(mQuery ?? "", @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
			if (!match.Success)
			{
				throw new ManagementException(ManagementStatus.Failed, "Invalid query", null);
			}
			if (!string.Equals(match.Groups[1].Value, "Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
			{
				throw new ManagementException(ManagementStatus.Failed, "Invalid class", null);
			}

			var objects = new List<ManagementObject>();
			if (File.Exists(ProductNamePath))
			{
				string model = File.ReadAllText(ProductNamePath).Trim();
				objects.Add(new ManagementObject(new Dictionary<string, object> { { "Model", model } }));
			}
			return new ManagementObjectCollection(objects);
		}

		public void Dispose()
		{
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		public ManagementObject(IDictionary<string, object> properties)
			: base(properties)
		{
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		readonly List<ManagementObject> mObjects;

		internal ManagementObjectCollection(List<ManagementObject> objects)
		{
			mObjects = objects;
		}

		public IEnumerator GetEnumerator()
		{
			return mObjects.GetEnumerator();
		}
	}
}

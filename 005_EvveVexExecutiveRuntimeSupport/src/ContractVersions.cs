using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace EvveVex.Executive {

	/// <summary>
	/// Version of a WCF contract, exchanged between client and service to agree on the callback
	/// methods both know. Versions compare by Major, then Minor.
	/// </summary>
	[DataContract]
	public class ContractVersionData : IComparable<ContractVersionData> {

		/// <summary>
		/// The version of a contract with no versioned operation.
		/// </summary>
		public static readonly ContractVersionData None = new ContractVersionData();

		[DataMember]
		public int Major { get; set; }

		[DataMember]
		public int Minor { get; set; }

		public static ContractVersionData Create(int major, int minor)
		{
			return new ContractVersionData { Major = major, Minor = minor };
		}

		/// <summary>
		/// A null version sorts before every other.
		/// </summary>
		public int CompareTo(ContractVersionData other)
		{
			if (other == null)
				return 1;
			return Major != other.Major ? Major.CompareTo(other.Major) : Minor.CompareTo(other.Minor);
		}

		public override string ToString()
		{
			return Major + "." + Minor;
		}
	}

	/// <summary>
	/// Marks the date a callback operation was added to its contract. The date is the operation's
	/// contract version: Major is the year, Minor is month * 100 + day. Operations without it date
	/// from <see cref="MinValue"/>, the first version of every callback contract.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	public sealed class CallbackOperationIntroducedOnDateAttribute : Attribute {

		public static readonly CallbackOperationIntroducedOnDateAttribute MinValue = new CallbackOperationIntroducedOnDateAttribute("2015-01-01");

		/// <param name="date">The date as yyyy-MM-dd.</param>
		public CallbackOperationIntroducedOnDateAttribute(string date)
		{
			DateTime day = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
			ContractVersion = ContractVersionData.Create(day.Year, day.Month * 100 + day.Day);
		}

		public ContractVersionData ContractVersion { get; }
	}
}

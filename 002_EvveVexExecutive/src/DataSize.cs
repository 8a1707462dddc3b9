using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace EvveVex.Executive
{
	/// <summary>
	/// An amount of storage in bytes. Converts from strings such as "68TB" or "1PB" (units of
	/// 1024) and compares by value.
	/// </summary>
	[DataContract]
	public class DataSize : IEquatable<DataSize>
	{
		static readonly string[] sUnits = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

		public static readonly DataSize MaxValue = new DataSize(UInt64.MaxValue);

		public DataSize(UInt64 value)
		{
			Value = value;
		}

		/// <summary>
		/// The size in bytes.
		/// </summary>
		[DataMember]
		public UInt64 Value { get; private set; }

		/// <summary>
		/// Parses a number followed by an optional unit (B, KB, MB, GB, TB, PB, EB, any case).
		/// </summary>
		public static DataSize Parse(string text)
		{
			if (text == null) throw new ArgumentNullException(nameof(text));

			string trimmed = text.Trim();
			int split = trimmed.Length;
			while (split > 0 && Char.IsLetter(trimmed[split - 1])) split--;

			string unit = trimmed.Substring(split).ToUpperInvariant();
			int power = unit.Length == 0 ? 0 : Array.IndexOf(sUnits, unit);
			decimal number;
			if (power < 0 || !Decimal.TryParse(trimmed.Substring(0, split).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out number) || number < 0)
			{
				throw new FormatException($"'{text}' is not a data size.");
			}

			decimal bytes = number;
			for (int i = 0; i < power; i++) bytes *= 1024;
			return new DataSize(Decimal.ToUInt64(Decimal.Truncate(bytes)));
		}

		public static explicit operator DataSize(string text)
		{
			return Parse(text);
		}

		public static bool operator ==(DataSize left, DataSize right)
		{
			return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && left.Equals(right));
		}

		public static bool operator !=(DataSize left, DataSize right)
		{
			return !(left == right);
		}

		public bool Equals(DataSize other)
		{
			return !ReferenceEquals(other, null) && Value == other.Value;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as DataSize);
		}

		public override int GetHashCode()
		{
			return Value.GetHashCode();
		}
	}
}

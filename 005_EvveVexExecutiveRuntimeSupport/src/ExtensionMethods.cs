using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;

namespace EvveVex.Executive {

	/// <summary>
	/// Extension methods shared by all the Executive parts and the plugin.
	/// </summary>
	public static class ExtensionMethods {

		/// <summary>
		/// True when the string is null or empty.
		/// </summary>
		public static bool IsNullOrEmpty(this string value)
		{
			return String.IsNullOrEmpty(value);
		}

		/// <summary>
		/// True when the sequence is null or has no element.
		/// </summary>
		public static bool IsNullOrEmpty<T>(this IEnumerable<T> sequence)
		{
			return sequence == null || !sequence.Any();
		}

		/// <summary>
		/// Raises the event; does nothing when it has no handler.
		/// </summary>
		public static void Raise(this EventHandler handler, object sender, EventArgs e)
		{
			handler?.Invoke(sender, e);
		}

		/// <summary>
		/// Joins the items as text, each selected by selector and led by itemPrefix, optionally
		/// sorted.
		/// </summary>
		public static string ToString<T>(this IEnumerable<T> sequence, string separator, string itemPrefix, Func<T, string> selector, bool sort)
		{
			IEnumerable<string> items = sequence.Select(item => itemPrefix + selector(item));
			return string.Join(separator, sort ? items.OrderBy(item => item, StringComparer.Ordinal) : items);
		}

		/// <summary>
		/// The [OperationContract] methods of the type and of every interface it implements or
		/// inherits, so a class yields the operations of its contracts.
		/// </summary>
		public static IEnumerable<MethodInfo> GetMethodsWithOperationContractAttribute(this Type type)
		{
			return new[] { type }.Concat(type.GetInterfaces())
				.SelectMany(t => t.GetMethods())
				.Where(m => m.IsDefined(typeof(OperationContractAttribute), true))
				.Distinct();
		}

		/// <summary>
		/// The newest contract version the method was introduced in, or the first version when it
		/// carries no date.
		/// </summary>
		public static ContractVersionData GetMaxOperationIntroducedInContractVersion(this MethodInfo method)
		{
			return method.GetCustomAttributes(typeof(CallbackOperationIntroducedOnDateAttribute), true)
				.Cast<CallbackOperationIntroducedOnDateAttribute>()
				.Select(attribute => attribute.ContractVersion)
				.Aggregate(CallbackOperationIntroducedOnDateAttribute.MinValue.ContractVersion, Later);
		}

		/// <summary>
		/// The later of two versions, for aggregating to the newest.
		/// </summary>
		private static ContractVersionData Later(ContractVersionData max, ContractVersionData version)
		{
			return max.CompareTo(version) < 0 ? version : max;
		}

		/// <summary>
		/// The callback contract version a type knows: the newest version of its operations.
		/// </summary>
		public static ContractVersionData GetCallbackVersion(this Type callbackType)
		{
			return callbackType.GetMethodsWithOperationContractAttribute()
				.Select(method => method.GetMaxOperationIntroducedInContractVersion())
				.Aggregate(ContractVersionData.None, Later);
		}

		/// <summary>
		/// The contract version of a service: the newest version of its operations and of the
		/// operations of its callback contracts.
		/// </summary>
		public static ContractVersionData GetContractVersion(this Type serviceType)
		{
			return new[] { serviceType }.Concat(serviceType.GetInterfaces())
				.SelectMany(t => t.GetCustomAttributes(typeof(ServiceContractAttribute), true).Cast<ServiceContractAttribute>())
				.Where(contract => contract.CallbackContract != null)
				.Select(contract => contract.CallbackContract.GetCallbackVersion())
				.Aggregate(serviceType.GetCallbackVersion(), Later);
		}

		/// <summary>
		/// True when the string is a GUID other than the empty one.
		/// </summary>
		public static bool IsNonEmptyGuid(this string value)
		{
			Guid guid;
			return Guid.TryParse(value, out guid) && guid != Guid.Empty;
		}

		/// <summary>
		/// The longest start of the string that takes at most byteLimit bytes in the encoding; a
		/// surrogate pair is never cut.
		/// </summary>
		public static string Limit(this string value, Encoding encoding, int byteLimit)
		{
			if (value == null || encoding.GetByteCount(value) <= byteLimit)
				return value;

			char[] chars = value.ToCharArray();
			int length = 0;
			int bytes = 0;
			while (length < chars.Length)
			{
				int count = Char.IsHighSurrogate(chars[length]) && length + 1 < chars.Length ? 2 : 1;
				bytes += encoding.GetByteCount(chars, length, count);
				if (bytes > byteLimit)
					break;
				length += count;
			}
			return value.Substring(0, length);
		}

		/// <summary>
		/// Splits the string into parts of at most byteLimit bytes in the encoding, borders
		/// included: every part but the last ends with partEnd, every part but the first starts
		/// with partStart.
		/// </summary>
		public static string[] Split(this string value, Encoding encoding, int byteLimit, string partEnd, string partStart)
		{
			var parts = new List<string>();
			int index = 0;
			do
			{
				string prefix = parts.Count > 0 ? partStart : string.Empty;
				string rest = value.Substring(index);
				int room = byteLimit - encoding.GetByteCount(prefix);
				if (encoding.GetByteCount(rest) <= room)
				{
					parts.Add(prefix + rest);
					break;
				}

				string part = rest.Limit(encoding, room - encoding.GetByteCount(partEnd));
				if (part.Length == 0)
					throw new ArgumentOutOfRangeException("byteLimit", "No character fits between the borders.");
				parts.Add(prefix + part + partEnd);
				index += part.Length;
			}
			while (index < value.Length);
			return parts.ToArray();
		}

		/// <summary>
		/// Removes one pair of the given quote when the string both starts and ends with it.
		/// </summary>
		public static string TrimMatchingQuotes(this string value, char quote)
		{
			if (value != null && value.Length >= 2 && value[0] == quote && value[value.Length - 1] == quote)
			{
				return value.Substring(1, value.Length - 2);
			}
			return value;
		}

		/// <summary>
		/// Splits the string at each character for which the controller answers true; the
		/// controller sees every character once, in order, so it may keep state (such as quotes).
		/// </summary>
		public static IEnumerable<string> Split(this string value, Func<char, bool> controller)
		{
			int start = 0;
			for (int i = 0; i < value.Length; i++)
			{
				if (controller(value[i]))
				{
					yield return value.Substring(start, i - start);
					start = i + 1;
				}
			}
			yield return value.Substring(start);
		}

		/// <summary>
		/// String.Format with the invariant culture.
		/// </summary>
		public static string FormatString(this string format, params object[] args)
		{
			return String.Format(CultureInfo.InvariantCulture, format, args);
		}

		/// <summary>
		/// Substring that never throws: the start and length are clamped to the string, so a
		/// negative or too long length gives what is there. Null stays null.
		/// </summary>
		public static string SafeSubstring(this string value, int startIndex, int length)
		{
			if (value == null)
				return null;
			startIndex = Math.Min(Math.Max(startIndex, 0), value.Length);
			length = Math.Min(Math.Max(length, 0), value.Length - startIndex);
			return value.Substring(startIndex, length);
		}

		/// <summary>
		/// A SCSI device identifier as upper-case hex digits, two per byte, with no separators;
		/// null gives an empty string.
		/// </summary>
		public static string ScsiDeviceIdToString(this byte[] scsiDeviceId)
		{
			return scsiDeviceId == null ? String.Empty : BitConverter.ToString(scsiDeviceId).Replace("-", String.Empty);
		}
	}
}

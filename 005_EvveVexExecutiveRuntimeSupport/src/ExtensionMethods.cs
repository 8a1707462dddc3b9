using System;
using System.Collections.Generic;
using System.Linq;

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

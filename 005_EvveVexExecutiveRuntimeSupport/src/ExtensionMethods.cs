using System;
using System.Collections.Generic;
using System.Globalization;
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
		/// String.Format with the invariant culture.
		/// </summary>
		public static string FormatString(this string format, params object[] args)
		{
			return String.Format(CultureInfo.InvariantCulture, format, args);
		}
	}
}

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
	}
}

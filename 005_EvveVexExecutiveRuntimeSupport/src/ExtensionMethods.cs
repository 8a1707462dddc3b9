using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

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
				.Aggregate(CallbackOperationIntroducedOnDateAttribute.MinValue.ContractVersion, (max, v) => max.CompareTo(v) < 0 ? v : max);
		}

		/// <summary>
		/// The callback contract version a type knows: the newest version of its operations.
		/// </summary>
		public static ContractVersionData GetCallbackVersion(this Type callbackType)
		{
			return callbackType.GetMethodsWithOperationContractAttribute()
				.Select(method => method.GetMaxOperationIntroducedInContractVersion())
				.Aggregate(ContractVersionData.None, (max, v) => max.CompareTo(v) < 0 ? v : max);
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
				.Aggregate(serviceType.GetCallbackVersion(), (max, v) => max.CompareTo(v) < 0 ? v : max);
		}
	}
}

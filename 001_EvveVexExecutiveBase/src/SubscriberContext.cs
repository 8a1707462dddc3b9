using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace EvveVex.Executive.Base
{
	/// <summary>
	/// Who a subscriber is: the name of the caller and the machine it calls from.
	/// </summary>
	public class SubscriberContext
	{
		private const string ANONYMOUS = "anonymous";
		private const string UNKNOWN = "unknown";

		/// <summary>
		/// A subscriber in this process.
		/// </summary>
		public SubscriberContext(string subscriberName)
			: this(subscriberName, Environment.MachineName)
		{
		}

		public SubscriberContext(string subscriberName, string machineName)
		{
			SubscriberName = subscriberName;
			MachineName = machineName;
		}

		public string SubscriberName { get; }

		public string MachineName { get; }

		/// <summary>
		/// The caller of the current WCF operation. A channel without security (SecurityMode.None)
		/// has no security context and gives an anonymous caller; a transport that does not report
		/// the caller's address (Mono's) gives an unknown machine.
		/// </summary>
		public static SubscriberContext Current
		{
			get
			{
				OperationContext context = OperationContext.Current;
				ServiceSecurityContext security = null;
				try
				{
					security = context?.ServiceSecurityContext;
				}
				catch (NullReferenceException)
				{
					// Mono throws here, where .NET gives null, when the channel has no security.
				}
				string name = security == null || security.IsAnonymous || security.PrimaryIdentity == null ? ANONYMOUS : security.PrimaryIdentity.Name;
				object endpoint = null;
				context?.IncomingMessageProperties?.TryGetValue(RemoteEndpointMessageProperty.Name, out endpoint);
				return new SubscriberContext(name, (endpoint as RemoteEndpointMessageProperty)?.Address ?? UNKNOWN);
			}
		}
	}
}

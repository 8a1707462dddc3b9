using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace EvveVex.Executive.Base
{
	/// <summary>
	///     This represents an interceptor for message calls to a particular TCallback target.
	///     It will wrap the incoming MethodCallMessage in a MethodCallMessageWrapper (an IMessage).
	///     It will then pass that IMessage wrapper object off to the service's CallbackInvoker delegate.
	/// </summary>
	/// <typeparam name="TCallback">The type of the callback.</typeparam>
	internal class CallbackProxy<TCallback> : RealProxy where TCallback : class
	{
		private readonly SubscriptionService<TCallback> mService;

		internal CallbackProxy(SubscriptionService<TCallback> service)
			: base(typeof(TCallback))
		{
			mService = service;
		}

		/// <summary>
		/// Every call on the transparent proxy arrives here. It returns after the service's
		/// CallbackInvoker has handed the message on, with a null return value and no out
		/// arguments.
		/// </summary>
		public override IMessage Invoke(IMessage message)
		{
			MethodCallMessageWrapper wrapper = new MethodCallMessageWrapper((IMethodCallMessage) message);

			mService.CallbackInvoker(wrapper);

			return new ReturnMessage(null, null, 0, wrapper.LogicalCallContext, wrapper);
		}
	}
}

/*
 * Gives duplex services a subscription registry: each instance owns one
 * SubscriptionService<TCallback>, passes the ISubscriptionService calls straight to it and exposes
 * its Callback so derived classes can issue callbacks. The constructor wires the registry's events
 * before any client can subscribe. Faulted subscribers are logged as warnings, and every issued
 * callback is traced when the callback contract is marked for it. Closed, subscribed and
 * unsubscribed events are handled with no action. GetVersion reports the contract version of
 * TService.
 */
using System;
using System.ServiceModel;

namespace EvveVex.Executive.Base
{
	/// <summary>
	/// Base class for services with a duplex communication channel (i.e. supports callbacks)
	/// </summary>
	public abstract class DuplexServiceBase<TService, TCallback> : ServiceBase<TService>, ISubscriptionService
		where TService : class, ISubscriptionService, IVersionService
		where TCallback : class
	{

		private readonly SubscriptionService<TCallback> mSubscription;

		protected DuplexServiceBase(LogSourceType loggingSourceType)
			: base(loggingSourceType)
		{
			mSubscription = new SubscriptionService<TCallback>();
			// Trace logging of callbacks is wired only when TCallback carries exactly one
			// CallbackLogAttribute, counting inherited ones.
			if (typeof(TCallback).GetCustomAttributes(typeof(CallbackLogAttribute), true).Length == 1)
			{
				mSubscription.SubscriberCalled += OnCalled;
			}
			mSubscription.SubscriberClosed += OnSubscriberClosed;
			mSubscription.SubscriberFaulted += OnSubscriberFaulted;
			mSubscription.Subscribed += OnSubscribed;
			mSubscription.Unsubscribed += OnUnsubscribed;
		}

		private void OnSubscriberFaulted(object sender, SubscriberFaultedEventArgs e)
		{
			string message = string.Format("Subscriber {0} on {1} faulted", e.SubscriberContext.SubscriberName, e.SubscriberContext.MachineName);
			// A fault that arrives without an exception is not logged.
			if (e.Exception != null)
			{
				mLogger.LogWarning(message, e.Exception);
			}
		}

		private void OnSubscriberClosed(object sender, SubscriberEventArgs e)
		{
		}

		private void OnSubscribed(object caller, SubscriberChangedEventArgs args)
		{
		}

		private void OnUnsubscribed(object caller, SubscriberChangedEventArgs args)
		{
		}

		private void OnCalled(object caller, SubscriberCalledEventArgs args)
		{
			// Null arguments are printed as "null", so ToString is never called on them.
			mLogger.LogTrace("Callback {0}.{1}({2}) issued to {3}", args.SubscriberContext.SubscriberName, args.Message.MethodName, string.Join(", ", Array.ConvertAll(args.Message.InArgs, x => x != null ? x.ToString() : "null")), args.SubscriberContext.MachineName);
		}

		#region ISubscriptionService Members

		protected TCallback Callback
		{
			get
			{
				return mSubscription.Callback;
			}
		}

		public void Subscribe(params string[] methodNames)
		{
			mSubscription.Subscribe(methodNames);
		}

		public void Unsubscribe(params string[] methodNames)
		{
			mSubscription.Unsubscribe(methodNames);
		}

		public void SubscribeAll(ContractVersionData callbackContractVersion)
		{
			mSubscription.SubscribeAll(callbackContractVersion);
		}

		public void SubscribeProxy(TCallback callbackProxy)
		{
			// The callback version is taken from the proxy's runtime type, not from TCallback.
			mSubscription.SubscribeAll(callbackProxy, callbackProxy.GetType().GetCallbackVersion());
		}

		public void UnsubscribeAll()
		{
			mSubscription.UnsubscribeAll();
		}

		#endregion

		#region IVersionService Members

		public virtual VersionData GetVersion()
		{
			// Only the contract version of TService is filled in.
			return new VersionData { ContractVersion = typeof(TService).GetContractVersion() };
		}

		#endregion
	}
}

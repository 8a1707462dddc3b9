using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using EvveVex.Executive.RuntimeSupport;

namespace EvveVex.Executive.Base
{
	/// <summary>
	///     Represents the WCF service that maintains the list of clients and message their callbacks.
	/// </summary>
	/// <typeparam name="TCallback">The type of the callback.</typeparam>
	public class SubscriptionService<TCallback> : DisposableObject, ISubscriptionService, ICallbackInvoker<TCallback>
		where TCallback : class
	{
		#region Constructors

		/// <summary>
		/// CallbackInvoker starts as InvokeCallback but can be replaced. The proxy reads it on
		/// every call, so a replacement takes effect for later calls through Callback.
		/// </summary>
		public SubscriptionService()
		{
			CallbackInvoker = InvokeCallback;
			// Keyed by KeyOf the callback, so each callback has at most one Subscriber and
			// repeated subscribes reuse it.
			mSubscribers = new Dictionary<object, Subscriber<TCallback>>(8);

			mCallbackProxy = new CallbackProxy<TCallback>(this);
			mCallbackAggregator = new CallbackAggregator<TCallback>(this);
		}

		#endregion

		#region ICallbackInvoker<TCallback> Members

		public InvokeCallbackDelegate CallbackInvoker { get; set; }

		#endregion

		#region Events

		/// <summary>
		///     Occurs when subscribed.
		/// </summary>
		public event EventHandler<SubscriberChangedEventArgs> Subscribed;

		/// <summary>
		///     Occurs when unsubscribed.
		/// </summary>
		public event EventHandler<SubscriberChangedEventArgs> Unsubscribed;

		/// <summary>
		///     Occurs when subscriber is called.
		/// </summary>
		public event EventHandler<SubscriberCalledEventArgs> SubscriberCalled;

		/// <summary>
		///     Occurs when subscriber is faulted.
		/// </summary>
		public event EventHandler<SubscriberFaultedEventArgs> SubscriberFaulted;

		/// <summary>
		///     Occurs when subscriber is closed.
		/// </summary>
		public event EventHandler<SubscriberEventArgs> SubscriberClosed;

		#endregion

		#region Fields

		/// <summary>
		/// The public overloads take this lock and then call private overloads that take it again,
		/// so the lock must let the holding thread re-enter. GetOrCreateSubscriber relies on its
		/// caller already holding it.
		/// </summary>
		private readonly SmartLock mSubscribersLock = new SmartLock();
		private readonly Dictionary<object, Subscriber<TCallback>> mSubscribers;

		private readonly CallbackProxy<TCallback> mCallbackProxy;
		private readonly CallbackAggregator<TCallback> mCallbackAggregator;

		#endregion

		#region Public Properties

		/// <summary>
		/// Any call made on this object is broadcast to every current subscriber. It completes with
		/// no return value and no out arguments.
		/// </summary>
		public TCallback Callback
		{
			get { return (TCallback) mCallbackProxy.GetTransparentProxy(); }
		}

		#endregion

		#region Subscription

		/// <summary>
		///     Subscribes based on current callback channel.
		/// </summary>
		/// <param name="methodNames">The methods to subscribe to.</param>
		public void Subscribe(params string[] methodNames)
		{
			// GetCurrentChannelSubscriber reads OperationContext.Current, which is null outside a
			// WCF operation. Use the overload that takes a callback proxy from other threads.
			using (mSubscribersLock.Lock)
				Subscribe(GetCurrentChannelSubscriber(), methodNames);
		}

		/// <summary>
		///     Subscribes to callback proxy.
		/// </summary>
		/// <param name="callbackProxy">The callback proxy.</param>
		/// <param name="methodNames">The methods to subscribe to.</param>
		public void Subscribe(TCallback callbackProxy, params string[] methodNames)
		{
			using (mSubscribersLock.Lock)
				Subscribe(GetOrCreateSubscriber(callbackProxy), methodNames);
		}

		/// <summary>
		///     Subscribes to specified methods on specified subscriber.
		/// </summary>
		/// <param name="subscriber">The subscriber.</param>
		/// <param name="methodNames">The methods to subscribe to.</param>
		private void Subscribe(Subscriber<TCallback> subscriber, params string[] methodNames)
		{
			// Names are applied one by one. An unknown name throws ArgumentException from
			// Subscriber.Subscribe, leaving earlier names subscribed with their Subscribed events
			// already raised.
			using (mSubscribersLock.Lock)
				Array.ForEach(methodNames, methodName =>
				{
					subscriber.Subscribe(methodName);
					FireSubscriberChangedEvent(Subscribed, subscriber, methodName);
				});
		}

		#endregion

		#region Unsubscribe

		/// <summary>
		///     Unsubscribes to specified methods on current callback subscriber.
		/// </summary>
		/// <param name="methodNames">The methods to unsubscribe.</param>
		public void Unsubscribe(params string[] methodNames)
		{
			Subscriber<TCallback> subscriber;
			// This lookup never creates a subscriber. A channel that never subscribed returns
			// without raising any event.
			var currentSubscriber = OperationContext.Current.GetCallbackChannel<TCallback>();
			using (mSubscribersLock.Lock)
			{
				if (!mSubscribers.TryGetValue(KeyOf(currentSubscriber), out subscriber))
					return;

				Array.ForEach(methodNames, methodName =>
				{
					subscriber.Unsubscribe(methodName);
					FireSubscriberChangedEvent(Unsubscribed, subscriber, methodName);
				});

				// Remove subscriber if we have removed all subscriptions.
				if (!subscriber.AnySubscribed)
				{
					// Removed from the dictionary before Dispose so no new snapshot in
					// InvokeCallback picks it up.
					mSubscribers.Remove(KeyOf(currentSubscriber));
					subscriber.Dispose();
				}
			}
		}

		#endregion

		#region SubscribeAll

		/// <summary>
		///     Subscribes all methods on current callback channel subscriber.
		/// </summary>
		/// <param name="callbackContractVersion">The callback contract version.</param>
		public void SubscribeAll(ContractVersionData callbackContractVersion)
		{
			using (mSubscribersLock.Lock)
				SubscribeAll(GetCurrentChannelSubscriber(), callbackContractVersion);
		}

		/// <summary>
		///     Subscribes all methods on callback proxy.
		/// </summary>
		/// <param name="callbackProxy">The callback proxy.</param>
		/// <param name="callbackContractVersion">The callback contract version.</param>
		public void SubscribeAll(TCallback callbackProxy, ContractVersionData callbackContractVersion)
		{
			using (mSubscribersLock.Lock)
				SubscribeAll(GetOrCreateSubscriber(callbackProxy), callbackContractVersion);
		}

		/// <summary>
		///     Subscribes all methods on specified subscriber
		/// </summary>
		/// <param name="subscriber">The subscriber.</param>
		/// <param name="callbackContractVersion">The callback contract version.</param>
		private void SubscribeAll(Subscriber<TCallback> subscriber, ContractVersionData callbackContractVersion)
		{
			using (mSubscribersLock.Lock)
			{
				// A client that sends no version is treated as knowing only the oldest callback
				// methods.
				if (callbackContractVersion == null)
					callbackContractVersion = CallbackOperationIntroducedOnDateAttribute.MinValue.ContractVersion;

				string[] compatibleMethods = subscriber.GetCompatibleMethods(callbackContractVersion);
				// A null result means the client knows every method. That raises a single
				// Subscribed event with a null MethodName. Otherwise one event is raised per
				// compatible method.
				if (compatibleMethods == null)
				{
					subscriber.SubscribeAll();
					FireSubscriberChangedEvent(Subscribed, subscriber, null);
				}
				else
				{
					Subscribe(subscriber, compatibleMethods);
				}
			}
		}

		#endregion

		#region UnsubscribeAll

		/// <summary>
		///     Unsubscribes all methods for current callback channel subscriber.
		/// </summary>
		public void UnsubscribeAll()
		{
			// Unlike the subscribe path, an unknown channel is a no-op here rather than creating a
			// subscriber.
			var currentCallback = OperationContext.Current.GetCallbackChannel<TCallback>();
			UnsubscribeAll(currentCallback);
		}

		/// <summary>
		///     Unsubscribes all methods for specified callback subscriber.
		/// </summary>
		/// <param name="callback">The callback.</param>
		public void UnsubscribeAll(TCallback callback)
		{
			Subscriber<TCallback> subscriber;
			using (mSubscribersLock.Lock)
			{
				if (!mSubscribers.TryGetValue(KeyOf(callback), out subscriber))
					return;

				RemoveSubscriber(subscriber);
				FireSubscriberChangedEvent(Unsubscribed, subscriber, null);
			}
		}

		#endregion

		#region Event Arguments Utility Functions

		private void FireSubscriberChangedEvent(EventHandler<SubscriberChangedEventArgs> handler,
			Subscriber<TCallback> subscriber, string methodName)
		{
			// A null MethodName stands for all methods at once.
			handler?.Invoke(this, new SubscriberChangedEventArgs {SubscriberContext = subscriber.Context, MethodName = methodName});
		}

		#endregion

		#region GetOrCreateSubscriber

		/// <summary>
		///     Gets callback subscriber and creates as needed from current operation context.
		/// </summary>
		/// <returns></returns>
		private Subscriber<TCallback> GetCurrentChannelSubscriber()
		{
			var currentSubscriber = OperationContext.Current.GetCallbackChannel<TCallback>();
			return GetOrCreateSubscriber(currentSubscriber);
		}

		/// <summary>
		///     Gets or creates callback subscriber.
		/// </summary>
		/// <param name="callback">The callback.</param>
		/// <returns></returns>
		private Subscriber<TCallback> GetOrCreateSubscriber(TCallback callback)
		{
			Subscriber<TCallback> subscriber;
			if (mSubscribers.TryGetValue(KeyOf(callback), out subscriber))
				return subscriber;

			subscriber = new Subscriber<TCallback>(callback);
			subscriber.SubscriberCalled += OnSubscriberCalled;
			subscriber.SubscriberFaulted += OnSubscriberFaulted;
			subscriber.SubscriberClosed += OnSubscriberClosed;
			mSubscribers.Add(KeyOf(callback), subscriber);
			return subscriber;
		}

		/// <summary>
		/// A remote callback channel is keyed by its session, a local callback by itself. Mono hands
		/// out a new callback proxy on every call, and its proxies never compare equal; the session
		/// is the same for all of them, on .NET and Mono alike.
		/// </summary>
		private static object KeyOf(TCallback callback)
		{
			var channel = callback as IContextChannel;
			return channel?.SessionId ?? (object)callback;
		}

		#endregion

		#region MethodCallMessageWrapper

		/// <summary>
		/// Copies the subscribers under the lock and delivers outside it, so close and fault
		/// handlers can remove entries while delivery runs. A subscriber removed after the copy has
		/// all bits cleared, so its InvokeMethod drops the message.
		/// </summary>
		private void InvokeCallback(MethodCallMessageWrapper wrapper)
		{
			Subscriber<TCallback>[] subscribers;
			using (mSubscribersLock.Lock)
			{
				subscribers = new Subscriber<TCallback>[mSubscribers.Count];
				mSubscribers.Values.CopyTo(subscribers, 0);
			}

			// Send messages to subscribers.
			foreach (var s in subscribers)
				s.InvokeMethod(wrapper);
		}

		#endregion

		#region Event Dispatch

		protected void OnSubscriberCalled(object sender, SubscriberCalledEventArgs e)
		{
			var handler = SubscriberCalled;
			handler?.Invoke(this, e);
		}

		/// <summary>
		/// RemoveSubscriber returns false once the subscriber is gone. So a close and a fault for
		/// the same subscriber raise the service event at most once.
		/// </summary>
		protected virtual void OnSubscriberClosed(object sender, SubscriberEventArgs e)
		{
			if (!RemoveSubscriber((Subscriber<TCallback>)sender))
				return;

			var handler = SubscriberClosed;
			handler?.Invoke(this, e);
		}

		/// <summary>
		/// The Exception is null when the channel faulted, and holds the callback's exception when
		/// an invocation threw.
		/// </summary>
		protected virtual void OnSubscriberFaulted(object sender, SubscriberFaultedEventArgs e)
		{
			if (!RemoveSubscriber((Subscriber<TCallback>)sender))
				return;

			var handler = SubscriberFaulted;
			handler?.Invoke(this, e);
		}

		#endregion

		#region RemoveSubscriber

		/// <summary>
		///     Removes the specified subscriber.
		/// </summary>
		/// <param name="subscriber">The subscriber.</param>
		private bool RemoveSubscriber(Subscriber<TCallback> subscriber)
		{
			using (mSubscribersLock.Lock)
			{
				if (subscriber.Callback == null)
					return false;

				// Looked up by the subscriber itself: a channel that has gone may report another
				// session than the one it was keyed by.
				object key = mSubscribers.FirstOrDefault(entry => entry.Value == subscriber).Key;
				if (key == null)
					return false;

				// Clearing the bits and the queue first stops delivery through any snapshot
				// already taken.
				subscriber.UnsubscribeAll();
				mSubscribers.Remove(key);
				subscriber.Dispose();
				return true;
			}
		}

		#endregion

		#region Cleanup

		/// <summary>
		/// Runs under the lock so no subscribe or unsubscribe interleaves with the clear.
		/// </summary>
		protected override void Cleanup()
		{
			using (mSubscribersLock.Lock)
			{
				mCallbackAggregator.Dispose();

				foreach (var subscriber in mSubscribers.Values)
				{
					subscriber.UnsubscribeAll();
					subscriber.Dispose();
				}

				mSubscribers.Clear();
			}
		}

		#endregion
	}
}

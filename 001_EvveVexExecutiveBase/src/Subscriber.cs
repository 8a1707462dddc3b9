using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.ServiceModel;
using System.Threading;
using EvveVex.Executive.RuntimeSupport;

namespace EvveVex.Executive.Base
{
	/// <summary>
	///     Represents a remote object that wants to receive callbacks.
	/// </summary>
	/// <typeparam name="TCallback">The type of the callback.</typeparam>
	internal class Subscriber<TCallback> : IDisposable where TCallback : class
	{
		#region OperationMethodInfo

		/// <summary>
		/// Index is the method's bit in mSubscribedMethods, assigned in the order reflection yields
		/// the contract methods.
		/// </summary>
		private class OperationMethodInfo
		{
			public MethodInfo MethodInfo;
			public int Index;
			public ContractVersionData Version;
		}

		#endregion

		/// <summary>
		/// Static fields of a generic type, so this map is built once per TCallback and shared by
		/// all its subscribers.
		/// </summary>
		private static readonly Dictionary<string, OperationMethodInfo> sCallbackMethods;
		private static readonly ContractVersionData sMaxCallbackVersion;

		#region Static Constructor

		static Subscriber()
		{
			sCallbackMethods = new Dictionary<string, OperationMethodInfo>();
			sMaxCallbackVersion = FillCallbackMethodsInfo(sCallbackMethods);
		}

		/// <summary>
		///     Reads information about TCallback's methods' attributes and
		///     returns the max contract version that applies to any methods.
		/// </summary>
		/// <param name="operationMethodInfos"></param>
		/// <returns></returns>
		private static ContractVersionData FillCallbackMethodsInfo(
			Dictionary<string, OperationMethodInfo> operationMethodInfos)
		{
			IEnumerable<MethodInfo> operationMethods = typeof (TCallback).GetMethodsWithOperationContractAttribute();
			int methodIndex = 0;

			ContractVersionData maxCallbackVersion = ContractVersionData.None;
			foreach (MethodInfo mi in operationMethods)
			{
				ContractVersionData operationIntroducedOnDate = mi.GetMaxOperationIntroducedInContractVersion();

				// Dictionary.Add throws on a repeated name. Two contract methods with the same
				// name make the static constructor fail.
				operationMethodInfos.Add(mi.Name, new OperationMethodInfo {MethodInfo = mi, Index = methodIndex++, Version = operationIntroducedOnDate});

				// The result is the newest introduced-in version of any method, or None when there
				// are no methods.
				if (maxCallbackVersion.CompareTo(operationIntroducedOnDate) < 0)
					maxCallbackVersion = operationIntroducedOnDate;
			}

			return maxCallbackVersion;
		}

		/// <summary>
		///     Reads the OperationContractAttributes of the specified TCallback method.
		/// </summary>
		[Conditional("DEBUG")]
		private static void CheckIfOperationContractAttrOfEachCallbackMethodIsOneWay(MethodInfo mi)
		{
			var _ = (from OperationContractAttribute attr in mi.GetCustomAttributes(typeof (OperationContractAttribute), true) select attr).ToArray();
		}

		#endregion

		#region SubscriberCalled/SubscriberClosed/SubscriberFaulted

		internal event EventHandler<SubscriberCalledEventArgs> SubscriberCalled;
		internal event EventHandler<SubscriberEventArgs> SubscriberClosed;
		internal event EventHandler<SubscriberFaultedEventArgs> SubscriberFaulted;

		#endregion

		#region Constructors

		internal Subscriber(TCallback callback)
		{
			mTarget = callback;
			// A WCF channel reports closure and faults through these events. Any other object is
			// treated as local and invoked synchronously.
			var communicationObject = mTarget as ICommunicationObject;
			if (communicationObject != null)
			{
				communicationObject.Closed += OnSubscriberClosed;
				communicationObject.Faulted += OnSubscriberFaulted;
				mContext = SubscriberContext.Current;
			}
			else
			{
				mContext = new SubscriberContext(mTarget.GetType().Name);
				mIsLocal = true;
			}

			mMessageQueue = new Queue<IMethodCallMessage>(8);
			// One bit per contract method, all false until subscribed.
			mSubscribedMethods = new BitArray(sCallbackMethods.Count);
		}

		#endregion

		#region Public Properties

		/// <summary>
		///     Gets the callback.
		/// </summary>
		public TCallback Callback
		{
			get { return mTarget; }
		}

		/// <summary>
		///     Gets the context.
		/// </summary>
		public SubscriberContext Context
		{
			get { return mContext; }
		}

		/// <summary>
		///     Gets whether any methods are subscribed.
		/// </summary>
		public bool AnySubscribed
		{
			get
			{
				foreach (bool isSubscribed in mSubscribedMethods)
				{
					if (isSubscribed)
						return true;
				}

				return false;
			}
		}

		#endregion

		#region GetCompatibleValidMethods

		/// <summary>
		///     Gets a list of method names that are compatible with the specified callback contract version.
		/// </summary>
		/// <param name="callbackContractVersion">The callback contract version.</param>
		/// <returns></returns>
		internal string[] GetCompatibleMethods(ContractVersionData callbackContractVersion)
		{
			// Throws ArgumentException for versions this conversion does not accept.
			callbackContractVersion = ConvertOldCallbackContractVersion(callbackContractVersion);

			// Null tells the caller to subscribe everything. Otherwise only methods introduced at
			// or before the client's version are listed.
			if (callbackContractVersion.CompareTo(sMaxCallbackVersion) >= 0)
				return null;

			return (from o in sCallbackMethods.Values
				where (callbackContractVersion.CompareTo(o.Version) >= 0)
				select o.MethodInfo.Name).ToArray();
		}

		/// <summary>
		///     Convert an old client contract version to current for backwards compatibility.
		/// </summary>
		/// <param name="callbackContractVersion">The callback contract version.</param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentException">Unsupported callback version.</exception>
		private ContractVersionData ConvertOldCallbackContractVersion(ContractVersionData callbackContractVersion)
		{
			if (callbackContractVersion.CompareTo(ContractVersionData.None) == 0)
				return CallbackOperationIntroducedOnDateAttribute.MinValue.ContractVersion;

			if (callbackContractVersion.CompareTo(ContractVersionData.Create(1, 0)) == 0)
				return CallbackOperationIntroducedOnDateAttribute.MinValue.ContractVersion;

			if (callbackContractVersion.CompareTo(ContractVersionData.Create(1, 1)) == 0)
				return new CallbackOperationIntroducedOnDateAttribute("2016-01-20").ContractVersion;

			if (callbackContractVersion.CompareTo(ContractVersionData.Create(1, 2)) == 0)
				return new CallbackOperationIntroducedOnDateAttribute("2016-09-13").ContractVersion;

			// Only versions with a Major at least that of the minimum pass through unchanged.
			// Anything else, such as a 1.x beyond 1.2, throws.
			if (callbackContractVersion.Major >= CallbackOperationIntroducedOnDateAttribute.MinValue.ContractVersion.Major)
				return callbackContractVersion;

			throw new ArgumentException("Unsupported callback version.");
		}

		#endregion

		#region Subscriber Supported Methods

		#region Subscribing

		/// <summary>
		///     Subscribes to method.
		/// </summary>
		/// <param name="method">The method to subscribe to.</param>
		internal void Subscribe(string method)
		{
			// The catch turns an unknown name (KeyNotFoundException) or a null name into an
			// ArgumentException that names the contract.
			try
			{
				mSubscribedMethods[sCallbackMethods[method].Index] = true;
			}
			catch (Exception)
			{
				ThrowInvalidMethodException(method);
			}
		}

		/// <summary>
		///     Unsubscribes from method.
		/// </summary>
		/// <param name="method">The method to unsubscribe from.</param>
		internal void Unsubscribe(string method)
		{
			try
			{
				mSubscribedMethods[sCallbackMethods[method].Index] = false;
			}
			catch (Exception)
			{
				ThrowInvalidMethodException(method);
			}

			// Make sure there are no messages left queued for this method (which should be false now)
			using (mMessageQueueLock.Lock)
			{
				// Rotates exactly Count items once. Messages for other methods keep their order,
				// and only this method's pending messages are dropped. A message already dequeued
				// for delivery still runs.
				int count = mMessageQueue.Count;
				for (int i = 0; i < count; i++)
				{
					IMethodCallMessage messageForDeQueue = mMessageQueue.Dequeue();
					if (messageForDeQueue.MethodName != method)
						mMessageQueue.Enqueue(messageForDeQueue);
				}
			}
		}

		/// <summary>
		///     Exception wrapper method.
		/// </summary>
		/// <param name="method">The method.</param>
		/// <exception cref="System.ArgumentException"></exception>
		private static void ThrowInvalidMethodException(string method)
		{
			throw new ArgumentException(string.Format("Method name {0} is not part of the callback contract {1}", method, typeof(TCallback)));
		}

		/// <summary>
		///     Subscribes to all methods.
		/// </summary>
		internal void SubscribeAll()
		{
			// Leaves the queue alone, since adding subscriptions never invalidates pending
			// messages.
			mSubscribedMethods.SetAll(true);
		}

		/// <summary>
		///     Unsubscribes to all methods.
		/// </summary>
		internal void UnsubscribeAll()
		{
			mSubscribedMethods.SetAll(false);

			using (mMessageQueueLock.Lock)
				mMessageQueue.Clear();
		}

		#endregion

		#region Invoke Method

		/// <summary>
		///     Invokes the specified method, if subscribed.
		/// </summary>
		/// <param name="msg">The method call.</param>
		internal void InvokeMethod(IMethodCallMessage msg)
		{
			// Throws KeyNotFoundException if the message's method is not in the contract map.
			if (!mSubscribedMethods[sCallbackMethods[msg.MethodName].Index])
				return;

			using (mMessageQueueLock.Lock)
			{
				// Checked under the queue lock so nothing is enqueued after Dispose or Unsubscribe
				// cleared the queue.
				if (mIsDisposed || !mSubscribedMethods[sCallbackMethods[msg.MethodName].Index])
					return;

				mMessageQueue.Enqueue(msg);

				ScheduleInvocation();
			}
		}

		/// <summary>
		/// The caller must hold mMessageQueueLock. mIsInvocationQueued keeps one delivery chain per
		/// subscriber, so messages arrive one at a time in queue order.
		/// </summary>
		private void ScheduleInvocation()
		{
			if ((0 == mMessageQueue.Count) || mIsInvocationQueued)
				return;

			mIsInvocationQueued = true;

			// Runs on the caller's thread while the queue lock is held. SingleInvoke takes it
			// again, so the lock must be re-entrant. Each further queued message adds one level of
			// recursion through the finally block.
			if (mIsLocal)
			{
				// no point queueing up a thread in this case
				SingleInvoke(null);
				return;
			}

			// UnsafeQueueUserWorkItem does not carry the caller's execution context to the pool
			// thread.
			ThreadPool.UnsafeQueueUserWorkItem(SingleInvoke, null);
		}

		private void SingleInvoke(object state)
		{
			IMethodCallMessage msg;

			using (mMessageQueueLock.Lock)
			{
				if (0 == mMessageQueue.Count)
				{
					mIsInvocationQueued = false;
					return;
				}

				msg = mMessageQueue.Dequeue();
			}

			try
			{
				// MethodBase.Invoke wraps exceptions thrown by the target, including WCF
				// communication errors, in TargetInvocationException. Those become a fault, and
				// the service then removes this subscriber.
				msg.MethodBase.Invoke(mTarget, msg.InArgs);

				var handler = SubscriberCalled;
				handler?.Invoke(this, new SubscriberCalledEventArgs {SubscriberContext = mContext, Message = msg});
			}
			catch (TargetInvocationException tEx)
			{
				var handler = SubscriberFaulted;
				handler?.Invoke(this, new SubscriberFaultedEventArgs {SubscriberContext = mContext, Exception = tEx.InnerException});
			}
			finally
			{
				// Reset before rescheduling, otherwise ScheduleInvocation would see a chain in
				// progress and stop. This runs after a fault too, so the remaining messages are
				// still delivered.
				using (mMessageQueueLock.Lock)
				{
					mIsInvocationQueued = false;
					ScheduleInvocation();
				}
			}
		}

		#endregion

		#endregion

		#region Dispose

		/// <summary>
		/// Repeated calls do nothing. Unhooking the channel events stops a later close or fault
		/// from reaching the service.
		/// </summary>
		public void Dispose()
		{
			using (mMessageQueueLock.Lock)
			{
				if (mIsDisposed)
					return;

				var communicationObject = mTarget as ICommunicationObject;
				if (null != communicationObject)
				{
					communicationObject.Closed -= OnSubscriberClosed;
					communicationObject.Faulted -= OnSubscriberFaulted;
				}

				// Clear up queued messages
				mMessageQueue.Clear();

				// Make sure we are disposed
				mIsDisposed = true;
			}
		}

		#endregion

		#region Event Dispatch

		private void OnSubscriberClosed(object sender, EventArgs e)
		{
			var handler = SubscriberClosed;
			handler?.Invoke(this, new SubscriberEventArgs {SubscriberContext = mContext});
		}

		private void OnSubscriberFaulted(object sender, EventArgs e)
		{
			var handler = SubscriberFaulted;
			handler?.Invoke(this, new SubscriberFaultedEventArgs {SubscriberContext = mContext});
		}

		#endregion

		#region Fields

		private readonly TCallback mTarget;
		private readonly SubscriberContext mContext;
		private readonly BitArray mSubscribedMethods;
		private readonly Queue<IMethodCallMessage> mMessageQueue;
		private bool mIsDisposed;
		private bool mIsInvocationQueued;
		private readonly bool mIsLocal;

		private readonly SmartLock mMessageQueueLock = new SmartLock();

		#endregion
	}
}

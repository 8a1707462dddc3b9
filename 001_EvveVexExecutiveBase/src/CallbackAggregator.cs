using EvveVex.Executive.Base.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using EvveVex.Executive.RuntimeSupport;
using System.Threading;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// Handles events aggregation based on settings specified using <see cref="CallbackAggregationAttribute"/>
    /// </summary>
    public class CallbackAggregator<TCallback> : LoggingWrapper
        where TCallback : class
    {
        /// <summary>
        /// Holds callback invoking functionality
        /// </summary>
        private readonly InvokeCallbackDelegate mCallbackInvoker;

        /// <summary>
        /// Contains methods that require aggregation along with their parameters
        /// </summary>
        private readonly Dictionary<string, CallbackInfo> mCallbacksToAggregate;

        /// <summary>
        /// Contains callbacks that were wrapped up for firing
        /// </summary>
        private List<MethodCallMessageWrapperEx> mCallbackMessages;

        /// <summary>
        /// Serves as a lock allowing one thread at a time to finish callback aggregation
        /// </summary>
        private readonly SmartLock mPublicLock = new SmartLock();

        /// <summary>
        /// Contains number of callbacks that have been requested to be fired
        /// </summary>
        private long mCallRequested;

        /// <summary>
        /// Takes value either 0 or 1, 1 - if firing events in progress, 0 - otherwise
        /// </summary>
        private long mCallExecuting;

        /// <summary>
        /// Serves as a dispatcher firing events at desired time
        /// </summary>
        private Timer mCallbackTimer;

        /// <summary>
        /// Contains values for the earliest callback among eligible for obligatory firing
        /// </summary>
        private long mSmallestCallbackDueTicks = Int64.MaxValue;

        /// <summary>
        /// A structure holding a wrapped event call to be processed I.E. aggregated, combined, and fired
        /// </summary>
        private class MethodCallMessageWrapperEx
        {
            /// <summary>
            /// Millisecond interval duration
            /// </summary>
            private const int MILLISECONDS_PRECISION = 100;

            /// <summary>
            /// Specifies extra capacity reserved in the inner collection
            /// </summary>
            private const int OPTIMAL_SIZE = 16;
            /// <summary>
            /// Serves as an instruction for processing a woven event I.E. aggregation settings
            /// </summary>
            public readonly CallbackInfo CallbackInfo;

            /// <summary>
            /// Contains the event 'as is'
            /// </summary>
            public readonly MethodCallMessageWrapper Wrapper;

            /// <summary>
            /// Contains set of arguments the event was raised with 
            /// </summary>
            public readonly ArrayList Elements;

            /// <summary>
            /// Specifies the time the event should be fired balancing between aggregating time and response time depending on the 
            /// aggregation settings
            /// </summary>
            public readonly long CallDueTicks;

            /// <summary>
            /// Initializes the wrapper preparing it for aggregation
            /// </summary>
            /// <param name="callbackInfo">Holds the event description, including flags responsible for aggregation</param>
            public MethodCallMessageWrapperEx(CallbackInfo callbackInfo, MethodCallMessageWrapper wrapper)
            {
                CallbackInfo = callbackInfo;
                Wrapper = wrapper;
                // Grouping callbacks are expected to carry a single array as their first argument;
                // the elements are copied out so later calls can be appended without touching the
                // caller's array.
                if (callbackInfo.Settings.CallbackGrouping)
                {
                    Array array = (Array)wrapper.Args[0];
                    // Extra capacity lets a few subsequent payloads merge in without the list
                    // reallocating.
                    Elements = new ArrayList(array.Length + OPTIMAL_SIZE);
                    Elements.AddRange(array);
                }
                else
                {
                    // Non-grouping calls keep an empty list, so GetMessage returns the wrapper
                    // with its arguments untouched.
                    Elements = new ArrayList(0);
                }
                // Integer division rounds the delay down to a multiple of 100 ms; for example 250
                // becomes 2, giving a 200 ms delay, and anything under 100 gives no delay at all.
                int intervalMilliseconds = callbackInfo.Settings.MaxDelayBetweenCallbacks / MILLISECONDS_PRECISION;
                // The due time is counted from when the wrapper is created, not from the latest
                // merged call, so merging never postpones delivery.
                CallDueTicks = DateTime.Now.Ticks + (intervalMilliseconds * MILLISECONDS_PRECISION * TimeSpan.TicksPerMillisecond);
            }

            /// <summary>
            /// Return the wrapper after completing aggregation
            /// </summary>
            public MethodCallMessageWrapper GetMessage()
            {
                // The merged elements are written back as a typed array of ElementType because the
                // callback signature expects TElement[], not object[].
                if (Elements.Count > 0)
                {
                    Wrapper.Args[0] = Elements.ToArray(this.CallbackInfo.ElementType);
                }
                return Wrapper;
            }
        }
       
        /// <summary>
        /// Specifies a method holding array of elements of type <typeparamref name="TData"/>
        /// </summary>
        public delegate void GroupEvent<TData>(TData[] arrayData);

        /// <summary>
        /// Holds callback aggregation settings
        /// </summary>
        private class CallbackInfo
        {
            public readonly CallbackAggregationAttribute Settings;
            public readonly Type ElementType;
            public CallbackInfo(CallbackAggregationAttribute settings, Type elementType)
            {
                Settings = settings;
                ElementType = elementType;
            }
        }

        /// <summary>
        /// Collects the methods of the type and of all interfaces it inherits
        /// </summary>
        private static void GetMethodsRecursively(Type type, HashSet<MethodInfo> methods)
        {
            // GetMethods on an interface does not return members of the interfaces it inherits, so
            // those are collected by walking GetInterfaces; the HashSet removes duplicates from
            // diamond inheritance.
            MethodInfo[] typeMethods = type.GetMethods();
            methods.UnionWith(typeMethods);
            foreach (Type baseType in type.GetInterfaces())
            {
                GetMethodsRecursively(baseType, methods);
            }
        }

        public CallbackAggregator(ICallbackInvoker<TCallback> callbackInvoker)
        {
            InitLogging(LogSourceType.Service, "EventAggregator");
            mCallbacksToAggregate = new Dictionary<string, CallbackInfo>();

            Type interfaceType = typeof(TCallback);
            HashSet<MethodInfo> methods = new HashSet<MethodInfo>();
            GetMethodsRecursively(interfaceType, methods);
            mCallbackMessages = new List<MethodCallMessageWrapperEx>(methods.Count);
            foreach (MethodInfo method in methods)
            {
                object[] attributes = method.GetCustomAttributes(typeof(CallbackAggregationAttribute), false);  // Filters out C# 5.0's CompilerGeneratedAttribute & others
                if (attributes.Length > 0)
                {
                    CallbackAggregationAttribute callbackSettings = (CallbackAggregationAttribute)attributes[0];
                    var parameters = method.GetParameters();
                    // Only grouping methods with exactly one parameter are registered; any other
                    // attributed method goes straight to the original invoker.
                    if (callbackSettings.CallbackGrouping && parameters.Length == 1)
                    {
                        var elementType = parameters[0].ParameterType.GetElementType();
                        // Add throws on a duplicate name, so two aggregated overloads with the
                        // same method name would fail construction.
                        mCallbacksToAggregate.Add(method.Name, new CallbackInfo(callbackSettings, elementType));
                    }
                }
            }

            if (mCallbacksToAggregate.Count > 0)   // do not instantiate EventAggregator if archetype callback interface does not require so
            {
                // The original invoker is stored before the delegate is replaced, so calls that
                // are not aggregated, and batched deliveries, still reach it.
                mCallbackInvoker = callbackInvoker.CallbackInvoker;
                callbackInvoker.CallbackInvoker = InvokeCallback;
                // The timer starts disarmed; ScheduleTimerUnsafe arms it as a one-shot whenever a
                // message is queued.
                mCallbackTimer = new Timer(DoFireGroupEvent, null, Timeout.Infinite, Timeout.Infinite);
            }
        }

        protected override void Cleanup()
        {
            try
            {
                // When no method needed aggregation the timer was never created, hence the null
                // check.
                if (mCallbackTimer != null) mCallbackTimer.Dispose();
                mCallbackTimer = null;
                base.Cleanup();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        public void InvokeCallback(MethodCallMessageWrapper wrapper)
        {
            using (mPublicLock.Lock)
            {
                CallbackInfo callbackInfo = null;
                // Methods without aggregation settings are invoked at once under the lock, which
                // keeps them ordered relative to queued messages.
                if (!mCallbacksToAggregate.TryGetValue(wrapper.MethodName, out callbackInfo))
                {
                    mCallbackInvoker(wrapper);
                    return;
                }
                
                // Yes, this is the place for applying callback aggregating sorcery
                if (mCallbackMessages.Count == 0) // nothing to aggregate with - pretty simple
                {
                    mCallbackMessages.Add(new MethodCallMessageWrapperEx(callbackInfo, wrapper));
                }
                else // see if can aggregate this call with previous calls - now only last call can be aggregated
                {
                    MethodCallMessageWrapperEx messages = mCallbackMessages[mCallbackMessages.Count - 1];
                    // Merging is only tried with the most recent queued message, so calls of the
                    // same method separated by a different call are never combined and the
                    // original order is kept.
                    if (callbackInfo.Settings.CallbackGrouping && (messages.Wrapper.MethodName == wrapper.MethodName))  
                    {                       
                        // For simplicity sake, right now let's allow only one argument...
                        Array payload = (Array)wrapper.Args[0];
                        // When the combined size would exceed the limit, a new message starts
                        // instead and the earlier one keeps its own due time.
                        if (messages.Elements.Count + payload.Length > callbackInfo.Settings.MaxGroupedArgumentArraySize)
                        {
                            mCallbackMessages.Add(new MethodCallMessageWrapperEx(callbackInfo, wrapper));
                        }
                        else        // aggregating event
                        {
                            messages.Elements.AddRange(payload);
                        }
                    }
                    else     // the last call cannot be aggregated do the wrapping                    
                    {
                        mCallbackMessages.Add(new MethodCallMessageWrapperEx(callbackInfo, wrapper));
                    }
                }

                // Only the message just added or extended can lower the earliest due time; older
                // entries were already counted.
                long dueTicks = mCallbackMessages[mCallbackMessages.Count - 1].CallDueTicks;
                if (mSmallestCallbackDueTicks > dueTicks) mSmallestCallbackDueTicks = dueTicks;
                ScheduleTimerUnsafe();
            }
        }

        private void ScheduleTimerUnsafe()
        {
            Int64 currentTicks = DateTime.Now.Ticks;
            // A due time already in the past gives a delay of zero, so the timer fires at once.
            Int64 dueTicks = 0;
            if (mSmallestCallbackDueTicks > currentTicks)
            {
                // Ticks are converted to milliseconds for Timer.Change; for example 5,000,000
                // ticks ahead gives 500 ms.
                dueTicks = (mSmallestCallbackDueTicks - currentTicks) / TimeSpan.TicksPerMillisecond;
            }
            mCallbackTimer.Change(dueTicks, Timeout.Infinite);
        }


        private int GetLastCallbackIndexToBeCalledUnsafe(long currentTicks)
        {
            // The scan runs from the end because due times normally grow with queue position;
            // every message up to the last one that is due is delivered, even if it is not due yet
            // itself, so order is kept.
            for (int i = mCallbackMessages.Count - 1; i >= 0; i--)
            {
                if (mCallbackMessages[i].CallDueTicks <= currentTicks)
                    return i;
            }
            return -1;
        }

        private void DoFireGroupEvent(object state)
        {
            do
            {                    
                // Only one thread delivers at a time; mCallExecuting acts as the guard flag.
                if (Interlocked.CompareExchange(ref mCallExecuting, 1L, 0L) == 0)
                {
                    // The request flag is cleared before collecting, so any timer tick that
                    // arrives during delivery sets it again and forces another pass.
                    Interlocked.Exchange(ref mCallRequested, 0L);

                    var calls = new Queue<MethodCallMessageWrapper>();
                    using (mPublicLock.Lock)
                    {
                        var lastCallbackIndex = GetLastCallbackIndexToBeCalledUnsafe(DateTime.Now.Ticks);
                        if (lastCallbackIndex >= 0)
                        {
                            for (int i = 0; i <= lastCallbackIndex; i++)
                            {
                                calls.Enqueue(mCallbackMessages[i].GetMessage());
                            }
                            mCallbackMessages.RemoveRange(0, lastCallbackIndex + 1);
                        }
                    }
                    // Callbacks run outside mPublicLock, so a slow subscriber does not block
                    // InvokeCallback callers. A call that throws is logged, and the calls after it
                    // and the reset of mCallExecuting below still happen.
                    while (calls.Count > 0)
                    {
                        var message = calls.Dequeue();
                        try
                        {
                            mCallbackInvoker(message);
                        }
                        catch (Exception ex)
                        {
                            LogError(ex);
                        }
                    }
                    using (mPublicLock.Lock)
                    {
                        // The earliest due time is recomputed from what is still queued, including
                        // messages added while delivery ran.
                        mSmallestCallbackDueTicks = Int64.MaxValue;
                        for (int i = 0; i < mCallbackMessages.Count; i++)
                        {
                            var current = mCallbackMessages[i];
                            if (mSmallestCallbackDueTicks > current.CallDueTicks) mSmallestCallbackDueTicks = current.CallDueTicks;
                        }
                        if (mCallbackMessages.Count > 0)
                        {
                            ScheduleTimerUnsafe();
                        }
                    }

                    Interlocked.Exchange(ref mCallExecuting, 0L);
                    // The loop repeats only if another tick came in while this pass ran; otherwise
                    // that tick's work would be lost.
                    if (Interlocked.Read(ref mCallRequested) != 1) break;                   
                }
                else
                {
                    // A tick that finds delivery in progress leaves a request for the running
                    // thread; it loops again only if that thread has already finished.
                    Interlocked.Exchange(ref mCallRequested, 1L);
                    if (Interlocked.Read(ref mCallExecuting) != 0) break;
                }                
            } while (true);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using EvveVex.Executive.Base.Interfaces;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// Dispatches internal events to subscribers. Clients are required to unsubscribe from events.
    /// This class is not thread-safe and can only be called from a single thread.
    /// </summary>
    public sealed class EventManager : LoggingWrapper, IEventManager
    {
        /// <summary>
        /// Default logging source info
        /// </summary>
        private const string LOGGING_SOURCE_CAPTION = "Base";
        private const string LOGGING_SOURCE_ID = "EventManager";

        /// <summary>
        /// Describes internal structure an event is identified by.        
        /// </summary>
        struct Endpoint : IEquatable<Endpoint>
        {
            /// <summary>
            /// Contains target the event is raised on.
            /// </summary>
            public object Target;

            /// <summary>
            /// Specifies event name.
            /// </summary>
            public string EventName;

            /// <summary>
            /// Initializes <see cref="Target"/> and <see cref="EventName"/> using argument values.
            /// </summary>
            /// <param name="t"><see cref="Target"/> value initializer</param>
            /// <param name="n"><see cref="EventName"/> value initializer</param>
            public Endpoint(object t, string n)
            {
                Target = t;
                EventName = n;
            }

            /// <summary>
            /// Checks if all class members of two instances are equal.
            /// </summary>
            /// <param name="other">Another instance to compare with</param>
            /// <returns>Returns true if instances are equal; false otherwise <see cref="EventManager.Endpoint" />.</returns>
            public bool Equals(Endpoint other)
            {
                // Targets are compared by reference. Endpoint has no GetHashCode override, so
                // dictionary lookups rely on the default struct hashing.
                return (this.Target == other.Target &&
                        this.EventName == other.EventName);
            }
        }

        /// <summary>
        /// Holds information on an event.
        /// </summary>
        private class EventData
        {
            /// <summary>
            /// Contains a reference to the target object this event is fired on.
            /// </summary>
            public readonly object Target;

            /// <summary>
            /// Contains event name.
            /// </summary>
            public readonly string EventName;

            /// <summary>
            /// Contains extra data <see cref="EventArgsEx"/> the event was fired with (optional).
            /// </summary>
            public readonly EventArgsEx EventArgs;

            /// <summary>
            /// Initializes <see cref="Target"/>, <see cref="EventName"/> and <see cref="EventArgs"/>
            /// using argument values.
            /// </summary>
            /// <param name="target"><see cref="Target"/> value initializer</param>
            /// <param name="eventName"><see cref="EventName"/> value initializer</param>
            /// <param name="eventArgs"><see cref="EventArgs"/> value initializer</param>
            public EventData(object target, string eventName, EventArgsEx eventArgs)
            {
                Target = target;
                EventName = eventName;
                EventArgs = eventArgs;
            }
        }

        /// <summary>
        /// Contains registered subscribers grouped by endpoint.
        /// </summary>        
        private Dictionary<Endpoint, BaseEvent> mSubscribers;

        /// <summary>
        /// Stores events which were fired but were suspended.
        /// </summary>
        private List<EventData> mEventsToFire = new List<EventData>();

        /// <summary>
        /// Keeps track of suspended objects and tracks suspend count for each object.
        /// </summary>
        private Dictionary<object, int> mSuspendedObjects = new Dictionary<object, int>();

        /// <summary>
        /// Called when object is being disposed. Unsubscribes object from all its endpoints.
        /// </summary>
        private EventShim mDisposedHandler;

        /// <summary>
        /// Default suspend count for an object being suspended.
        /// </summary>
        private const int DEFAULT_SUSPEND_COUNT = 1;

        /// <summary>
        /// Initializes event manager instance with default event concurrency.
        /// </summary>
        public EventManager()
        {
            Init(Environment.ProcessorCount);
        }

        /// <summary>
        /// Initializes event manager instance with given event concurrency.
        /// </summary>
        /// <param name="eventConcurrency">The event concurrency.</param>
        public EventManager(int eventConcurrency)
        {
            Init(eventConcurrency);
        }

        private void Init(int eventConcurrency)
        {
            InitLogging(LOGGING_SOURCE_ID, LogSourceType.Service, LOGGING_SOURCE_CAPTION);
            mSubscribers = new Dictionary<Endpoint, BaseEvent>();
            mDisposedHandler = new EventShim(new EventHandler(this.EventManager_Disposed));
        }

        protected override void Cleanup()
        {
            foreach (BaseEvent be in mSubscribers.Values)
            {
                be.Dispose();
            }
            if (mSuspendedObjects.IsNullOrEmpty() == false)
            {
                LogWarning("The following objects are suspended:{0}{1}",
                    Environment.NewLine,
                    mSuspendedObjects.ToString(Environment.NewLine, "", kvp => kvp.Key.ToString(), false));
            }
            mSuspendedObjects.Clear();
            if (mEventsToFire.IsNullOrEmpty() == false)
            {
                LogWarning("The following events are still not performed:{0}{1}",
                    Environment.NewLine,
                    mEventsToFire.ToString(Environment.NewLine, "", evt => string.Format("object: {0}; event name: {1}", evt.Target, evt.EventName), false));
            }
            mEventsToFire.Clear();
            base.Cleanup();
        }

        /// <summary>
        /// Dispatches event to a single endpoint.
        /// </summary>
        /// <param name="endPoint">An endpoint event is going to be dispatched to.</param>
        /// <param name="sender">Raises the event.</param>
        /// <param name="a">Argument object for the event</param>
        private void SingleFire(Endpoint endPoint, object sender, EventArgs a)
        {
            BaseEvent subscribers;
            if (mSubscribers.TryGetValue(endPoint, out subscribers))
            {
                subscribers.Fire(sender, a);
            }
        }

        /// <summary>
        /// Fires an event identified by its name on an endpoint represented by a target object.
        /// Events are dispatched to endpoints using the object's type. First, events are fired on the object itself,
        /// then on its interface types, then based on super-type lookup starting with the most derived class and
        /// ending up with the base type.
        /// </summary>
        /// <param name="eventName">The event name.</param>
        /// <param name="target">The target object.</param>
        /// <param name="sender">The object which raises the event.</param>
        /// <param name="a">Argument object for the event.</param>
        private void FireInternal(string eventName, object target, object sender, EventArgsEx a)
        {
            // Events from a disposed sender are dropped, including ones released from a suspend
            // queue after disposal.
            if (sender is IDisposableEx && (sender as IDisposableEx).IsDisposed) return;
            Endpoint endpoint = new Endpoint(target, eventName);
            Type type = target.GetType();

            // Fire to the object itself
            SingleFire(endpoint, sender, a);

            // Fire to the object's interface types

            Type[] interfaceTypes = type.GetInterfaces();
            // Subscriptions made on a Type as the target receive events of every instance
            // implementing that interface.
            foreach (Type t in interfaceTypes)
            {
                endpoint.Target = t;
                SingleFire(endpoint, sender, a);
            }

            // Fire to the object's base types

            endpoint.Target = type;
            // Walks from the concrete type to its base types and stops before object;
            // subscriptions on typeof(object) never fire.
            while ((Type)endpoint.Target != typeof(object) && endpoint.Target != null)
            {
                SingleFire(endpoint, sender, a);
                endpoint.Target = ((Type)endpoint.Target).BaseType;
            }
        }

        /// <summary>
        /// Suspends events of a given object. This method uses counter to track subsequent calls to suspend. For example,
        /// if object is suspended multiple times, the same amount of calls should be made to <see cref="ResumeObject"/>
        /// to actually fire refused events.
        /// </summary>
        /// <param name="target">The target object.</param>
        private void SuspendObject(object target)
        {
            int count;
            if (mSuspendedObjects.TryGetValue(target, out count) == false)
            {
                mSuspendedObjects.Add(target, DEFAULT_SUSPEND_COUNT);
            }
            else
            {
                mSuspendedObjects[target] = count + 1;
            }
        }

        /// <summary>
        /// Resumes an object after it had been suspended with use of <see cref="SuspendObject"/>.
        /// </summary>
        /// <param name="target">The target object.</param>
        /// <returns>Returns true if object has been resumed; false otherwise.</returns>
        private bool ResumeObject(object target)
        {
            int suspendCount;
            if (mSuspendedObjects.TryGetValue(target, out suspendCount) == false)
            {
                LogWarning("Resuming a non-suspended object: {0}", target.ToString());
                return false;
            }
            // Each Suspend needs a matching Resume; only the call that removes the entry reports a
            // resume, so the queued events fire once.
            if (suspendCount > DEFAULT_SUSPEND_COUNT)
            {
                --suspendCount;
                mSuspendedObjects[target] = suspendCount;
                return false;
            }
            else
            {
                if (suspendCount < DEFAULT_SUSPEND_COUNT)
                {
                    LogWarning("Resuming a non-suspended object {0}; suspended count = {1}",
                        target.ToString(), suspendCount);
                }
                mSuspendedObjects.Remove(target);
                return true;
            }
        }

        #region IEventManager Members

        /// <summary>
        /// <para>Dispatches event with extra arguments.</para>
        /// <para>This method is used to transfer arguments which are not intended
        /// to transfer between appdomains.</para>
        /// </summary>
        /// <param name="eventName">The event name.</param>
        /// <param name="sender">The object which raises the event.</param>
        /// <param name="a">Argument object for the event.</param>
        public void Fire(string eventName, object sender, EventArgsEx a)
        {
            if (IsSuspended(sender))
            {
                // Events are queued in arrival order and keep the sender as their target.
                mEventsToFire.Add(new EventData(sender, eventName, a));
            }
            else
            {
                FireInternal(eventName, sender, sender, a);
            }
        }

        /// <summary>
        /// Subscribes to an event raised from an object (event emitter).
        /// </summary>
        /// <param name="target">The event emmitter.</param>
        /// <param name="eventName">Name of the event.</param>
        /// <param name="handler">A method to call when event is being raised.</param>
        /// <remarks>Event subscribers should call <see cref="Unsubscribe"/> in order to release event subscription.</remarks>
        public void Subscribe(object target, string eventName, EventHandler handler)
        {
            BaseEvent subscribers;
            Endpoint endpoint = new Endpoint(target, eventName);
            if (mSubscribers.TryGetValue(endpoint, out subscribers) == false)
            {
                // A Type may be passed as the target to subscribe for all instances of that type.
                Type targetType = endpoint.Target as Type;
                if (targetType == null)
                {
                    targetType = endpoint.Target.GetType();
                }
                subscribers = new BaseEvent(String.Format("{0}.{1}", targetType.Name, eventName));

                mSubscribers.Add(endpoint, subscribers);
            }
            subscribers.Add(handler);

            // Adding the shim on every Subscribe attaches one handler per call; Unsubscribe
            // removes one per call.
            if (target is IDisposableEx)
            {
                (target as IDisposableEx).Disposed += (EventHandler)mDisposedHandler;
            }
        }

        private void EventManager_Disposed(object sender, EventArgs e)
        {
            // Keys are copied first because removing entries while enumerating the dictionary
            // would throw.
            Endpoint[] endpoints = new Endpoint[mSubscribers.Count];
            mSubscribers.Keys.CopyTo(endpoints, 0);
            foreach (Endpoint endpoint in endpoints)
            {
                // Every endpoint of the disposed object is dropped, whatever handlers it still
                // held.
                if (endpoint.Target == sender)
                {
                    mSubscribers.Remove(endpoint);
                }
            }
        }

        /// <summary>
        /// Subscribes from an event raised from an object (event emitter).
        /// </summary>
        /// <param name="target">The event emmitter.</param>
        /// <param name="eventName">Name of the event.</param>
        /// <param name="handler">A method to call when event is being raised.</param>
        public void Unsubscribe(object target, string eventName, EventHandler handler)
        {
            Endpoint endpoint = new Endpoint(target, eventName);
            BaseEvent subscribers;
            if (mSubscribers.TryGetValue(endpoint, out subscribers))
            {
                subscribers.Remove(handler);
                if (subscribers.Count == 0)
                {
                    mSubscribers.Remove(endpoint);
                }
            }
            if (target is IDisposableEx)
            {
                (target as IDisposableEx).Disposed -= (EventHandler)mDisposedHandler;
            }
        }

        /// <summary>
        /// Suspends an object temporarily. Subsequent events for this object will not be fired until
        /// object is resumed with <see cref="Resume"/> method.
        /// </summary>
        /// <param name="targets">An array of target objects which to suspend.</param>
        public void Suspend(params object[] targets)
        {
            if (targets.IsNullOrEmpty()) return;
            foreach (object target in targets)
            {
                SuspendObject(target);
            }
        }

        /// <summary>
        /// Resumes an object with enqueued events. Events are not dispatched during
        /// suspend period; however, once the object is resumed, all enqueued events are
        /// fired.
        /// </summary>
        /// <param name="targets">An array of target objects which to resume.</param>
        public void Resume(params object[] targets)
        {
            if (targets.IsNullOrEmpty()) return;
            var uniqueResumedTargets = new Dictionary<object, int>();
            foreach (object target in targets)
            {
                if (ResumeObject(target))
                {
                    // Add throws when the same target is passed twice and both calls resume it,
                    // which can only happen for a count below one.
                    uniqueResumedTargets.Add(target, DEFAULT_SUSPEND_COUNT);
                }
            }
            List<EventData> remaining = new List<EventData>();
            // The queue is emptied and walked over a copy because handlers fired here may call
            // Fire and add to mEventsToFire.
            EventData[] queued = mEventsToFire.ToArray();
            mEventsToFire.Clear();
            foreach (EventData evt in queued)
            {
                if (uniqueResumedTargets.ContainsKey(evt.Target))
                {
                    // Queued events for resumed targets fire in their original order; other events
                    // stay queued.
                    FireInternal(evt.EventName, evt.Target, evt.Target, evt.EventArgs);
                }
                else
                {
                    remaining.Add(evt);
                }
            }
            // Events still held keep their place before any queued by a handler during the loop.
            mEventsToFire.InsertRange(0, remaining);
        }

        /// <summary>
        /// Returns true if given object is currently suspended.
        /// </summary>
        /// <param name="target">Object to check if is currently suspended.</param>
        /// <returns>Returns true if given object is currently suspended; false otherwise.</returns>
        public bool IsSuspended(object target)
        {
            int suspendCount;
            if (mSuspendedObjects.TryGetValue(target, out suspendCount) == false)
            {
                return false;
            }
            return suspendCount > 0;
        }

        #endregion
    }
}

using System;
using System.Collections.Generic;
using EvveVex.Executive.Base.Interfaces;
using EvveVex.Executive.RuntimeSupport;
using System.Linq;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// A simple disposable class with reference counting and deferred disposal.
    /// </summary>
    public abstract class DisposableObject : IDisposableEx, IDependable
    {
        /// <summary>
        /// Describes report about references of this object.
        /// </summary>        
        private class ActiveReferenceReport
        {
            /// <summary>
            /// Holds the reference to owner of this class.
            /// </summary>
            private readonly DisposableObject mDisposableTarget;

            /// <summary>
            /// Holds all references and corresponding string descriptions.
            /// </summary>
            private readonly System.Collections.Generic.Dictionary<object, string> mReferenceInfoStore = new System.Collections.Generic.Dictionary<object,string>();

            /// <summary>
            /// Constructor takes the owner of this class instance.
            /// </summary>
            /// <param name="disposableObject">Owner of this class instance.</param>
            public ActiveReferenceReport(DisposableObject disposableObject)
            {
                mDisposableTarget = disposableObject;
            }

            /// <summary>
            /// Adds reference to collection and creates a string, which descibes it.
            /// </summary>
            /// <param name="token">Reference token, which identifies reference to object.</param>
            public void AddReferenceInfo(object token)
            {
                // A repeated token overwrites its stack trace, so the report keeps one entry per
                // token while the count may be higher.
                mReferenceInfoStore[token] = (StackTraceUtilities.GetStackTrace(System.Threading.Thread.CurrentThread)).ToString();
            }

            /// <summary>
            /// Removes reference with description from collection.
            /// </summary>
            /// <param name="token">Reference token, which identifies reference to object.</param>
            public void RemoveReferenceInfo(object token)
            {
                mReferenceInfoStore.Remove(token);
            }

            /// <summary>
            /// Produces a text report on active references which this object
            /// has taken over time.
            /// </summary>
            /// <returns>Text report on active references object has.</returns>            
            public string GetActiveReferencesReport(bool detailed)
            {
                return string.Format(@" - Object of type {0}, State=""{1}"", RefCount={2}.", mDisposableTarget.GetType().Name,
                                                                                           mDisposableTarget.mDisposeState,
                                                                                           mDisposableTarget.mRefCount) + (detailed ? GetActiveReferenceInfo() : string.Empty);
            }

            /// <summary>
            /// Produces a text report on active references which this object
            /// has taken over time.
            /// </summary>
            /// <returns>Text report on active references object has.</returns>            
            private string GetActiveReferenceInfo()
            {
                if (mReferenceInfoStore.Count == 0) return string.Empty;
                int n = 0 /* just for formatting */;
                return mReferenceInfoStore.Aggregate(" References taken:", (accumulated, current) => accumulated + string.Format("{0} --> Reference #{1} taken {2}",
                                                                                                                              Environment.NewLine,
                                                                                                                              ++n,
                                                                                                                              current.Value));
            }
        }

        /// <summary>
        /// Holds disposing state of differrent objects.
        /// </summary>
        private enum DisposeState
        {
            Alive = 0,
            DisposePending = 1,             // dispose needed
            Disposing = 2,                  // run disposal procedure
            Disposed = 3                    // disposal procedure ran                    
        }

        /// <summary>
        /// Holds the objects this object depends on; their references are released on dispose.
        /// </summary>
        private readonly List<IDependable> mDependencies = new List<IDependable>();

        /// <summary>
        /// Holds disposal state of this object.
        /// </summary>
        volatile DisposeState mDisposeState;

        /// <summary>
        /// Keeps reference counter.
        /// </summary>
        volatile int mRefCount;

        /// <summary>
        /// Contains information on all references object has taken.
        /// </summary>
        private readonly ActiveReferenceReport mActiveReferenceReport;

        /// <summary>
        /// Produces a text report on active references which this object
        /// has taken over time.
        /// </summary>
        /// <returns>Text report on active references object has.</returns>
        public string GetActiveReferencesReport(bool detailed)
        {
            lock (mActiveReferenceReport)
                return mActiveReferenceReport.GetActiveReferencesReport(detailed);
        }

        /// <summary>
        /// Constructor call MUST precede any InstanceOf()-based type lookups.
        /// </summary>
        protected DisposableObject()
        {
            mDisposeState = DisposeState.Alive;
            LifetimeTracking.Register(this);
            mActiveReferenceReport = new ActiveReferenceReport(this);
        }

        /// <summary>
        /// Notification which is fired just before this object is about to be disposed
        /// </summary>
        public event EventHandler Disposing;

        /// <summary>
        /// Notification which is fired once this object is disposed
        /// </summary>
        public event EventHandler Disposed;

        /// <summary>
        /// Allows the object to release its resources and callback chain without actually tearing 
        /// the object or its protocol consumer down. Cleanup() CAN be invoked multiple times on the 
        /// same object.
        /// </summary>
        protected abstract void Cleanup();

        /// <summary>
        /// Calling Dispose by itself does not imply actual shutdown, e.g. it can just 
        /// bring the object down to an idle state. If Dispose was called on a referenced
        /// object the call will be deferred until all references are invalidated.
        /// References to dependencies are released after cleanup.
        /// </summary>
        public void Dispose()
        {
            // The reference report's lock also guards the count and the state, so a Dispose and a
            // ReleaseRef on other threads neither both run the disposal nor both leave it pending.
            lock (mActiveReferenceReport)
            {
                // Repeated or nested Dispose calls are ignored once disposal has started or ended.
                if (!IsAlive) return;
                // While references are held, disposal is only marked; the last ReleaseRef completes
                // it.
                if (mRefCount > 0)
                {
                    mDisposeState = DisposeState.DisposePending;
                    return;
                }
                // The state is set before handlers and Cleanup run, so GetRef returns null and any
                // re-entrant Dispose returns at once.
                mDisposeState = DisposeState.Disposing;
            }
            if (Disposing != null)
            {
                Disposing(this, null);
            }
            Cleanup();                                     // call cleanup on this object
            // Dependencies are released with this object as the token, matching GetRef(this) in
            // AddDependency, so each one may then finish its own pending disposal.
            mDependencies.ForEach(o => o.ReleaseRef(this));
            mDisposeState = DisposeState.Disposed;

            GC.SuppressFinalize(this);
            if (Disposed != null)
            {
                Disposed(this, null);
            }
        }

        /// <summary>
        /// Throws an exception if object was disposed.
        /// </summary>
        public void EnsureAlive()
        {
            if (!IsAlive) throw new ObjectDisposedException(ToString());
        }

        public void AddDependency(IDependable dependingOn)
        {
            // GetRef returns null for a dependency already being disposed; there is no reference
            // to release then, so nothing is stored.
            IDependable dependency = dependingOn.GetRef(this);
            if (dependency != null)
                mDependencies.Add(dependency);
        }

        /// <summary>
        /// Warining: GetRef returns null once the object is being disposed or is disposed; the token
        /// is needed in order to release the reference in the very same way as it was taken. Token is matched
        /// against what was taken, so it needs to be identical.
        /// </summary>
        /// <param name="token">Token is usually the "holder" which is forbidden from being disposed. token = this</param>
        public IDependable GetRef(object token)
        {
            // A DisposePending object still hands out references, which postpones its disposal
            // further.
            lock (mActiveReferenceReport)
            {
                if (!IsAlive) return null;
                mActiveReferenceReport.AddReferenceInfo(token);
                ++mRefCount;
            }
            return this;
        }

        /// <summary>
        /// Releases a reference taken with <see cref="GetRef"/>. If a dispose is pending and
        /// this was the last reference, the object gets disposed.
        /// </summary>
        public void ReleaseRef(object token)
        {
            // A release that brings the count to zero completes a pending dispose in this call, on
            // the releasing thread, once the lock is released.
            lock (mActiveReferenceReport)
            {
                mActiveReferenceReport.RemoveReferenceInfo(token);
                if (--mRefCount != 0 || !IsDisposePending) return;
            }
            Dispose();
        }

        /// <summary>
        /// Returns the current reference count.
        /// </summary>
        public int RefCount { get { return mRefCount; } }

        /// <summary>
        /// Returns true if this object was disposed properly and thus not accepting
        /// temporary references
        /// </summary>
        public bool IsDisposed { get { return mDisposeState == DisposeState.Disposed; } }

        /// <summary>
        /// Returns true if the disposal procedure of this object is currently running.
        /// </summary>
        public bool IsDisposing{ get { return mDisposeState == DisposeState.Disposing; } }

        /// <summary>
        /// Returns true if dispose was called on this object but the actual release cannot 
        /// take place because there are still temporary references to it
        /// </summary>
        public bool IsDisposePending { get { return mDisposeState == DisposeState.DisposePending; } }

        /// <summary>
        /// Returns the dispose status of this object; not accepting temporary
        /// references is dead
        /// </summary>
        public bool IsAlive { get { return mDisposeState != DisposeState.Disposed && mDisposeState != DisposeState.Disposing; } }

        /// <summary>
        /// Each access takes a new reference; the returned token must be disposed exactly once,
        /// usually through a using block, to release it.
        /// </summary>
        public IDisposable SelfReferenceScope
        {
            get
            {  
                return new SelfReferenceToken(this);
            }
        }

        /// <summary>
        /// Provides pairing between GetRef and ReleaseRef methods on an object.
        /// </summary>
        public class SelfReferenceToken : IDisposable
        {
            private readonly DisposableObject mParent;

            /// <summary>
            /// Initializes reference to the parent object, call GetRef on it and allows pairing the ReleaseRef proper
            /// </summary>
            public SelfReferenceToken(DisposableObject parent)
            {
                // The token passes itself as the reference key, so its own Dispose releases
                // exactly this entry. A parent already disposing gives no reference and is not kept.
                mParent = (DisposableObject)parent.GetRef(this);
            }

            /// <summary>
            /// Releases previously taken reference to a target object. Calls ReleaseRef on it and object in the worst
            /// case scenario gets disposed
            /// </summary>
            public void Dispose()
            {
                if (mParent != null)
                    mParent.ReleaseRef(this);
            }
        }
    }
}

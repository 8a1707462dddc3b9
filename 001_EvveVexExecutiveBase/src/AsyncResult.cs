using EvveVex.Executive.RuntimeSupport;

using System;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// Base implementation of the <see cref="IAsyncResult"/> interface
    /// </summary>
    public abstract class AbstractAsyncResult<TResult>
        : IAsyncResult, IDisposable
    {
        /// <summary>
        /// One log source is shared by every result type so callback failures from all operations
        /// are logged under the same name.
        /// </summary>
        private static readonly LogSource LOG_SOURCE = new LogSource("AsyncResult");

        /// <summary>
        /// Guards the completed flag, the disposed flag and the lazily created wait handle, so
        /// completion and handle creation cannot interleave.
        /// </summary>
        private readonly SmartLock mLock = new SmartLock();

        private readonly AsyncCallback mCallback;
        private readonly object mAsyncState;
        /// <summary>
        /// Volatile so IsCompleted can be read without taking the lock; it is still written only
        /// under the lock.
        /// </summary>
        private volatile bool mCompleted;
        private bool mDisposed;

        /// <summary>
        /// Created only on demand: a caller that never asks for AsyncWaitHandle never pays for a
        /// kernel event.
        /// </summary>
        private System.Threading.ManualResetEvent mWaitHandle;

        #region API

        /// <summary>
        /// Complete the asynchronous operation by raising an error
        /// </summary>
        /// <param name="e">Error that was raised</param>
        public abstract void SetFailed(Exception e);

        /// <summary>
        /// Complete the asynchronous operation by raising an error
        /// </summary>
        /// <param name="e">Error that was raised</param>
        /// <remarks>The operation will complete on a newly created thread</remarks>
        public abstract void SetFailedAsync(Exception e);

        #endregion API

        #region Fields

        /// <summary>
        /// The Result of the asynchronous operation
        /// </summary>
        protected TResult Result
        {
            get;
            private set;
        }

        #endregion Fields

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="AbstractAsyncResult{TResult}"/> class.
        /// </summary>
        /// <param name="callback">The callback.</param>
        /// <param name="asyncState">State of the async.</param>
        protected AbstractAsyncResult(AsyncCallback callback, object asyncState)
        {
            // A null callback is allowed; SetCompleted then only signals the wait handle and
            // invokes nothing.
            mCallback = callback;
            mAsyncState = asyncState;
        }

        #endregion Construction

        #region IAsyncResult Members

        /// <summary>
        /// Whether the operation has completed or not
        /// </summary>
        public bool IsCompleted
        {
            get { return mCompleted; }
        }

        /// <summary>
        /// Handle to a <see cref="WaitHandle"/> object that can be used to block until the asynchronous operation has completed.
        /// </summary>
        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get
            {
                using (mLock.Lock)
                {
                    CheckDisposed();

                    // The event starts in the signalled state when completion has already
                    // happened, so a late waiter does not block forever. Creation and the
                    // completed check share the lock with SetCompleted, which closes the gap where
                    // completion could slip in between.
                    if (mWaitHandle == null)
                        mWaitHandle = new System.Threading.ManualResetEvent(mCompleted);

                    return mWaitHandle;
                }
            }
        }

        /// <summary>
        /// The object that was provided to the BeginApi operation method
        /// </summary>
        public object AsyncState
        {
            get { return mAsyncState; }
        }

        /// <summary>
        /// Optional user tag to associate with this result
        /// </summary>
        public object Tag
        {
            get;
            set;
        }

        /// <summary>
        /// Whether the operation completed synchronously
        /// </summary>
        public bool CompletedSynchronously
        {
            // Always false, even when SetCompleted runs on the caller's own thread, because this
            // class cannot tell whether the work was done inline.
            get { return false; }
        }

        private void CheckDisposed()
        {
            if (mDisposed)
                throw new InvalidOperationException("The object has been disposed!");
        }

        #endregion IAsyncResult Members

        #region Public Members

        /// <summary>
        /// Mark the asynchronous operation as complete
        /// </summary>
        /// <param name="result">The result of the operation</param>
        /// <param name="exception">Any exception that occurred with the operation</param>
        protected void SetCompleted(TResult result, Exception exception)
        {
            AsyncCallback callback;
            using (mLock.Lock)
            {
                CheckDisposed();

                // Completion is one-shot: a second SetCompleted or SetFailed throws instead of
                // overwriting Result or Error.
                if (mCompleted)
                    throw new InvalidOperationException("The AsyncResult has been already completed!");

                // Set last: IsCompleted is read without the lock, so a reader that sees it true
                // must also see Result and Error.
                Result = result;
                Error = exception;

                mCompleted = true;

                // The callback is copied under the lock but invoked after it is released, so a
                // callback that reads AsyncWaitHandle or calls EndOperation cannot deadlock on
                // this lock.
                callback = mCallback;

                // The handle is set before the callback runs, so a waiter may wake and read Result
                // while the callback is still executing.
                if (mWaitHandle != null)
                    mWaitHandle.Set();
            }

            if (callback != null)
            {
                try
                {
                    callback(this);
                }
                catch (Exception e)
                {
                    // A throwing callback is only logged; the result stays completed and the
                    // exception does not reach whoever called SetCompleted.
                    Logger.LogError(LOG_SOURCE, "Failed to complete an AsyncResult callback with error", e);
                }
            }
        }

        /// <summary>
        /// Mark the asynchronous operation as complete, raising any completion handlers and fire and forget, 
        /// do not wait for the completion to complete.
        /// </summary>
        /// <param name="result">The result of the operation</param>
        /// <param name="exception">Any exception that occurred with the operation</param>
        protected void SetCompletedAsync(TResult result, Exception exception)
        {
            Action setCompleted = () =>
            {
                SetCompleted(result, exception);
            };

            // BeginInvoke on a delegate runs SetCompleted on a thread-pool thread. The delegate
            // itself is passed as the state so CallbackCompleted can call EndInvoke on it.
            setCompleted.BeginInvoke(CallbackCompleted, setCompleted);
        }

        /// <summary>
        /// EndInvoke is required to pair with BeginInvoke, and it rethrows anything SetCompleted
        /// threw, such as a double completion or use after dispose. Those errors can only be logged
        /// here because nobody waits on this call.
        /// </summary>
        private static void CallbackCompleted(IAsyncResult result)
        {
            Action completeDelegate = (Action)result.AsyncState;
            try
            {
                completeDelegate.EndInvoke(result);
            }
            catch (Exception e)
            {
                Logger.LogError(LOG_SOURCE, "Failed to complete an AsyncResult with error", e);
            }
        }

        #endregion Public Members

        /// <summary>
        /// Gets the exception.
        /// </summary>
        /// <value>
        /// The exception.
        /// </value>
        public Exception Error
        {
            get;
            protected set;
        }

        /// <summary>
        /// Waits for the pending asynchronous operation to complete and gets the operation result.
        /// </summary>
        /// <returns></returns>
        protected TResult EndOperationInternal()
        {
            // Dispose runs in the finally block, so the result can be ended only once; a second
            // EndOperation throws because the object is disposed.
            try
            {
                // if not already complete wait for the operation to complete
                if (!IsCompleted)
                    AsyncWaitHandle.WaitOne();

                // throw error if necessary
                if (Error != null)
                    throw Error;

                // otherwise return the result
                return this.Result;
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>
        /// Release resources associated with the object
        /// </summary>
        public void Dispose()
        {
            using (mLock.Lock)
            {
                // Disposing an active operation is refused because a later SetCompleted would use
                // a closed handle.
                if (!IsCompleted)
                    throw new InvalidOperationException("The object cannot be disposed while the operation is active.");

                // Checked after the completed test, so a second Dispose throws instead of closing
                // the handle twice.
                CheckDisposed();

                if (mWaitHandle != null)
                    mWaitHandle.Close();

                mDisposed = true;
            }
        }
    }

    /// <summary>
    /// Implementation of the <see cref="IAsyncResult"/> interface
    /// </summary>
    public class BaseAsyncResult<TResult>
        : AbstractAsyncResult<TResult>
    {
        /// <summary>
        /// Gets the actual result of the operation executed
        /// </summary>
        public new TResult Result
        {
            get { return base.Result; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseAsyncResult"/> class.
        /// </summary>
        /// <param name="callback">The callback.</param>
        /// <param name="asyncState">State of the async.</param>
        public BaseAsyncResult(AsyncCallback callback, object asyncState)
            : base(callback, asyncState)
        {

        }

        /// <summary>
        /// Mark the asynchronous operation as complete
        /// </summary>
        /// <param name="result">The result of the operation</param>
        public void SetCompleted(TResult result)
        {
            SetCompleted(result, null);
        }

        /// <summary>
        /// Marks the asynchronous operation completed. Does not wait for fire and forget threads to finish.
        /// </summary>
        /// <param name="result">The result.</param>
        public void SetCompletedAsync(TResult result)
        {
            SetCompletedAsync(result, null);
        }

        /// <summary>
        /// Complete the asynchronous operation by raising an error
        /// </summary>
        /// <param name="e">Error that was raised</param>
        public override void SetFailed(Exception e)
        {
            SetCompleted(default(TResult), e);
        }

        /// <summary>
        /// Complete the asynchronous operation by raising an error
        /// </summary>
        /// <param name="e">Error that was raised</param>
        /// <remarks>The operation will complete on a newly created thread</remarks>
        public override void SetFailedAsync(Exception e)
        {
            SetCompletedAsync(default(TResult), e);
        }

        /// <summary>
        /// Waits for the pending asynchronous operation to complete and gets the operation result.
        /// </summary>
        /// <returns></returns>
        public TResult EndOperation()
        {
            return EndOperationInternal();
        }

        /// <summary>
        /// Gets the async result.
        /// </summary>
        /// <param name="ar">The ar.</param>
        /// <returns></returns>
        public static BaseAsyncResult<TResult> GetAsyncResult(IAsyncResult ar)
        {
            // ensure there is a valid result
            if (ar == null)
                throw new ArgumentException("Null IAsyncResult provided.");

            // verify correct type was provided
            BaseAsyncResult<TResult> impl = ar as BaseAsyncResult<TResult>;
            // The type test comes after the null test, so a null argument always reports the null
            // message rather than the type mismatch.
            if (!(ar is BaseAsyncResult<TResult>))
                throw new ArgumentException(string.Format("Invalid IAsyncResult! IAsyncResult of type {0} expected but {1} provided.", typeof(BaseAsyncResult<TResult>), ar.GetType()));

            return impl;
        }
    }

    /// <summary>
    /// Implementation of the <see cref="IAsyncResult"/> interface
    /// </summary>
    public class BaseAsyncResult
        : AbstractAsyncResult<object>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BaseAsyncResult"/> class.
        /// </summary>
        /// <param name="callback">The callback.</param>
        /// <param name="asyncState">State of the async.</param>
        public BaseAsyncResult(AsyncCallback callback, object asyncState)
            : base(callback, asyncState)
        {

        }

        /// <summary>
        /// Mark the asynchronous operation as complete
        /// </summary>
        public void SetCompleted()
        {
            SetCompleted(null, null);
        }


        /// <summary>
        /// Marks the asynchronous operation completed. Does not wait for fire and forget threads to finish.
        /// </summary>
        public void SetCompletedAsync()
        {
            SetCompletedAsync(null, null);
        }

        /// <summary>
        /// Complete the asynchronous operation by raising an error
        /// </summary>
        /// <param name="e">Error that was raised</param>
        public override void SetFailed(Exception e)
        {
            SetCompleted(null, e);
        }

        /// <summary>
        /// Complete the asynchronous operation by raising an error
        /// </summary>
        /// <param name="e">Error that was raised</param>
        /// <remarks>The operation will complete on a newly created thread</remarks>
        public override void SetFailedAsync(Exception e)
        {
            SetCompletedAsync(null, e);
        }

        /// <summary>
        /// Waits for the pending asynchronous operation to complete.
        /// </summary>
        public void EndOperation()
        {
            EndOperationInternal();
        }

        /// <summary>
        /// Gets the async result.
        /// </summary>
        /// <param name="ar">The ar.</param>
        /// <returns></returns>
        public static BaseAsyncResult GetAsyncResult(IAsyncResult ar)
        {
            // ensure there is a valid result
            if (ar == null)
                throw new ArgumentException("Null IAsyncResult provided.");

            // verify correct type was provided
            BaseAsyncResult impl = ar as BaseAsyncResult;
            // Same check as the generic version; a BaseAsyncResult<object> is not a
            // BaseAsyncResult and is rejected here.
            if (!(ar is BaseAsyncResult))
                throw new ArgumentException(string.Format("Invalid IAsyncResult! IAsyncResult of type {0} expected but {1} provided.", typeof(BaseAsyncResult), ar.GetType()));

            return impl;
        }
    }
}

using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

using EvveVex.Executive.RuntimeSupport;

namespace EvveVex.Executive.Base
{
    /// <summary>
    /// A tracker that gets alerted when timeout values are exceeded in given methods.
    /// 
    /// Typical use is to mark the beginning of a method with MarkBegin() and mark the
    /// end of the method with MarkEnd(). When the method completes addressing any exit
    /// condition, it is important to call MarkEnd() to ensure the method is removed
    /// from the tracking list.
    /// 
    /// Alerts can be added to the call tracker that are triggered at specified timeout
    /// thresholds, as many are can specified, and will be triggered sequentially to
    /// allow the user to check status or react smartly to the blockage.
    /// 
    /// The tracker must trigger the alerts within its own thread so ensure the check
    /// routine in the tracker thread is triggered in a timely-fashion and not blocked
    /// by its own users. For example, check the Veeam.  There are 3 thresholds that 
    /// need to be set in yaml config file.
    /// 
    /// Change the values based on customer's environment. Veeam API could be blocked
    /// for up to 6 hours (customer needed to wait for 6 hours) in the worst case.
    /// "Thresholds:
    /// - 3600 # ~ 1 hour.  log a message but don't try to re-establish connection
    /// - 7200 # ~ 2 hour.  log a message and try to re-establish connection
    /// - 21600 # ~ 6 hour. log a message, try to re-establish connection and forced one"
    /// </summary>
    public class CallTracker
        : IDisposable
    {
        /// <summary>
        /// The call phase which can be in the middle of excuting invoker API,
        /// or the invoker API is complete and is in the middle of execution or
        /// invocatoin of the event handlers associated with the API.
        /// </summary>
        public enum CallPhaseType
        {
            /// <summary>
            /// The method is still being executed but the time to live has exceeded the
            /// specified threshold value.
            /// </summary>
            MethodExecuting = 0,

            /// <summary>
            /// The method call has completed execution, but the method has been invoked
            /// the valued specified by the threshold.  This can imply that the method call
            /// has been stuck while performing the cleanup operations.
            /// </summary>
            MethodCompleted = 1,

            /// <summary>
            /// The phase CheckPendingCalls passes for a call that is still pending: another name
            /// for <see cref="MethodExecuting"/>.
            /// </summary>
            CallPending = MethodExecuting,
        }

        /// <summary>
        /// Callback function invoked when the specified timeout threshold is hit
        /// </summary>
        /// <param name="operation">The operation (API call) that has exceeded the threshold.</param>
        /// <param name="input">The input parameters for the operation (API call).</param>
        /// <param name="totalDelay">The total elapsed delay in seconds.</param>
        /// <param name="threadContext">The thread context in which the API or the threshold callback is running.</param>
        /// <param name="stackTrace">
        /// Complete stack trace of the thread when calling the operation if it can be acquired.
        /// It can be null when unable to get the stack trace because of security restriction.
        /// </param>
        /// <param name="callPhaseType">The call phase that the current thread is in.</param>
        /// <remarks>
        /// The callback functions are run within the tracking thread, not within the stuck method thread.
        /// 
        /// - The "Send" is invoked by the original thread that the API was called in, and the
        /// handler must be smart not to block too long.
        /// - The "Executing" is invoked by an internal tracker thread, so the caller must do whatever
        /// it is doing for a legit way and must return from it.
        /// - The "Completed" is invoked AFTER the method call is completed.  This means you cannot
        /// do whatever you want to the method or things get weird.  The only legit things to do
        /// in this callback is to log an error to notify that the API method blocked quite a while,
        /// or reset any related variables or remove any related objects that can get screwed up
        /// by a quite long blockage.
        /// </remarks>
        public delegate void ThresholdHandlerDelegate(string operation, string input, int totalDelay, Thread threadContext, StackTrace stackTrace, CallPhaseType callPhaseType);

        /// <summary>
        /// Callback function invoked when the specified timeout threshold is hit
        /// </summary>
        /// <param name="operation">The operation (API call) that has exceeded the threshold.</param>
        /// <param name="input">The input parameters for the operation (API call).</param>
        /// <param name="totalDelay">The total elapsed delay in seconds.</param>
        /// <param name="callPhaseType">The call phase that the current thread is in.</param>
        /// <remarks>
        /// The callback functions are run within the tracking thread, not within the stuck method thread.
        /// 
        /// - The "Send" is invoked by the original thread that the API was called in, and the
        /// handler must be smart not to block too long.
        /// - The "Executing" is invoked by an internal tracker thread, so the caller must do whatever
        /// it is doing for a legit way and must return from it.
        /// - The "Completed" is invoked AFTER the method call is completed.  This means you cannot
        /// do whatever you want to the method or things get weird.  The only legit things to do
        /// in this callback is to log an error to notify that the API method blocked quite a while,
        /// or reset any related variables or remove any related objects that can get screwed up
        /// by a quite long blockage.
        /// </remarks>
        public delegate void AsyncThresholdHandlerDelegate(string operation, string input, int totalDelay, CallPhaseType callPhaseType);


        /// <summary>
        /// A call back to allow the caller to convert the parameters set in Mark
        /// to human-readable text.
        /// </summary>
        /// <param name="parameters">The parameter set in Mark.</param>
        /// <param name="operation">The operation.</param>
        /// <param name="input">The input.</param>
        public delegate void ParamConverterDelegate(object parameters, out string operation, out string input);

        /// <summary>
        /// An Operation context
        /// </summary>
        /// <typeparam name="T"></typeparam>
        private sealed class OperationContext<T>
        {
            /// <summary>
            /// An Operation Context.
            /// </summary>
            internal readonly T Key;

            /// <summary>
            /// A TickCount snapshot taken as uint, so elapsed time computed as uint subtraction
            /// stays correct across the wrap of TickCount, for spans under about 49.7 days.
            /// </summary>
            internal readonly uint TimeCreated;
            /// <summary>
            /// The elapsed-time mark for the next check, in milliseconds like the tick math. -1
            /// means nothing is left to fire.
            /// </summary>
            internal int NextTimeout;

            private readonly ParamConverterDelegate mParamConverter;
            private readonly object mParameters;

            /// <summary>
            /// To keep track which threshold has been triggered already
            /// so we can trigger the next threshold when the time comes.
            /// </summary>
            internal int PreviousMultiplier;

            /// <summary>
            /// This is set to -1 when the registered threshold handlers are removed
            /// and no longer handlers are available.
            /// </summary>
            internal readonly int InitialThresholdTimeout;

            /// <summary>
            /// Filled lazily by the converter on first use of Operation or Inputs, so the
            /// conversion cost is paid only when a threshold actually fires.
            /// </summary>
            private string mOperation;
            private string mInputs;

            internal string Operation
            {
                get
                {
                    // The converter runs again if it returned null for both values; a null
                    // converter throws here.
                    if (mOperation == null && mInputs == null)
                        mParamConverter(mParameters, out mOperation, out mInputs);
                    return mOperation;
                }
            }

            internal string Inputs
            {
                get
                {
                    if (mOperation == null && mInputs == null)
                        mParamConverter(mParameters, out mOperation, out mInputs);
                    return mInputs;
                }
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="OperationContext{T}"/> class.
            /// </summary>
            /// <param name="parameters">The parameters.</param>
            /// <param name="key">A key to differentiate the operation context between 
            /// other operation contexts.</param>
            /// <param name="paramConverter">An object used to convert the parameters into
            /// a human readable operation and input</param>
            /// <param name="thresholdTimeout">A timeout in milliseconds.</param>
            internal OperationContext(object parameters, T key, ParamConverterDelegate paramConverter, int thresholdTimeout)
            {
                // Captured when the context is created, that is, inside the lock of MarkCallBegin
                // or MarkAsyncOperationBegin.
                TimeCreated = (uint)Environment.TickCount;
                mParameters = parameters;
                mParamConverter = paramConverter;
                Key = key;
                // Starts at the base timeout. On the first crossing, IsTimeoutTriggered moves it
                // up to base times the lowest multiplier before anything fires.
                NextTimeout = thresholdTimeout;
                InitialThresholdTimeout = thresholdTimeout;
            }
        }

        #region InternalData

        /// <summary>
        /// The base class for threshold.  Contains info about a timeout threshold
        /// defined in relative to the thresholdTimeout specified from the constructor.
        /// </summary>
        private abstract class BaseThreshold
        {
            /// <summary>
            /// The value passed as seconds to the Add methods is stored as this multiplier, and the
            /// trigger time is base timeout times multiplier.
            /// </summary>
            internal readonly int Multiplier;

            /// <summary>
            /// Initializes a new instance of the <see cref="BaseThreshold"/> class.
            /// </summary>
            /// <param name="multiplier">
            /// The multiplier should be whole numbers starting at 1, and should
            /// increase in value. It denotes the multiple of the constructor
            /// specified thresholdTimeout that this threshold represents.  If
            /// thresholdTimeout is 300 seconds, a threshold with multiplier 2
            /// would be set off at 600 seconds.  Timing resolution is 250.
            /// </param>
            protected BaseThreshold(int multiplier)
            {
                // The value is not validated; a zero or negative multiplier is never greater than
                // PreviousMultiplier (initially 0), so such a threshold never fires during
                // execution.
                Multiplier = multiplier;
            }
        }

        /// <summary>
        /// The threshold class.  Defines when the threshold is to be
        /// activated and what action is to be performed when it is
        /// set off.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        private class Threshold<T>
            : BaseThreshold
        {
            /// <summary>
            /// The handler invoked when this threshold fires; it is called without try/catch in the
            /// Mark*End paths.
            /// </summary>
            internal readonly T Action;

            /// <summary>
            /// Initializes a new instance of the <see cref="Threshold{T}"/> class.
            /// </summary>
            /// <param name="multiplier">
            /// The multiplier should be whole numbers starting at 1, and should
            /// increase in value. It denotes the multiple of the constructor
            /// specified thresholdTimeout that this threshold represents.  If
            /// thresholdTimeout is 300 seconds, a threshold with multiplier 2
            /// would be set off at 600 seconds.  Timing resolution is 250.
            /// </param>
            /// <param name="action">The action.  The callback that will be
            /// invoked when the threshold is set off.</param>
            internal Threshold(int multiplier, T action)
                :base(multiplier)
            {
                // A null action is accepted here and would fail only when the threshold fires.
                Action = action;
            }
        }
        #endregion //Internal data

        #region InternalData
        private readonly ParamConverterDelegate mParamConverter;
        /// <summary>
        /// Always greater than 0, as the constructor enforces. Also used for every async operation,
        /// which takes no timeout of its own.
        /// </summary>
        private readonly int mBaseThresholdTimeout;

        /// <summary>
        /// To remember which methods are currently executing.
        /// </summary>
        private readonly Dictionary<Thread, OperationContext<Thread>> mCallEntries = new Dictionary<Thread, OperationContext<Thread>>(20);

        /// <summary>
        /// To remember which pending async operations are tracked.
        /// </summary>
        private readonly Dictionary<IAsyncResult, OperationContext<IAsyncResult>> mPendingAsyncOperations = new Dictionary<IAsyncResult, OperationContext<IAsyncResult>>(20);

        /// <summary>
        /// List of defined synchronous thresholds.
        /// </summary>
        private readonly List<Threshold<ThresholdHandlerDelegate>> mThresholds = new List<Threshold<ThresholdHandlerDelegate>>();

        /// <summary>
        /// List of defined asynchronous thresholds.
        /// </summary>
        private readonly List<Threshold<AsyncThresholdHandlerDelegate>> mAsyncThresholds = new List<Threshold<AsyncThresholdHandlerDelegate>>();

        /// <summary>
        /// Shared by the Mark* calls, the Add* calls and the watchdog check; no handler runs while
        /// it is held.
        /// </summary>
        private readonly SmartLock mLock = new SmartLock();
        #endregion //InternalData

        #region API
        /// <summary>
        /// Initializes a new instance of the <see cref="CallTracker"/> class.
        /// </summary>
        /// <param name="checkInterval">The interval between we are supposed to check
        /// whether there is some call in the pending list</param>
        /// <param name="paramConverter">An object having a connvert method
        /// to convert the parametrs in call methods to a human readable string.</param>
        /// <param name="baseThresholdTimeout">The default timeout, in milliseconds, that we want
        /// to raise an error</param>
        /// <exception cref="System.ArgumentException">The threshold timeout must be greater than 0;baseThresholdTimeout</exception>
        public CallTracker(TimeSpan checkInterval, ParamConverterDelegate paramConverter, int baseThresholdTimeout)
        {
            if (baseThresholdTimeout <= 0)
                throw new ArgumentException("The threshold timeout must be greater than 0", "baseThresholdTimeout");
            mParamConverter = paramConverter;
            mBaseThresholdTimeout = baseThresholdTimeout;

            // The watchdog calls CheckPendingCalls every checkInterval until Dispose removes it.
            // That interval limits how precisely a threshold can fire.
            Watchdog.AddCheck(CheckPendingCalls, checkInterval, checkInterval);
        }

        /// <summary>
        /// Stops the periodic check of pending calls.
        /// </summary>
        public void Dispose()
        {
            Watchdog.RemoveCheck(CheckPendingCalls);
        }

        /// <summary>
        /// Marks the start of a synchronous call.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="timeout">The timeout.</param>
        public void MarkCallBegin(object parameters, int timeout = 0)
        {
            // Calls are keyed by thread, so each thread can track only one call at a time.
            var thread = Thread.CurrentThread;
            using (mLock.Lock)
            {
                OperationContext<Thread> ctx;
                // The lookup result is unused; Add throws ArgumentException when this thread
                // already has an open call, so nested MarkCallBegin is not supported.
                mCallEntries.TryGetValue(thread, out ctx);
                // A timeout of 0 means the base timeout is used.
                mCallEntries.Add(thread, new OperationContext<Thread>(parameters, thread, mParamConverter, timeout == 0 ? mBaseThresholdTimeout : timeout));
            }
        }

        /// <summary>
        /// Marks the end of a call and cancels the tracking of this call.
        /// </summary>
        /// <returns></returns>
        public uint MarkCallEnd()
        {
            Thread thread = Thread.CurrentThread;
            uint current = (uint)Environment.TickCount;
            OperationContext<Thread> ctx;
            uint timeElapsed;

            ThresholdHandlerDelegate thresholdAction;
            using (mLock.Lock)
            {
                // A MarkCallEnd without a matching begin returns 0 and fires nothing.
                mCallEntries.TryGetValue(thread, out ctx);
                if (ctx != null)
                    mCallEntries.Remove(thread);
                else
                    return 0;

                // uint subtraction stays correct across the TickCount wrap.
                timeElapsed = (current - ctx.TimeCreated);
                // The handler is chosen under the lock but invoked after it is released, so a slow
                // handler does not stall the watchdog or other callers.
                thresholdAction = GetLatestTriggerredThresholdDelegate(ctx, mThresholds, (int)timeElapsed);
            }

            // The completed-phase handler runs on the caller's thread and gets no stack trace; any
            // exception it throws propagates to the caller of MarkCallEnd.
            if (thresholdAction != null)
                thresholdAction(ctx.Operation, ctx.Inputs, (int)TimeSpan.FromMilliseconds(timeElapsed).TotalSeconds, ctx.Key, null, CallPhaseType.MethodCompleted);

            return timeElapsed;
        }

        /// <summary>
        /// Marks the start of an async operation.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <param name="result">The result to watch.</param>
        public void MarkAsyncOperationBegin(object parameters, IAsyncResult result)
        {
            using (mLock.Lock)
            {
                OperationContext<IAsyncResult> ctx;
                // Like MarkCallBegin, this throws if the same IAsyncResult is registered twice.
                mPendingAsyncOperations.TryGetValue(result, out ctx);
                mPendingAsyncOperations.Add(result, new OperationContext<IAsyncResult>(parameters, result, mParamConverter, mBaseThresholdTimeout));
            }
        }

        /// <summary>
        /// Marks the async operation completion.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <returns></returns>
        public uint MarkAsyncOperationEnd(IAsyncResult result)
        {
            uint current = (uint)Environment.TickCount;
            uint timeElapsed;

            AsyncThresholdHandlerDelegate thresholdAction;
            OperationContext<IAsyncResult> ctx;
            using (mLock.Lock)
            {
                // Unknown or already ended results return 0.
                mPendingAsyncOperations.TryGetValue(result, out ctx);
                if (ctx != null)
                    mPendingAsyncOperations.Remove(result);
                else
                    return 0;

                timeElapsed = (current - ctx.TimeCreated);
                thresholdAction = GetLatestTriggerredThresholdDelegate(ctx, mAsyncThresholds, (int)timeElapsed);
            }

            if (thresholdAction != null)
                thresholdAction(ctx.Operation, ctx.Inputs, (int)TimeSpan.FromMilliseconds(timeElapsed).TotalSeconds, CallPhaseType.MethodCompleted);

            return timeElapsed;
        }

        /// <summary>
        /// For a finished call slower than the initial timeout, picks the lowest threshold whose
        /// multiplier is at least the last one fired, so the handler that last fired (or the first,
        /// if none fired) gets the completed-phase notice. The list is sorted, so Find returns the
        /// lowest match.
        /// </summary>
        private THandler GetLatestTriggerredThresholdDelegate<TKey, THandler>(
            OperationContext<TKey> context,
            List<Threshold<THandler>> thresholds,
            int timeElapsed)
        {
            // -1 is the documented sentinel meaning handlers were removed.
            if (context.InitialThresholdTimeout != -1 && timeElapsed > context.InitialThresholdTimeout)
            {
                var threshold = thresholds.Find(t => t.Multiplier >= context.PreviousMultiplier);
                if (threshold != null)
                    return threshold.Action;
            }
            return default(THandler);
        }

        /// <summary>
        /// Check if the call has reached the next threshold for an operation.
        /// This will be done by the tracker thread.
        /// </summary>
        /// <typeparam name="T">Can be Thread or IAsyncResult.</typeparam>
        /// <typeparam name="THandler"></typeparam>
        /// <param name="entry">The entry to check.</param>
        /// <param name="thresholds">The registered thresholds list.</param>
        /// <param name="timeElapsed">The time elapsed.</param>
        /// <param name="hitThreshold">The threshold that is set off.</param>
        /// <returns>True if any threshold has been hit, which means the threshold handler needs to be called. False otherwise.</returns>
        private static bool IsTimeoutTriggered<T, THandler>(
            OperationContext<T> entry,
            List<Threshold<THandler>> thresholds,
            uint timeElapsed,
            out Threshold<THandler> hitThreshold)
        {
            hitThreshold = null;

            // Both sides are in milliseconds. NextTimeout <= 0 means tracking has finished, so a
            // call that has run out of thresholds costs only this comparison.
            if (timeElapsed >= entry.NextTimeout && entry.NextTimeout > 0)
            {
                if (entry.InitialThresholdTimeout < 0)
                {
                    entry.NextTimeout = -1;
                    return false;
                }

                var nextThreshold = thresholds.Find(t => t.Multiplier > entry.PreviousMultiplier);
                if (nextThreshold != null)
                {
                    // Example: base 300000 ms with multipliers 1 and 2 gives 300000 and then
                    // 600000. On the first crossing, if base times multiplier is beyond the
                    // current mark, the mark is only moved forward and nothing fires until the
                    // next check after it passes.
                    var tmpNextTimeout = entry.InitialThresholdTimeout * nextThreshold.Multiplier;
                    if (tmpNextTimeout > entry.NextTimeout)
                    {
                        entry.NextTimeout = tmpNextTimeout;
                        return false;
                    }

                    // Time's up!

                    // Get the handler
                    hitThreshold = nextThreshold;

                    // Find next threshold
                    entry.PreviousMultiplier = nextThreshold.Multiplier;
                    // The list is sorted by multiplier, so Find returns the next higher one; at
                    // most one threshold fires per check.
                    nextThreshold = thresholds.Find(t => t.Multiplier > entry.PreviousMultiplier);
                    entry.NextTimeout =
                        nextThreshold != null
                            ? entry.InitialThresholdTimeout*nextThreshold.Multiplier
                            : -1;
                    // -1 means thresholds are all handled.
                    return true;
                }
                // Reached when no threshold is registered or all have fired; the call stays
                // tracked but is never checked again.
                entry.NextTimeout = -1;
                //There is no threshold, halt the call tracker.
            }

            return false;
        }

        /// <summary>
        /// Define an action that will be called when the operation has exceeded the specified <paramref name="seconds"/> time.
        /// </summary>
        /// <param name="seconds">The seconds.</param>
        /// <param name="onThreshold">The on threshold.</param>
        /// <remarks>
        /// When client registers multiple handlers were registered, it must register a bigger multiplier every time.
        /// The system will trigger the smaller multipliers first.
        /// </remarks>
        public void AddThresholdHandler(
            int seconds,
            ThresholdHandlerDelegate onThreshold)
        {
            using (mLock.Lock)
            {
                // Named seconds but stored as the multiplier; the list is kept sorted ascending so
                // the Find calls return the lowest match. Duplicates are allowed, and only the
                // first of them fires.
                mThresholds.Add(new Threshold<ThresholdHandlerDelegate>(seconds, onThreshold));
                mThresholds.Sort((a, b) => a.Multiplier == b.Multiplier
                    ? 0
                    : a.Multiplier > b.Multiplier
                        ? 1
                        : -1
                    );
            }
        }

        /// <summary>
        /// Define an action that will be called when the operation has exceeded the specified <paramref name="seconds"/> time.
        /// </summary>
        /// <param name="seconds">The seconds.</param>
        /// <param name="onThreshold">The on threshold.</param>
        /// <remarks>
        /// When client registers multiple handlers were registered, it must register a bigger multiplier every time.
        /// The system will trigger the smaller multipliers first.
        /// </remarks>
        public void AddAsyncThresholdHandler(
            int seconds,
            AsyncThresholdHandlerDelegate onThreshold)
        {
            using (mLock.Lock)
            {
                // Same ordering rule as AddThresholdHandler, for async operations.
                mAsyncThresholds.Add(new Threshold<AsyncThresholdHandlerDelegate>(seconds, onThreshold));
                mAsyncThresholds.Sort((a, b) => a.Multiplier == b.Multiplier
                    ? 0
                    : a.Multiplier > b.Multiplier
                        ? 1
                        : -1
                    );
            }
        }

        /// <summary>
        /// Runs on the watchdog thread. The thresholds hit are collected under the lock and their
        /// handlers invoked after it is released, so a handler that blocks or waits on a tracked
        /// thread holds up no Mark* call.
        /// </summary>
        private bool CheckPendingCalls()
        {
            var hits = new List<Action>();
            using (mLock.Lock)
            {
                // Get current timestamp
                uint currentTimestamp = (uint)Environment.TickCount;

                // Check all synchronous calls...
                foreach (var entry in mCallEntries.Values)
                {
                    var timeElapsed = currentTimestamp - entry.TimeCreated;

                    Threshold<ThresholdHandlerDelegate> hitThreshold;
                    if (IsTimeoutTriggered(entry, mThresholds, timeElapsed, out hitThreshold))
                    {
                        hits.Add(() => InvokeThresholdHandler(entry, hitThreshold, (int)TimeSpan.FromMilliseconds(timeElapsed).TotalSeconds));
                    }
                }

                // Check all async operations...
                foreach (var entry in mPendingAsyncOperations.Values)
                {
                    // Async entries that have completed but were never ended are skipped and stay
                    // in the dictionary until MarkAsyncOperationEnd.
                    if (!entry.Key.IsCompleted)
                    {
                        uint timeElapsed = currentTimestamp - entry.TimeCreated;

                        // did we exceed the threshold?
                        Threshold<AsyncThresholdHandlerDelegate> hitThreshold;
                        if (IsTimeoutTriggered(entry, mAsyncThresholds, timeElapsed, out hitThreshold))
                        {
                            hits.Add(() => InvokeThresholdHandler(entry, hitThreshold, (int)TimeSpan.FromMilliseconds(timeElapsed).TotalSeconds));
                        }
                    }
                }
            }
            hits.ForEach(hit => hit());

            // Keep monitoring.
            return true;
        }

        private static void InvokeThresholdHandler(
            OperationContext<Thread> operationContext,
            Threshold<ThresholdHandlerDelegate> threshold,
            int timeElapsed)
        {
            try
            {
                // Get stack trace and invoke handler
                var thread = operationContext.Key;
                // Captures the stack of the stuck thread, not of this watchdog thread; by the
                // delegate's contract it may be null.
                var stackTrace = StackTraceUtilities.GetStackTrace(thread);
                threshold.Action(operationContext.Operation, operationContext.Inputs, timeElapsed, thread, stackTrace, CallPhaseType.MethodExecuting);
            }
            catch
            {
                // Yeah, if this fails, there is no recovery
                // but if the code is improperly implemented
                // you can of course not catch this right now.
            }
        }

        private static void InvokeThresholdHandler(
            OperationContext<IAsyncResult> operationContext,
            Threshold<AsyncThresholdHandlerDelegate> threshold,
            int timeElapsed)
        {
            try
            {
                // Invoke handler
                threshold.Action(operationContext.Operation, operationContext.Inputs, timeElapsed, CallPhaseType.MethodExecuting);
            }
            catch
            {
                // Yeah, if this fails, there is no recovery
                // but if the code is improperly implemented
                // you can of course not catch this right now.
            }
        }
        #endregion //API
    }
}

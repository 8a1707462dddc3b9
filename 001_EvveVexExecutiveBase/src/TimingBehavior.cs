/*
 * Wraps the invoker of a WCF service operation so that each call is reported to one process-wide
 * call tracker, and supplies a local clock read straight from the Windows API.
 * TrackingOperationBehavior, when applied to an operation, replaces its invoker with
 * TrackingOperationInvoker, which forwards every call to the wrapped invoker and marks where each
 * call begins and ends. A synchronous call is marked around Invoke. An asynchronous call gets a
 * short call mark around InvokeBegin and another around InvokeEnd, plus an operation entry keyed
 * by the IAsyncResult that stays open between them. The static tracker and its threshold handlers
 * are set up once per process and shared by every wrapped operation, and the handlers turn late or
 * slow calls into trace or warning log lines. NonCachingDateTime is independent of the tracking
 * and only converts the result of GetLocalTime into a DateTime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using EvveVex.Executive.RuntimeSupport;

namespace EvveVex.Executive.Base
{
    #region TrackingOperationBehavior
    /// <summary>
    /// Operation behavior that acts only on the service side: the other three IOperationBehavior
    /// members are empty, so validation, client proxies and binding parameters are left unchanged.
    /// </summary>
    internal class TrackingOperationBehavior : IOperationBehavior
    {
        #region Implementation

        public void Validate( OperationDescription operationDescription )
        {
        }

        public void ApplyDispatchBehavior( OperationDescription operationDescription, DispatchOperation dispatchOperation )
        {
            // The current invoker is read before it is replaced, so the wrapper forwards to it; if
            // another behavior has already wrapped the invoker, this one wraps that wrapper in
            // turn, so the order in which behaviors are applied decides the nesting.
            IOperationInvoker original = dispatchOperation.Invoker;
            dispatchOperation.Invoker = new TrackingOperationInvoker( original, dispatchOperation );
        }

        public void ApplyClientBehavior( OperationDescription operationDescription, ClientOperation clientOperation )
        {
        }

        public void AddBindingParameters( OperationDescription operationDescription, BindingParameterCollection bindingParameters )
        {
        }
        #endregion

        #region TrackingOperationInvoker
        /// <summary>
        /// Decorator around the operation's real invoker. It keeps no per-call state of its own;
        /// all tracking goes to the static sCallTracker, so the invokers of every operation share
        /// the same thresholds and log source.
        /// </summary>
        private class TrackingOperationInvoker : IOperationInvoker
        {
            #region Fields
            private static readonly LogSource LOG_SOURCE = new LogSource( "CallTracker", LogSourceType.Default, "CallTracker" );
            /// <summary>
            /// Built with a 3 s check interval, the converter below and the 10000 base value.
            /// Static field initializers run before the static constructor, so the tracker already
            /// exists when the constructor registers handlers.
            /// </summary>
            private static readonly CallTracker sCallTracker = new CallTracker( TimeSpan.FromSeconds( CALL_TRACKER_CHECK_INTERVAL ), ParamConverter, BASE_THRESHOLD_TIMEOUT );
            private readonly IOperationInvoker mInvoker;
            private readonly DispatchOperation mOperation;
            #endregion
            #region Constants
            /// <summary>
            /// 10 * 1000 = 10000; passed to the tracker as its base threshold value.
            /// </summary>
            private const int BASE_THRESHOLD_TIMEOUT = 10 * 1000;
            private const int CALL_TRACKER_CHECK_INTERVAL = 3;
            #endregion
            #region CallEntry
            /// <summary>
            /// Payload handed to the tracker with each mark; only ParamConverter reads it back.
            /// </summary>
            private sealed class CallEntry
            {
                internal string Operation;
                internal string Inputs;
            }
            #endregion
            #region Implementation
            #region Constructor
            /// <summary>
            /// Passed to the tracker as a delegate that turns a stored payload back into an
            /// operation name and an input string. The cast throws unless the payload is a
            /// CallEntry, and every payload this class creates is one.
            /// </summary>
            private static void ParamConverter( object parameters, out string operation, out string inputs )
            {
                CallEntry entry = (CallEntry)parameters;
                operation = entry.Operation;
                inputs = entry.Inputs;
            }

            static TrackingOperationInvoker()
            {
                // The values are multiples of the 10 s base. Synchronous handlers fire at 10 s
                // (trace), then 60 s and 120 s (warning with stack trace). Async handlers start
                // later, at 30 s, 120 s and 240 s, because async operations are expected to stay
                // open longer while no thread is blocked.
                AddThresholdHandler( 1, OnThresholdLowLevel );
                AddThresholdHandler( 6, OnThresholdHighLevel );
                AddThresholdHandler( 12, OnThresholdHighLevel );

                AddAsyncThresholdHandler( 3, OnAsyncThresholdLowLevel );
                AddAsyncThresholdHandler( 12, OnAsyncThresholdHighLevel );
                AddAsyncThresholdHandler( 24, OnAsyncThresholdHighLevel );
            }
            #endregion
            #region Threshold Handling
            /// <summary>
            /// For the pending phase it reports the managed id of the blocked thread; for the
            /// completed phase it reports the calling thread and the total delay. The stack trace
            /// argument is not used at this level.
            /// </summary>
            private static void OnThresholdLowLevel( string operation, string input, int totalDelay, Thread thread,
                System.Diagnostics.StackTrace stackTrace, CallTracker.CallPhaseType type )
            {
                if(type == CallTracker.CallPhaseType.CallPending)
                {
                    Logger.LogTrace( LOG_SOURCE, "A pending call to {0}({1}) is taking more than {2}s. The blocked thread is [Thread_{3}]", operation, input, totalDelay, thread.ManagedThreadId );
                }
                else
                {
                    Logger.LogTrace( LOG_SOURCE, "A call to {0}({1}) from thread [Thread_{2}] completed in {3} s.", operation, input, thread.ManagedThreadId, totalDelay );
                }
            }

            /// <summary>
            /// Warning-level counterpart. Only the pending phase logs a stack trace of the blocked
            /// thread, through StackTraceUtilities; the completed phase logs a warning line without
            /// one.
            /// </summary>
            private static void OnThresholdHighLevel( string operation, string input, int totalDelay, Thread thread,
                System.Diagnostics.StackTrace stackTrace, CallTracker.CallPhaseType type )
            {
                if(type == CallTracker.CallPhaseType.CallPending)
                {
                    Logger.LogWarning( LOG_SOURCE, "A pending call to {0}({1}) is taking more than {2}s. ", operation, input, totalDelay );
                    StackTraceUtilities.LogStackTrace( LOG_SOURCE, thread, stackTrace );
                }
                else
                {
                    Logger.LogWarning( LOG_SOURCE, "A call to {0}({1}) from thread [Thread_{2}] completed in {3} s.", operation, input, thread.ManagedThreadId, totalDelay );
                }
            }

            /// <summary>
            /// Async handlers receive no thread or stack trace. One format string is chosen by the
            /// phase, and the same arguments fill either one.
            /// </summary>
            private static void OnAsyncThresholdLowLevel( string operation, string input, int totalDelay, CallTracker.CallPhaseType type )
            {
                Logger.LogTrace( LOG_SOURCE, type == CallTracker.CallPhaseType.CallPending ? "An asynchronous call to {0}({1}) started more than {2}s ago." : "An asynchronous call to {0}({1}) completed in {2}s.", operation, input, totalDelay );
            }

            private static void OnAsyncThresholdHighLevel( string operation, string input, int totalDelay, CallTracker.CallPhaseType type )
            {
                Logger.LogWarning( LOG_SOURCE, type == CallTracker.CallPhaseType.CallPending ? "An asynchronous call to {0}({1}) started more than {2}s ago." : "An asynchronous call to {0}({1}) completed in {2}s.", operation, input, totalDelay );
            }
            #endregion

            #region Invoker Members

            internal TrackingOperationInvoker( IOperationInvoker invoker, DispatchOperation operation )
            {
                mInvoker = invoker;
                mOperation = operation;
            }

            /// <summary>
            /// Forwarded unchanged, so the dispatcher sizes the input array exactly as the wrapped
            /// invoker expects.
            /// </summary>
            public object[] AllocateInputs()
            {
                return mInvoker.AllocateInputs();
            }

            /// <summary>
            /// The name is contract plus operation; for example, contract IOrders and operation
            /// Submit give IOrders.Submit. The parameter string is built before the call, so it
            /// shows the inputs as received. MarkCallEnd sits in finally, so the begin mark is
            /// closed even when the wrapped call throws.
            /// </summary>
            public object Invoke( object instance, object[] inputs, out object[] outputs )
            {
                String operationName = mOperation.Parent.EndpointDispatcher.ContractName + "." + mOperation.Name;
                String parameterString = InputParametersToString( inputs );

                MarkCallBegin( operationName, parameterString );
                try
                {
                    return mInvoker.Invoke( instance, inputs, out outputs );
                }
                finally
                {
                    MarkCallEnd();
                }
            }

            /// <summary>
            /// Gives the tracker two entries. A call mark named with Begin, such as
            /// IOrders.BeginSubmit, covers only the synchronous part of starting the operation and
            /// is closed in finally. An async entry keyed by the returned IAsyncResult stays open
            /// until InvokeEnd. If the wrapped InvokeBegin throws, no async entry is created.
            /// </summary>
            public IAsyncResult InvokeBegin( object instance, object[] inputs, AsyncCallback callback, object state )
            {
                String operationName = mOperation.Parent.EndpointDispatcher.ContractName + ".Begin" + mOperation.Name;
                String parameterString = InputParametersToString( inputs );

                MarkCallBegin( operationName, parameterString );
                try
                {
                    IAsyncResult result = mInvoker.InvokeBegin( instance, inputs, callback, state );
                    MarkAsyncOperationBegin( operationName, parameterString, result );
                    // An operation already complete may have had InvokeEnd run on another thread
                    // before the entry existed; the entry is closed here so it does not stay.
                    if( result.IsCompleted )
                        MarkAsyncOperationEnd( result );
                    return result;
                }
                finally
                {
                    MarkCallEnd();
                }
            }

            /// <summary>
            /// Marked as contract plus End plus operation name, with no inputs because none are
            /// passed here. In finally the async entry for this IAsyncResult is closed before the
            /// call mark, so both are released even when the wrapped InvokeEnd throws.
            /// </summary>
            public object InvokeEnd( object instance, out object[] outputs, IAsyncResult result )
            {
                MarkCallBegin( mOperation.Parent.EndpointDispatcher.ContractName + ".End" + mOperation.Name, null );
                try
                {
                    return mInvoker.InvokeEnd( instance, out outputs, result );
                }
                finally
                {
                    MarkAsyncOperationEnd( result );
                    MarkCallEnd();
                }
            }

            /// <summary>
            /// Forwarded so the dispatcher takes the same path, Invoke or InvokeBegin/InvokeEnd,
            /// that it would take for the wrapped invoker.
            /// </summary>
            public bool IsSynchronous
            {
                get
                {
                    return mInvoker.IsSynchronous;
                }
            }

            /// <summary>
            /// Uses the object's own ToString and, for any ICollection, appends its element count:
            /// a List&lt;int&gt; with three items gives
            /// System.Collections.Generic.List`1[System.Int32](3), and null gives the text null.
            /// </summary>
            private static string ConvertParameterToString( object parameter )
            {
                if(parameter == null)
                {
                    return "null";
                }

                string result = parameter.ToString();
                if(parameter is ICollection)
                {
                    result = result + "(" + ((ICollection)parameter).Count + ")";
                }
                return result;
            }

            /// <summary>
            /// Joins the converted inputs with a comma and a space, so inputs 5 and null give "5,
            /// null". Null inputs, or an exception thrown by any parameter's ToString, yield null,
            /// so building the log text cannot make the service call fail.
            /// </summary>
            private static string InputParametersToString( object[] inputs )
            {
                string parameterString = null;
                if(inputs != null)
                {
                    try
                    {
                        parameterString = string.Join( ", ", Array.ConvertAll<object, string>( inputs, ( x ) => ConvertParameterToString( x ) ) );
                    }
                    catch
                    {
                    }
                }
                return parameterString;
            }
            #endregion
            #region CallTracker Calls
            /// <summary>
            /// This wrapper and the three after it catch every exception from the tracker and log a
            /// hidden warning instead, so a tracking failure never reaches the dispatcher or
            /// changes the call's result.
            /// </summary>
            private static void MarkCallBegin( String operation, String inputs )
            {
                try
                {
                    sCallTracker.MarkCallBegin( new CallEntry { Operation = operation, Inputs = inputs }, 0 );
                }
                catch
                {
                    Logger.LogWarning( LOG_SOURCE, LogVisibility.Hide, false, "MarkCallBegin failed!" );
                }
            }

            private static void MarkCallEnd()
            {
                try
                {
                    sCallTracker.MarkCallEnd();
                }
                catch
                {
                    Logger.LogWarning( LOG_SOURCE, LogVisibility.Hide, false, "MarkCallEnd failed!" );
                }
            }

            private static void MarkAsyncOperationBegin( String operation, String inputs, IAsyncResult result )
            {
                try
                {
                    sCallTracker.MarkAsyncOperationBegin( new CallEntry { Operation = operation, Inputs = inputs }, result );
                }
                catch
                {
                    Logger.LogWarning( LOG_SOURCE, LogVisibility.Hide, false, "MarkAsyncOperationBegin failed!" );
                }
            }

            /// <summary>
            /// Called from InvokeBegin when the operation has already completed, and from
            /// InvokeEnd; the tracker is given only the IAsyncResult to identify the entry.
            /// </summary>
            private static void MarkAsyncOperationEnd( IAsyncResult result )
            {
                try
                {
                    sCallTracker.MarkAsyncOperationEnd( result );
                }
                catch
                {
                    Logger.LogWarning( LOG_SOURCE, LogVisibility.Hide, false, "MarkAsyncOperationEnd failed!" );
                }
            }

            /// <summary>
            /// The value is forwarded to the tracker unchanged; this helper and the next one are
            /// called only from the static constructor.
            /// </summary>
            private static void AddThresholdHandler( int seconds, CallTracker.ThresholdHandlerDelegate onThreshold )
            {
                sCallTracker.AddThresholdHandler( seconds, onThreshold );
            }

            private static void AddAsyncThresholdHandler( int seconds, CallTracker.AsyncThresholdHandlerDelegate onThreshold )
            {
                sCallTracker.AddAsyncThresholdHandler( seconds, onThreshold );
            }

            #endregion
            #endregion
        }
        #endregion
    }
    #endregion

    /// <summary>
    /// Provides access to a system-maintained, non-caching date and time class.
    /// </summary>
    public class NonCachingDateTime
    {
        #region Implementation

        /// <summary>
        /// P/Invoke of the Win32 GetLocalTime, which fills a SYSTEMTIME with the current local date
        /// and time.
        /// </summary>
        [DllImport( "kernel32", SetLastError = true )]
        private static extern bool GetLocalTime( out SYSTEMTIME systemTime );

        /// <summary>
        /// Gets the current, non-caching local time.
        /// This is importantly different from DateTime.Now, which returns
        /// a cached version of the current system time, and is liable to be
        /// lagged behind the actual system time by up to 15 milliseconds.
        /// </summary>
        public static DateTime Now
        {
            get
            {
                SYSTEMTIME systemTime;
                GetLocalTime( out systemTime );
                // Every read calls into the OS. The result has millisecond resolution and
                // DateTimeKind.Unspecified, because the seven-argument DateTime constructor sets
                // no kind.
                return new DateTime( systemTime.wYear, systemTime.wMonth, systemTime.wDay, systemTime.wHour, systemTime.wMinute, systemTime.wSecond, systemTime.wMilliseconds );
            }
        }

        /// <summary>
        /// Mirrors the Win32 SYSTEMTIME layout, eight 16-bit fields whose positions are fixed by
        /// their order under sequential layout. Now never reads wDayOfWeek, but the field must stay
        /// so that the fields after it line up.
        /// </summary>
        private struct SYSTEMTIME
        {
            internal short wYear;
            internal short wMonth;
            internal short wDayOfWeek;
            internal short wDay;
            internal short wHour;
            internal short wMinute;
            internal short wSecond;
            internal short wMilliseconds;
        }
        #endregion
    }
}

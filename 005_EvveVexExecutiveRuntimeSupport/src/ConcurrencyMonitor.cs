using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace EvveVex.Executive.RuntimeSupport
{
	/// <summary>
	/// Watches the smart locks: reports a slow entry and a lock held past its timeout, and checks
	/// the wait-for graph of the threads for a deadlock before a thread blocks without limit.
	/// </summary>
	public static class ConcurrencyMonitor
	{
		public static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds( 1 );

		static readonly LogSource LOG_SOURCE = new LogSource( "ConcurrencyMonitor", LogSourceType.Generic, "Concurrency monitor" );
		static readonly object sLock = new object();
		static readonly List<WeakReference> sLocks = new List<WeakReference>();
		/// <summary>The lock each thread is blocked on, from a slow entry until it gets or gives up the lock.</summary>
		static readonly Dictionary<long, SmartLockBase> sWaits = new Dictionary<long, SmartLockBase>();
		[ThreadStatic] static bool tReporting;

		static ConcurrencyMonitor()
		{
			Watchdog.AddCheck( CheckHeldLocks, CheckInterval, CheckInterval );
		}

		public static void LockRegister( SmartLockBase smartLock, int callDepth )
		{
			lock ( sLock )
				sLocks.Add( new WeakReference( smartLock ) );
		}

		public static void LockTaken( SmartLockBase smartLock, int callDepth )
		{
			ClearLockWaitState( smartLock, callDepth + 1 );
		}

		public static void LockReleased( SmartLockBase smartLock, int callDepth )
		{
			ClearLockWaitState( smartLock, callDepth + 1 );
		}

		/// <summary>
		/// Ends the current thread's wait for this lock; a lock taken meanwhile, as by the report
		/// of a slow entry, leaves the wait in place.
		/// </summary>
		public static void ClearLockWaitState( SmartLockBase smartLock, int callDepth )
		{
			SmartLockBase waited;
			lock ( sLock )
				if ( sWaits.TryGetValue( ManagedThreadWrapper.CurrentThreadId, out waited ) && waited == smartLock )
					sWaits.Remove( ManagedThreadWrapper.CurrentThreadId );
		}

		/// <summary>The current thread has not got the lock within the first wait.</summary>
		public static void LockEnterTimedOut( SmartLockBase smartLock, int callDepth )
		{
			lock ( sLock )
				sWaits[ManagedThreadWrapper.CurrentThreadId] = smartLock;
			Report( LogLevel.Warning, LogVisibility.AlwaysVisible, " Thread [Thread_{0}] is slow to enter {1}. {2}",
				ManagedThreadWrapper.CurrentThreadId, smartLock, smartLock.GetThreadIdValues() );
		}

		/// <summary>
		/// Throws SynchronizationLockException when waiting for the lock would close a cycle of
		/// threads each waiting for a lock the next one holds.
		/// </summary>
		public static void CheckDeadlock( SmartLockBase smartLock, int callDepth )
		{
			long current = ManagedThreadWrapper.CurrentThreadId;
			var cycle = new StringBuilder();
			lock ( sLock )
			{
				sWaits[current] = smartLock;
				if ( !FindCycle( current, current, new HashSet<long>(), cycle ) )
					return;
			}

			Report( LogLevel.Error, LogVisibility.AlwaysVisible, " Deadlock detected:{0}", cycle );
			throw new SynchronizationLockException( "Deadlock detected:" + cycle );
		}

		public static void LogWarning( LogVisibility visibility, string format, params object[] args )
		{
			Report( LogLevel.Warning, visibility, format, args );
		}

		static bool FindCycle( long start, long thread, HashSet<long> visited, StringBuilder path )
		{
			SmartLockBase waited;
			if ( !sWaits.TryGetValue( thread, out waited ) )
				return false;

			int length = path.Length;
			foreach ( long holder in waited.GetState().HoldingThreadsCopy.Keys )
			{
				if ( holder == thread )
					continue;
				path.AppendFormat( "\n [Thread_{0}] waits for {1} held by [Thread_{2}]", thread, waited, holder );
				if ( holder == start || ( visited.Add( holder ) && FindCycle( start, holder, visited, path ) ) )
					return true;
				path.Length = length;
			}
			return false;
		}

		/// <summary>Reports each lock held past its timeout once per hold.</summary>
		static bool CheckHeldLocks()
		{
			SmartLockBase[] locks;
			lock ( sLock )
			{
				sLocks.RemoveAll( w => !w.IsAlive );
				locks = sLocks.Select( w => w.Target as SmartLockBase ).Where( l => l != null ).ToArray();
			}

			foreach ( SmartLockBase smartLock in locks )
			{
				TimeSpan held;
				long threadId;
				if ( !smartLock.IsTimedOut( DateTime.UtcNow.Ticks, out held, out threadId ) )
					continue;

				bool report = smartLock.ChangeState( oldState => {
					var reported = oldState.ReportedTimeoutsCopy ?? new HashSet<long>();
					if ( oldState.TrackingDisabledThreadId == threadId || !oldState.HoldingThreadsCopy.ContainsKey( threadId ) || !reported.Add( threadId ) )
						return null;
					return new SmartLockBase.SmartLockState( oldState.TrackingDisabledThreadId, oldState.HoldingThreadsCopy, reported );
				} );

				if ( report )
					Report( LogLevel.Warning, LogVisibility.AlwaysVisible, " {0} is held by thread [Thread_{1}] for more than {2} sec; its timeout is {3} sec. {4}",
						smartLock, threadId, Math.Floor( held.TotalSeconds ), TimeSpan.FromTicks( smartLock.LockWaitTimeout ).TotalSeconds, smartLock.GetThreadIdValues() );
			}
			return true;
		}

		/// <summary>
		/// Logs through the Logger; a report made while reporting (the Logger's own lock being
		/// slow) goes to the emergency log instead.
		/// </summary>
		static void Report( LogLevel level, LogVisibility visibility, string format, params object[] args )
		{
			if ( tReporting )
			{
				EmergencyLogs.Log( format, args );
				return;
			}

			tReporting = true;
			try
			{
				if ( level == LogLevel.Error )
					Logger.LogError( LOG_SOURCE, visibility, false, format, args );
				else
					Logger.LogWarning( LOG_SOURCE, visibility, false, format, args );
			}
			finally
			{
				tReporting = false;
			}
		}
	}

	/// <summary>
	/// Runs periodic checks on thread-pool timers. A check runs again after its interval while it
	/// returns true; checks are matched by delegate equality.
	/// </summary>
	public static class Watchdog
	{
		static readonly Dictionary<Func<bool>, Timer> sChecks = new Dictionary<Func<bool>, Timer>();

		public static void AddCheck( Func<bool> check, TimeSpan dueTime, TimeSpan interval )
		{
			lock ( sChecks )
			{
				RemoveCheck( check );
				var timer = new Timer( state => Run( check, interval ) );
				sChecks.Add( check, timer );
				timer.Change( dueTime, Timeout.InfiniteTimeSpan );
			}
		}

		public static void RemoveCheck( Func<bool> check )
		{
			lock ( sChecks )
			{
				Timer timer;
				if ( sChecks.TryGetValue( check, out timer ) )
				{
					sChecks.Remove( check );
					timer.Dispose();
				}
			}
		}

		static void Run( Func<bool> check, TimeSpan interval )
		{
			bool again = true;
			try
			{
				again = check();
			}
			catch ( Exception e )
			{
				EmergencyLogs.Log( "Watchdog check failed: {0}", e );
			}

			lock ( sChecks )
			{
				Timer timer;
				if ( !sChecks.TryGetValue( check, out timer ) )
					return;
				if ( again )
					timer.Change( interval, Timeout.InfiniteTimeSpan );
				else
					RemoveCheck( check );
			}
		}
	}

	/// <summary>
	/// A value per thread, made by the factory on a thread's first read.
	/// </summary>
	public class CustomThreadLocal<T>
	{
		readonly ThreadLocal<T> mValue;

		public CustomThreadLocal( Func<T> factory )
		{
			mValue = new ThreadLocal<T>( factory );
		}

		public bool IsValueCreated { get { return mValue.IsValueCreated; } }

		public T Value { get { return mValue.Value; } }
	}

	public static class ManagedThreadWrapper
	{
		public static long CurrentThreadId { get { return Thread.CurrentThread.ManagedThreadId; } }
	}

	public static class StackTraceUtilities
	{
		/// <summary>The stack of a thread, or null when it cannot be had.</summary>
		public static StackTrace GetStackTrace( Thread thread )
		{
			if ( thread == Thread.CurrentThread )
				return new StackTrace( 1, true );

			bool suspended = false;
			try
			{
				// Another thread's stack can only be read while it is suspended.
				thread.Suspend();
				suspended = true;
				return new StackTrace( thread, true );
			}
			catch
			{
				// Mono throws NotImplementedException for another thread's stack.
				return null;
			}
			finally
			{
				if ( suspended )
					thread.Resume();
			}
		}

		public static void LogStackTrace( LogSource source, Thread thread, StackTrace stackTrace )
		{
			Logger.LogWarning( source, LogVisibility.NoReport, false, "Stack trace of thread [Thread_{0}]:\r\n{1}",
				thread.ManagedThreadId, stackTrace != null ? stackTrace.ToString() : "not available" );
		}
	}

	/// <summary>
	/// Keeps a weak list of the live tracked objects, for inspection in a debugger or dump.
	/// </summary>
	public static class LifetimeTracking
	{
		static readonly List<WeakReference> sObjects = new List<WeakReference>();

		public static void Register( object trackedObject )
		{
			lock ( sObjects )
			{
				if ( sObjects.Count == sObjects.Capacity )
					sObjects.RemoveAll( w => !w.IsAlive );
				sObjects.Add( new WeakReference( trackedObject ) );
			}
		}
	}
}

/*
 * Wraps a private monitor object in a reentrant lock that also records, in the SmartLockBase
 * state, which threads hold it and since when, and reports each acquire, release and slow wait to
 * ConcurrencyMonitor. Every entry path first takes the monitor and only then calls RegisterLock,
 * releasing the monitor again if registration throws. Every exit path calls UnregisterLock before
 * Monitor.Exit. The Lock property and LockEx return one shared DisposableSmartLock, so a using
 * block releases one recursion level when it is disposed. Each internal method passes callDepth +
 * 1 to the next, and NoInlining keeps those frames on the stack so ConcurrencyMonitor and the base
 * constructor can count back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;

namespace EvveVex.Executive.RuntimeSupport {

	public sealed class SmartLock : SmartLockBase {

		/// <summary>
		/// One instance per lock is created in the constructor and returned by every Lock and
		/// LockEx call. Each Dispose exits one level, so disposing it twice releases two levels.
		/// </summary>
		public class DisposableSmartLock : IDisposable {

			readonly SmartLock mParentLock;

			internal DisposableSmartLock(SmartLock parentLock)
			{
				mParentLock = parentLock;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Dispose()
			{
				mParentLock.ExitImpl(0);
			}
		}

		readonly DisposableSmartLock mDisposableLock;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SmartLock() : this(TimeSpan.FromMilliseconds(SmartLockBase.DEFAULT_TIMEOUT_MS), 0)
		{ }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SmartLock(int millisecondsTimeout) : this(TimeSpan.FromMilliseconds(millisecondsTimeout), 0)
		{ }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SmartLock(TimeSpan timeout) : this(timeout, 0)
		{ }

		/// <summary>
		/// This is the actual monitor. It is private, so entering, waiting and pulsing all go
		/// through the tracking in this class.
		/// </summary>
		readonly object mLockObject = new object();

		/// <summary>
		/// The base constructor gets callDepth + 1 for the frame added here, so it can step back
		/// past the public constructor to the code that created the lock and store that as
		/// mSourceLine.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		SmartLock(TimeSpan timeout, int callDepth) : base(timeout, callDepth+1)
		{
			this.mDisposableLock = new DisposableSmartLock(this);
			ConcurrencyMonitor.LockRegister(this, callDepth+1);
		}

		/// <summary>
		/// True while no thread has switched warnings off, which is when TrackingDisabledThreadId
		/// is -1. Only a thread holding the lock may change it.
		/// </summary>
		public bool TimeoutWarningsEnabled {
			get {
				var state = GetState();
				return state.TrackingDisabledThreadId < 0;
			}
			set {
				if (!HeldByCurrentThread()) {
					throw new SynchronizationLockException("The current thread does not own the locking primitive.");
				}
				long currentThreadId = ManagedThreadWrapper.CurrentThreadId;

				// Disabling stores this thread's id. Enabling stores -1 and restarts this thread's
				// TimeAcquired in the holder map, so IsTimedOut measures the hold from that
				// moment. The lambda may run again if another thread swaps the state first, so it
				// reads only oldState.
				ChangeState((oldState) => {
					// If already enabled/disabled, leave the state unchanged
					if ((oldState.TrackingDisabledThreadId < 0) == value) {
						// A null result makes ChangeState stop without a swap, so setting the
						// value it already has builds no new state.
						return null;
					}

					var holdingThreadsCopy = oldState.HoldingThreadsCopy;
					// Modify holding time
					if (value) {
						var holdDetails = holdingThreadsCopy[ManagedThreadWrapper.CurrentThreadId];
						holdDetails.TimeAcquired = DateTime.UtcNow.Ticks;
						holdingThreadsCopy[ManagedThreadWrapper.CurrentThreadId] = holdDetails;
					}

					return new SmartLockState(value ? -1 : currentThreadId, holdingThreadsCopy, oldState.ReportedTimeoutsCopy);
				});
			}
		}

		public IDisposable Lock {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get {
				this.EnterImpl(0, null);
				return this.mDisposableLock;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public IDisposable LockEx(string lockSource)
		{
			this.EnterImpl(0, lockSource);
			return this.mDisposableLock;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool TryEnter()
		{
			return TryEnterImpl(0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool TryEnter(string lockSource)
		{
			return TryEnterImpl(0, lockSource);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		bool TryEnterImpl(int callDepth, string lockSource = null)
		{
			// This is a zero-wait attempt. It returns false at once if another thread owns the
			// monitor, while a thread that already holds it re-enters and succeeds.
			if (!Monitor.TryEnter(mLockObject)) {
				return false;
			}

			try {
				RegisterLock(callDepth + 1, lockSource);
			}
			catch {
				Monitor.Exit(mLockObject);
				throw;
			}

			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool TryEnter(int timeout, string lockSource = null)
		{
			return TryEnterImpl(timeout, 0, lockSource);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		bool TryEnterImpl(int timeout, int callDepth, string lockSource)
		{
			// Timeout.Infinite goes to the staged EnterImpl, so an unbounded wait still gets the
			// slow-wait report and the deadlock check. Any other value is a single bounded
			// Monitor.TryEnter with no reports.
			if ((timeout != Timeout.Infinite) && (timeout < 0)) {
				throw new ArgumentException("Invalid timeout parameter! Should be non-negative or equal to Timeout.Infinite.", "timeout");
			}

			if (timeout == Timeout.Infinite) {
				this.EnterImpl(callDepth + 1, lockSource);
				return true;
			}

			if (!Monitor.TryEnter(mLockObject, timeout)) {
				return false;
			}

			try {
				RegisterLock(callDepth + 1, lockSource);
			}
			catch {
				Monitor.Exit(mLockObject);
				throw;
			}

			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Enter(string lockSource = null)
		{
			EnterImpl(0, lockSource);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void EnterImpl(int callDepth, string lockSource = null)
		{
			// The wait runs in stages. It waits up to MIN_TRY_ENTER_TIMEOUT_MS (5000 ms), then
			// reports the slow wait and tries for mTryEnterTimeout more (30000 ms for a default
			// lock), then asks ConcurrencyMonitor for a deadlock check and blocks with no limit. A
			// default lock therefore reports after 5 s and checks for deadlock after about 35 s.
			if (!Monitor.TryEnter(mLockObject, SmartLock.MIN_TRY_ENTER_TIMEOUT_MS)) {
				ConcurrencyMonitor.LockEnterTimedOut(this, callDepth + 1);

				if (!Monitor.TryEnter(mLockObject, mTryEnterTimeout)) {
					// If the deadlock check or the blocking enter throws, including on a thread
					// interrupt, the wait state kept by ConcurrencyMonitor is cleared before the
					// exception goes on.
					try {
						ConcurrencyMonitor.CheckDeadlock(this, callDepth + 1);
						Monitor.Enter(mLockObject);
					}
					catch (ThreadInterruptedException) {
						ConcurrencyMonitor.ClearLockWaitState(this, callDepth + 1);
						throw;
					}
					catch {
						ConcurrencyMonitor.ClearLockWaitState(this, callDepth + 1);
						throw;
					}
				}
			}

			// Registration runs only once the monitor is owned. If it throws, the monitor is
			// released so a failed entry does not leave it owned.
			try {
				RegisterLock(callDepth + 1, lockSource);
			}
			catch {
				Monitor.Exit(mLockObject);
				throw;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Exit()
		{
			ExitImpl(0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void ExitImpl(int callDepth)
		{
			// The finally releases the monitor even when UnregisterLock throws, so an error in the
			// tracking code does not keep the monitor owned.
			try {
				this.UnregisterLock(callDepth + 1);
			}
			finally {
				Monitor.Exit(mLockObject);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Wait(int timeout)
		{
			return WaitImpl(timeout, 0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		bool WaitImpl(int timeout, int callDepth)
		{
			if ((timeout != Timeout.Infinite) && (timeout < 0)) {
				throw new ArgumentException("Invalid timeout parameter! Should be non-negative or equal to Timeout.Infinite.", "timeout");
			}

			if (!HeldByCurrentThread()) {
				throw new InvalidOperationException("The lock is not held by the current thread.");
			}

			// Monitor.Wait gives up every recursion level at once. So the count is saved, the
			// holder entry is removed and the per-thread count is zeroed for the wait, and all of
			// them are put back once the monitor is regained. For example, a thread that entered
			// three times waits with LockCount 0 and resumes with LockCount 3.
			int count = LockCount;

			this.MarkLockUnregistered("Entering waiting state for lock");

			LockCount = 0;
			TimeAcquired = 0;

			ConcurrencyMonitor.LockReleased(this, callDepth + 1);
			try {
				// Returns false when the timeout passes without a pulse. The monitor is
				// re-acquired before Monitor.Wait returns either way, so the finally always runs
				// with the lock held.
				return Monitor.Wait(mLockObject, timeout);
			}
			finally {
				// The restored holder entry gets a fresh acquire time and the lock's creation
				// line, not any lockSource that was given at entry.
				LockCount = count;
				TimeAcquired = DateTime.UtcNow.Ticks;
				ChangeState((oldState) => {
					Dictionary<long, LockHolderInfo> holding = oldState.HoldingThreadsCopy;
					holding.Add(ManagedThreadWrapper.CurrentThreadId, new LockHolderInfo(TimeAcquired, mSourceLine));
					return new SmartLockState(oldState.TrackingDisabledThreadId, holding, oldState.ReportedTimeoutsCopy);
				});
				ConcurrencyMonitor.LockTaken(this, callDepth + 1);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Wait(TimeSpan timeout)
		{
			return WaitImpl(timeout, 0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		bool WaitImpl(TimeSpan timeout, int callDepth)
		{
			// The cast drops fractional milliseconds, so 1.9 ms becomes 1 ms. A TimeSpan of -1 ms
			// passes through as Timeout.Infinite.
			return WaitImpl((int)timeout.TotalMilliseconds, callDepth + 1);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Wait()
		{
			return WaitImpl(0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		bool WaitImpl(int callDepth)
		{
			return WaitImpl(Timeout.Infinite, callDepth + 1);
		}

		public void Pulse()
		{
			PulseImpl();
		}

		void PulseImpl()
		{
			// Monitor.Pulse throws SynchronizationLockException unless the calling thread owns the
			// monitor, so call this only while holding the lock. The same holds for PulseAll.
			Monitor.Pulse(mLockObject);
		}

		public void PulseAll()
		{
			PulseAllImpl();
		}

		void PulseAllImpl()
		{
			Monitor.PulseAll(mLockObject);
		}

		/// <summary>
		/// Because of the Conditional attribute, calls to this method are dropped from builds where
		/// DEBUG is not defined.
		/// </summary>
		[Conditional("DEBUG")]
		public void AssertLocked()
		{
			// Nothing to assert
		}

		/// <summary>
		/// This text appears in the release warning written by MarkLockUnregistered. It gives the
		/// lock id and where the lock was created.
		/// </summary>
		public override string ToString()
		{
			string sourceInfo;

			if (mSourceLine != null) {
				sourceInfo = "Created at: " + mSourceLine;
			}
			else {
				sourceInfo = "No source line available.";
			}

			return string.Format("SmartLock_{0}, {1}", mId, sourceInfo);
		}

		/// <summary>
		/// Gets a string enumerating the threads holding the lock and the threads whose hold timed out.
		/// </summary>
		/// <returns>The lock timeout message.</returns>
		public string GetLockTimeoutMessage()
		{
			// When no holders or timeouts are recorded, only the header line is returned.
			return string.Format("Lock currently held by the following threads:\n{0}", GetThreadIdValues());
		}
	}
}

/*
 * Gives a recursive ReaderWriterLockSlim the same tracking as SmartLock. After each read or write
 * entry succeeds it calls RegisterLock, and each exit calls UnregisterLock before releasing the
 * slim lock. Read and write entries share one per-thread count and one holder entry, so the
 * tracking does not tell readers from writers, and several reader threads can be listed as holders
 * at once. Blocking entries use the same staged wait as SmartLock, while the timed TryEnter forms
 * wait once and report nothing. ReadLock and WriteLock return shared disposable objects, each
 * releasing one level of its mode.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;

namespace EvveVex.Executive.RuntimeSupport {
	public sealed class SmartReaderWriterLock : SmartLockBase {

		/// <summary>
		/// One instance is shared per lock. Each Dispose exits one read level, so it must pair with
		/// exactly one read entry.
		/// </summary>
		public class DisposableReadLock : IDisposable  {

			readonly SmartReaderWriterLock mParentLock;

			internal DisposableReadLock(SmartReaderWriterLock parentLock)
			{
				mParentLock = parentLock;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Dispose()
			{
				mParentLock.ExitReadLockImpl(0);
			}
		}

		/// <summary>
		/// One instance is shared per lock. Each Dispose exits one write level, so it must pair
		/// with exactly one write entry.
		/// </summary>
		public class DisposableWriteLock : IDisposable  {

			readonly SmartReaderWriterLock mParentLock;

			internal DisposableWriteLock(SmartReaderWriterLock parentLock)
			{
				mParentLock = parentLock;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Dispose()
			{
				mParentLock.ExitWriteLockImpl(0);
			}
		}

		readonly DisposableReadLock mDisposableReadLock;
		readonly DisposableWriteLock mDisposableWriteLock;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SmartReaderWriterLock() : this(TimeSpan.FromMilliseconds(SmartLockBase.DEFAULT_TIMEOUT_MS), 0)
		{ }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SmartReaderWriterLock(int millisecondsTimeout) : this(TimeSpan.FromMilliseconds(millisecondsTimeout), 0)
		{ }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public SmartReaderWriterLock(TimeSpan timeout) : this(timeout, 0)
		{ }

		/// <summary>
		/// SupportsRecursion lets a thread enter again while it already holds the lock. With
		/// NoRecursion, a nested entry would throw LockRecursionException.
		/// </summary>
		readonly ReaderWriterLockSlim mLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

		/// <summary>
		/// The base gets callDepth + 1 so it can find the caller of the public constructor, as in
		/// SmartLock.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		SmartReaderWriterLock(TimeSpan timeout, int callDepth) : base(timeout, callDepth+1)
		{
			this.mDisposableReadLock = new DisposableReadLock(this);
			this.mDisposableWriteLock = new DisposableWriteLock(this);
			ConcurrencyMonitor.LockRegister(this, callDepth+1);
		}

		public IDisposable ReadLock {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get {
				EnterReadLockImpl(0);
				return mDisposableReadLock;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool TryEnterReadLock()
		{
			return TryEnterReadLockImpl(0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		bool TryEnterReadLockImpl(int callDepth)
		{
			// A zero-wait attempt, as SmartLock.TryEnter: it fails at once while a writer holds the lock.
			if (!mLock.TryEnterReadLock(0)) {
				return false;
			}

			try {
				RegisterLock(callDepth + 1, null);
			}
			catch {
				mLock.ExitReadLock();
				throw;
			}

			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool TryEnterReadLock(int timeout)
		{
			return TryEnterReadLockImpl(timeout, 0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		bool TryEnterReadLockImpl(int timeout, int callDepth)
		{
			// As in SmartLock, Timeout.Infinite goes through the staged EnterReadLockImpl with its
			// reports and deadlock check. Any other value is one bounded wait.
			if ((timeout != Timeout.Infinite) && (timeout < 0)) {
				throw new ArgumentException("Invalid timeout parameter! Should be non-negative or equal to Timeout.Infinite.", "timeout");
			}

			if (timeout == Timeout.Infinite) {
				EnterReadLockImpl(callDepth + 1);
				return true;
			}

			if (!mLock.TryEnterReadLock(timeout)) {
				return false;
			}

			try {
				RegisterLock(callDepth + 1, null);
			}
			catch {
				mLock.ExitReadLock();
				throw;
			}

			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void EnterReadLock()
		{
			EnterReadLockImpl(0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void EnterReadLockImpl(int callDepth)
		{
			// The wait runs in stages: 5000 ms, then a ConcurrencyMonitor report and up to
			// mTryEnterTimeout more, then a deadlock check and an unbounded EnterReadLock. Any
			// exception in the last stage clears the recorded wait state before it goes on.
			if (!mLock.TryEnterReadLock(SmartLock.MIN_TRY_ENTER_TIMEOUT_MS)) {
				ConcurrencyMonitor.LockEnterTimedOut(this, callDepth + 1);

				if (!mLock.TryEnterReadLock(mTryEnterTimeout)) {
					try {
						ConcurrencyMonitor.CheckDeadlock(this, callDepth + 1);
						mLock.EnterReadLock();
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

			// Registration happens only after the read lock is owned. If it throws, the read lock
			// is released again.
			try {
				RegisterLock(callDepth + 1, null);
			}
			catch {
				mLock.ExitReadLock();
				throw;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ExitReadLock()
		{
			ExitReadLockImpl(0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void ExitReadLockImpl(int callDepth)
		{
			// UnregisterLock lowers the shared count first. The finally releases the read level
			// even if that step throws.
			try {
				UnregisterLock(callDepth + 1);
			}
			finally {
				mLock.ExitReadLock();
			}
		}

		public IDisposable WriteLock {
			[MethodImpl(MethodImplOptions.NoInlining)]
			get {
				EnterWriteLockImpl(0);
				return mDisposableWriteLock;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool TryEnterWriteLock()
		{
			return TryEnterWriteLockImpl(0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		bool TryEnterWriteLockImpl(int callDepth)
		{
			// A zero-wait attempt: it fails at once while any other thread holds the lock.
			if (!mLock.TryEnterWriteLock(0)) {
				return false;
			}

			try {
				RegisterLock(callDepth + 1, null);
			}
			catch {
				mLock.ExitWriteLock();
				throw;
			}

			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool TryEnterWriteLock(int timeout)
		{
			return TryEnterWriteLockImpl(timeout, 0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		bool TryEnterWriteLockImpl(int timeout, int callDepth)
		{
			if ((timeout != Timeout.Infinite) && (timeout < 0)) {
				throw new ArgumentException("Invalid timeout parameter! Should be non-negative or equal to Timeout.Infinite.", "timeout");
			}

			if (timeout == Timeout.Infinite) {
				EnterWriteLockImpl(callDepth + 1);
				return true;
			}

			// A bounded wait with no reports. It returns false if readers or another writer still
			// hold the lock when the time runs out.
			if (!mLock.TryEnterWriteLock(timeout)) {
				return false;
			}

			try {
				RegisterLock(callDepth + 1, null);
			}
			catch {
				mLock.ExitWriteLock();
				throw;
			}

			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void EnterWriteLock()
		{
			EnterWriteLockImpl(0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void EnterWriteLockImpl(int callDepth)
		{
			// This uses the same staged wait as a read entry. A thread holding only a read lock
			// cannot take the write lock: ReaderWriterLockSlim throws LockRecursionException for
			// that even with recursion enabled.
			if (!mLock.TryEnterWriteLock(SmartLock.MIN_TRY_ENTER_TIMEOUT_MS)) {
				ConcurrencyMonitor.LockEnterTimedOut(this, callDepth + 1);

				if (!mLock.TryEnterWriteLock(mTryEnterTimeout)) {
					try {
						ConcurrencyMonitor.CheckDeadlock(this, callDepth + 1);
						mLock.EnterWriteLock();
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

			try {
				RegisterLock(callDepth + 1, null);
			}
			catch {
				mLock.ExitWriteLock();
				throw;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ExitWriteLock()
		{
			ExitWriteLockImpl(0);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		void ExitWriteLockImpl(int callDepth)
		{
			// The count is lowered first. The finally releases the write level even if
			// UnregisterLock throws.
			try {
				UnregisterLock(callDepth + 1);
			}
			finally {
				mLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Uses the same format as SmartLock.ToString. This text appears in the release warning
		/// from MarkLockUnregistered.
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

			return string.Format("SmartReaderWriterLock_{0}, {1}", mId, sourceInfo);
		}
	}

	/// <summary>
	/// Holds one thread's values for one lock in the base class's thread-local slot: the recursion
	/// depth and the UTC ticks of that thread's first entry.
	/// </summary>
	class ThreadLockStatus {
		public int LockCount;
		public long TimeAcquired;
	}
}

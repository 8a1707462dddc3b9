/*
 * Holds the tracking shared by SmartLock and SmartReaderWriterLock: a per-thread recursion count
 * and acquire time, plus a SmartLockState snapshot of the holding threads, the thread that turned
 * warnings off, and any reported timeouts. Subclasses call RegisterLock after taking their
 * primitive and UnregisterLock before releasing it. Only a thread's first entry and last exit
 * change the snapshot and report to ConcurrencyMonitor. The snapshot is never edited in place:
 * ChangeState copies it, builds a new one and swaps it in with a compare-exchange, retrying if
 * another thread swapped first. IsTimedOut and GetThreadIdValues read that snapshot from any
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace EvveVex.Executive.RuntimeSupport {

	public abstract class SmartLockBase {

		/// <summary>
		/// Records when a thread first took the lock, in UTC ticks. It also holds a source string:
		/// the lockSource given at entry, or else the lock's creation line.
		/// </summary>
		public struct LockHolderInfo {

			public long TimeAcquired { get; set; }

			public string SourceLine { get; set; }

			public LockHolderInfo(long timeAcquired, string sourceLine) {
				this.TimeAcquired = timeAcquired;
				this.SourceLine = sourceLine;
			}

			public override string ToString()
			{
				// new DateTime(ticks) has an unspecified kind, which ToLocalTime treats as UTC.
				// That matches the UtcNow ticks stored in TimeAcquired.
				DateTime utcLockTime = new DateTime(this.TimeAcquired);
				return string.Format("     TimeAcquired: {0}\n" +
					"     Stack Trace: \n{1}"
					, utcLockTime.ToLocalTime().ToString("HH:mm:ss.fff"), this.SourceLine);
			}
		}

		/// <summary>
		/// An immutable snapshot. Readers take copies through the Copy properties, and writers
		/// build a replacement for ChangeState.
		/// </summary>
		public class SmartLockState {

			readonly Dictionary<long, LockHolderInfo> mHoldingThreads;
			readonly HashSet<long> mReportedTimeouts;
			public readonly long TrackingDisabledThreadId;

			/// <summary>
			/// This is the starting state: no holders, no reported timeouts, and -1, which means
			/// warnings are enabled.
			/// </summary>
			public SmartLockState()
			{
				this.mHoldingThreads = null;
				this.mReportedTimeouts = null;
				this.TrackingDisabledThreadId = -1;
			}

			public SmartLockState(long trackingDisabledThreadId,
				Dictionary<long, LockHolderInfo> holdingThreads,
				HashSet<long> reportedTimeouts)
			{
				this.mHoldingThreads = holdingThreads;
				this.mReportedTimeouts = reportedTimeouts;
				this.TrackingDisabledThreadId = trackingDisabledThreadId;
			}

			/// <summary>
			/// Always returns a fresh dictionary, empty when none was stored, so callers may change
			/// it freely.
			/// </summary>
			public Dictionary<long, LockHolderInfo> HoldingThreadsCopy {
				get {
					if (this.mHoldingThreads != null) {
						return new Dictionary<long, LockHolderInfo>(mHoldingThreads);
					}

					return new Dictionary<long, LockHolderInfo>();
				}
			}

			/// <summary>
			/// Unlike HoldingThreadsCopy, this returns null when no set was stored, so every caller
			/// must check for null.
			/// </summary>
			public HashSet<long> ReportedTimeoutsCopy {
				get {
					if (this.mReportedTimeouts != null) {
						return new HashSet<long>(mReportedTimeouts);
					}
					return null;
				}
			}
		}

		/// <summary>
		/// These are the wait limits for the staged entry in the subclasses. The first wait is
		/// MIN_TRY_ENTER_TIMEOUT_MS, and the second is the longer of TRY_ENTER_TIMEOUT_MS and the
		/// lock's own timeout.
		/// </summary>
		public const int TRY_ENTER_TIMEOUT_MS = 30000;
		protected const int MIN_TRY_ENTER_TIMEOUT_MS = 5000;
		protected const int DEFAULT_TIMEOUT_MS = 5000;
		protected const int CRITICAL_TIMEOUT_MS = 120000;

		/// <summary>
		/// Holds this lock's LockCount and TimeAcquired for each thread. Each lock has its own
		/// slot, so one thread's counts on two locks are kept apart.
		/// </summary>
		readonly CustomThreadLocal<ThreadLockStatus> mCurrentThreadLockStatus;
		/// <summary>
		/// Replaced only by the compare-exchange in ChangeState, so readers always see one whole
		/// snapshot.
		/// </summary>
		protected SmartLockState mState;
		/// <summary>
		/// The hold timeout in ticks. A negative value, such as Timeout.Infinite stored as -10000
		/// ticks, makes IsTimedOut always return false.
		/// </summary>
		readonly long mTimeout;
		protected readonly int mTryEnterTimeout;
		protected readonly long mId;
		protected readonly string mSourceLine;
		static long sNextLockId;

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected SmartLockBase(TimeSpan timeout, int callDepth)
		{
			this.mState = new SmartLockState();
			this.mCurrentThreadLockStatus = new CustomThreadLocal<ThreadLockStatus>(() => new ThreadLockStatus());
			this.mSourceLine = null;
			this.mId = NewLockId();

			// A TimeSpan of exactly -1 ms passes as Timeout.Infinite. Any other negative span is
			// rejected.
			if (timeout.TotalMilliseconds != Timeout.Infinite && timeout.TotalMilliseconds < 0) {
				throw new ArgumentException("Invalid timeout parameter! Should be non-negative or equal to Timeout.Infinite.", "timeout");
			}

			mTimeout = timeout.Ticks;
			// The second entry wait is never shorter than TRY_ENTER_TIMEOUT_MS and is clamped to
			// the int range. The default 5000 ms gives 30000, 60000 ms gives 60000, and
			// Timeout.Infinite (-1) gives 30000.
			mTryEnterTimeout = (int)Math.Max(SmartLock.TRY_ENTER_TIMEOUT_MS, Math.Min(int.MaxValue, timeout.TotalMilliseconds));

			// Source line

			System.Diagnostics.StackFrame frame = new System.Diagnostics.StackTrace(true).GetFrame(callDepth + 2);
			// callDepth counts the frames between this constructor and the subclass's public
			// constructor, so callDepth + 2 selects the code that called it. For new SmartLock()
			// that is frame 3. With file info the record is file and line, otherwise class and
			// method; if neither is available, mSourceLine stays null.
			if (frame.GetFileName() != null) {
				mSourceLine = string.Format("{0} ({1})", frame.GetFileName(), frame.GetFileLineNumber());
			}
			else if (frame.GetMethod() != null) {
				var method = frame.GetMethod();
				mSourceLine = string.Format(" class {0}, method [{1}]", method.DeclaringType, method);
			}
		}

		public long Id {
			get {
				return this.mId;
			}
		}

		/// <summary>
		/// This is per thread: it is true only if the calling thread has entered this lock,
		/// whatever other threads hold.
		/// </summary>
		public bool HeldByCurrentThread()
		{
			return this.LockCount > 0;
		}

		public int LockCount {
			get {
				// Returns 0 without reading Value when this thread has no slot yet.
				if (!this.mCurrentThreadLockStatus.IsValueCreated) {
					return 0;
				}
				return this.mCurrentThreadLockStatus.Value.LockCount;
			}
			set {
				this.mCurrentThreadLockStatus.Value.LockCount = value;
			}
		}

		public long TimeAcquired {
			get {
				if (!this.mCurrentThreadLockStatus.IsValueCreated) {
					return 0;
				}

				return this.mCurrentThreadLockStatus.Value.TimeAcquired;
			}
			set {
				// Writes are ignored while this thread's count is zero, so LockCount must be
				// raised before the acquire time is set.
				if (this.LockCount != 0) {
					this.mCurrentThreadLockStatus.Value.TimeAcquired = value;
				}
			}
		}

		public SmartLockState GetState()
		{
			return mState;
		}

		public bool IsTimedOut()
		{
			TimeSpan timeHeld;
			long holdingThreadId;

			return this.IsTimedOut(DateTime.UtcNow.Ticks, out timeHeld, out holdingThreadId);
		}

		/// <summary>
		/// Finds the holder with the longest hold and reports it only if that hold exceeds
		/// mTimeout. For example, with mTimeout at 5 s (50,000,000 ticks) and holders at 2 s and 6
		/// s, it returns true with timeHeld 6 s and the second holder's id. Holds of zero or
		/// negative length never count, because maxTicksHeld starts at 0.
		/// </summary>
		public bool IsTimedOut(long nowTicks, out TimeSpan timeHeld, out long holdingThreadId)
		{
			timeHeld = TimeSpan.Zero;
			holdingThreadId = -1;

			// Infinite wait
			if (mTimeout < 0) {
				return false;
			}

			// The loop works on a copy, so holders added or removed during the scan do not affect
			// it.
			Dictionary<long, LockHolderInfo> state = mState.HoldingThreadsCopy;
			long maxTicksHeld = 0;
			foreach (KeyValuePair<long, LockHolderInfo> holder in state) {
				long threadId = holder.Key;
				long timeAcquired = holder.Value.TimeAcquired;
				long ticksHeld = nowTicks - timeAcquired;

				if (ticksHeld > maxTicksHeld) {
					holdingThreadId = threadId;
					maxTicksHeld = ticksHeld;
				}
			}

			if (maxTicksHeld > mTimeout && holdingThreadId >= 0) {
				timeHeld = TimeSpan.FromTicks(maxTicksHeld);
				return true;
			}

			return false;
		}

		public string SourceLine {
			get {
				return mSourceLine;
			}
		}

		public long LockWaitTimeout
		{
			get {
				return mTimeout;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void RegisterLock(int callDepth, string lockSource = null)
		{
			// If this is the first lock entered
			if (!HeldByCurrentThread()) {
				ConcurrencyMonitor.LockTaken(this, callDepth + 1);

				LockCount++;
				TimeAcquired = DateTime.UtcNow.Ticks;

				ChangeState((oldState) => {
					Dictionary<long, LockHolderInfo> holding = oldState.HoldingThreadsCopy;
					// Add throws if this thread already has an entry. The lambda may run more than
					// once if another thread swaps the state first, so it builds only from
					// oldState.
					holding.Add(ManagedThreadWrapper.CurrentThreadId, new LockHolderInfo(TimeAcquired, string.IsNullOrEmpty(lockSource) ? this.mSourceLine : lockSource));
					return new SmartLockState(oldState.TrackingDisabledThreadId, holding, oldState.ReportedTimeoutsCopy);
				});
			}
			else {
				LockCount++;
			}
		}

		/// <summary>
		/// Returns the state that was current before the call, which equals oldValue only when the
		/// swap happened.
		/// </summary>
		SmartLockState CompareExchangeState(ref SmartLockState oldValue, SmartLockState newValue)
		{
			return Interlocked.CompareExchange(ref this.mState, newValue, oldValue);
		}

		/// <summary>
		/// This is an optimistic update. It reads the state, builds a replacement, and swaps it in
		/// only if no other thread changed it meanwhile; otherwise it retries with the newer state.
		/// A null from changeAction ends the loop without a swap and returns false.
		/// </summary>
		internal bool ChangeState(Func<SmartLockState, SmartLockState> changeAction)
		{
			SmartLockState before;
			SmartLockState after;
			do {
				before = mState;
				after = changeAction(before);

				if (after == null) {
					return false;
				}
			}
			while (this.CompareExchangeState(ref before, after) != before);
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected void UnregisterLock(int callDepth)
		{
			// Throws before changing anything when the calling thread holds no level of the lock.
			if (!HeldByCurrentThread()) {
				throw new InvalidOperationException("The lock is not held by the current thread.");
			}

			LockCount--;

			// Only the last exit removes the holder entry and reports the release. Inner exits
			// just lower the count.
			if (LockCount == 0) {
				this.MarkLockUnregistered("Releasing lock");
			}

			if (LockCount == 0) {
				ConcurrencyMonitor.LockReleased(this, callDepth + 1);
			}
		}

		/// <summary>
		/// Removes the calling thread's holder entry and, if that thread had turned warnings off,
		/// turns them back on. If the thread is in the reported-timeout set, it is taken out and a
		/// warning gives the lock's timeout and the hold time, rounded up to whole seconds.
		/// timeTaken and timeoutReported are set inside the lambda, so the values from its last,
		/// successful run are the ones used.
		/// </summary>
		protected void MarkLockUnregistered(string messageHead)
		{
			long timeTaken = 0;
			bool timeoutReported = false;
			long currentThreadId = ManagedThreadWrapper.CurrentThreadId;
			ChangeState(oldState => {
				Dictionary<long, LockHolderInfo> holding = oldState.HoldingThreadsCopy;
				HashSet<long> reportedTimeouts = oldState.ReportedTimeoutsCopy;
				long trackingDisabledThreadId = oldState.TrackingDisabledThreadId;

				if (timeoutReported = (reportedTimeouts != null && reportedTimeouts.Remove(currentThreadId))) {
					timeTaken = holding[currentThreadId].TimeAcquired;
				}

				holding.Remove(currentThreadId);
				if (trackingDisabledThreadId == currentThreadId) {
					trackingDisabledThreadId = -1;
				}

				return new SmartLockState(trackingDisabledThreadId, holding, reportedTimeouts);
			});

			if (timeoutReported) {
				TimeSpan timeTakenSpan = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - timeTaken);
				ConcurrencyMonitor.LogWarning(LogVisibility.AlwaysVisible,
					" {0} {1} from thread [Thread_{2}]. The lock has a timeout of {3} sec and was held for {4} sec.",
					messageHead,
					this,
					currentThreadId,
					TimeSpan.FromTicks(mTimeout).TotalSeconds,
					Math.Ceiling(timeTakenSpan.TotalSeconds));
			}
		}

		/// <summary>
		/// Lists each holder with its LockHolderInfo text, then each reported timeout. Returns an
		/// empty string when there are neither.
		/// </summary>
		public string GetThreadIdValues()
		{
			string holdingThreads = "";
			string holdingTimeouts = "";
			SmartLockState state = this.GetState();

			if (state != null && state.HoldingThreadsCopy != null) {
				foreach (KeyValuePair<long, LockHolderInfo> holder in this.GetState().HoldingThreadsCopy) {
					holdingThreads += string.Format("\n     ThreadId - {0} : LockInfo - {1}", holder.Key, holder.Value);
				}
			}
			if (state != null && state.ReportedTimeoutsCopy != null) {
				foreach (long threadId in this.GetState().ReportedTimeoutsCopy) {
					holdingTimeouts += string.Format("\n     ThreadId - {0} - Timed Out.", threadId.ToString());
				}
			}

			string value = string.Empty;
			if (!string.IsNullOrEmpty(holdingThreads)) {
				value += string.Format("current: {0} ", holdingThreads);
			}
			if (!string.IsNullOrEmpty(holdingTimeouts)) {
				value += string.Format("timed out: {0}", holdingTimeouts);
			}
			return value;
		}

		internal static long NewLockId()
		{
			// Interlocked.Increment returns the new value, so ids start at 0 and stay unique
			// across threads.
			return Interlocked.Increment(ref sNextLockId) - 1;
		}
	}
}

/*
 * Tests SmartLock and SmartReaderWriterLock, which report through the Logger, along with the
 * ConcurrencyMonitor checks that these locks call. Cross-thread behaviour is tested by running the
 * contending call on a second thread, because the locks are recursive for the thread that holds
 * them. Slow entries and long holds are checked through captured log lines, and deadlock through a
 * wait-for cycle set up by hand between two threads.
 */
using System;
using System.Linq;
using System.Threading;
using EvveVex.Executive.RuntimeSupport;
using Xunit;

namespace EvveVex.Tests
{
	/// <summary>The locks report through the Logger, so these tests share its collection.</summary>
	[Collection("Logger")]
	public class SmartLockTests
	{
		/// <summary>
		/// Runs the call on a fresh thread and fails the test if it has not returned within 30
		/// seconds.
		/// </summary>
		static T OnOtherThread<T>(Func<T> action)
		{
			T result = default(T);
			var thread = new Thread(() => result = action());
			thread.Start();
			Assert.True(thread.Join(30000), "the call on the other thread did not return");
			return result;
		}

		[Fact]
		public void SmartLockIsRecursiveExclusiveAndWaitsForPulse()
		{
			var smartLock = new SmartLock();
			using (smartLock.Lock)
			using (smartLock.LockEx("inner"))
			{
				// Each nested entry adds one level, so Lock and then LockEx give a count of two.
				Assert.Equal(2, smartLock.LockCount);
				// From another thread the held lock cannot be taken.
				Assert.False(OnOtherThread(() => smartLock.TryEnter()));
			}
			Assert.False(smartLock.HeldByCurrentThread());
			// Once both levels are released, another thread can take the lock within 100 ms and
			// release it.
			Assert.True(OnOtherThread(() => { if (!smartLock.TryEnter(100)) return false; smartLock.Exit(); return true; }));

			bool pulsed = false;
			var pulser = new Thread(() => { using (smartLock.Lock) { pulsed = true; smartLock.Pulse(); } });
			using (smartLock.Lock)
			using (smartLock.Lock)
			{
				pulser.Start();
				// Wait releases the lock so the pulser can enter it; the loop tolerates a wake
				// before pulsed is set.
				while (!pulsed)
					Assert.True(smartLock.Wait(5000));
				// The wait gives up every level and takes them all back.
				Assert.Equal(2, smartLock.LockCount);
			}
			pulser.Join();
		}

		[Fact]
		public void ReaderWriterLockSharesReadsAndExcludesWrites()
		{
			var rwLock = new SmartReaderWriterLock();
			using (rwLock.ReadLock)
			{
				Assert.True(OnOtherThread(() => { if (!rwLock.TryEnterReadLock(100)) return false; rwLock.ExitReadLock(); return true; }));
				// A write lock is refused while a read lock is held, both with a timeout and
				// without one.
				Assert.False(OnOtherThread(() => rwLock.TryEnterWriteLock(100)));
				Assert.False(OnOtherThread(() => rwLock.TryEnterWriteLock()));
			}
			using (rwLock.WriteLock)
			{
				Assert.True(rwLock.HeldByCurrentThread());
				// A held write lock also blocks readers on other threads.
				Assert.False(OnOtherThread(() => rwLock.TryEnterReadLock(100)));
				Assert.False(OnOtherThread(() => rwLock.TryEnterReadLock()));
			}
			Assert.True(OnOtherThread(() => { if (!rwLock.TryEnterWriteLock(100)) return false; rwLock.ExitWriteLock(); return true; }));
		}

		[Fact]
		public void SlowEntryAndLockHeldPastItsTimeoutAreReported()
		{
			// The holder keeps this lock for six seconds, far beyond the 200 given here, so both
			// the slow entry and the long hold are logged.
			var smartLock = new SmartLock(200);
			var entered = new ManualResetEvent(false);
			var holder = new Thread(() => { using (smartLock.Lock) { entered.Set(); Thread.Sleep(6000); } });
			using (var capture = Capture.Start())
			{
				holder.Start();
				entered.WaitOne();
				smartLock.Enter();
				smartLock.Exit();
				holder.Join();

				var lines = capture.Snapshot();
				// The waiting thread reports its slow entry, the lock names the thread that holds
				// it, and the release reports how long the lock was held.
				Assert.Contains(lines, l => l.StartsWith("Warning  Thread [Thread_") && l.Contains("is slow to enter " + smartLock));
				Assert.Contains(lines, l => l.StartsWith("Warning  " + smartLock + " is held by thread [Thread_" + holder.ManagedThreadId + "]"));
				Assert.Contains(lines, l => l.StartsWith("Warning  Releasing lock " + smartLock) && l.Contains("was held for"));
			}
		}

		[Fact]
		public void DeadlockIsFoundInTheWaitForGraph()
		{
			SmartLock first = new SmartLock(), second = new SmartLock(), free = new SmartLock();
			var secondHeld = new ManualResetEvent(false);
			var waiting = new ManualResetEvent(false);
			var done = new ManualResetEvent(false);
			var other = new Thread(() => {
				using (second.Lock)
				{
					secondHeld.Set();
					waiting.WaitOne();
					// As SmartLock does when the lock is slow to come: this thread waits for the first lock.
					ConcurrencyMonitor.LockEnterTimedOut(first, 0);
					// The event is set a second time to tell the main thread that the wait state
					// has been recorded.
					secondHeld.Set();
					done.WaitOne();
					ConcurrencyMonitor.ClearLockWaitState(first, 0);
				}
			});

			using (var capture = Capture.Start())
			using (first.Lock)
			{
				other.Start();
				secondHeld.WaitOne();
				// No cycle yet: the other thread holds the second lock but waits for nothing.
				ConcurrencyMonitor.CheckDeadlock(second, 0);
				ConcurrencyMonitor.CheckDeadlock(free, 0);
				ConcurrencyMonitor.ClearLockWaitState(free, 0);

				secondHeld.Reset();
				waiting.Set();
				secondHeld.WaitOne();
				// This thread holds first and now waits for second, while the other thread holds
				// second and waits for first, so the cycle throws.
				var e = Assert.Throws<SynchronizationLockException>(() => ConcurrencyMonitor.CheckDeadlock(second, 0));
				// The wait state is cleared before done is set, so the other thread can clear its
				// own state and leave.
				ConcurrencyMonitor.ClearLockWaitState(second, 0);
				done.Set();

				Assert.Contains("waits for " + second, e.Message);
				Assert.Contains("waits for " + first, e.Message);
				Assert.Contains(capture.Snapshot(), l => l.StartsWith("Error  Deadlock detected:"));
			}
			other.Join();
		}
	}
}

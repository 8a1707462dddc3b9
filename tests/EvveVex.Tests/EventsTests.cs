/*
 * Tests for EvveVex.Executive.Base: the event manager and event classes, an event shim reached
 * from another application domain, reference-counted disposal, async results, the call absorber
 * and the call tracker. Each test builds its own objects and checks the order, count or timing of
 * the calls they make. Resource counts its Cleanup runs so a test can check that a pending dispose
 * ran exactly once, and Emitter raises its event from a second domain. WaitFor bounds each wait on
 * another thread at five seconds, so a missed signal fails the test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvveVex.Executive.Base;
using Xunit;

namespace EvveVex.Tests
{
	/// <summary>
	/// IComparable gives the first test an interface to subscribe on, and CompareTo only satisfies
	/// it.
	/// </summary>
	public class Resource : DisposableObject, IComparable
	{
		/// <summary>
		/// This is a plain int. Only Cleanup changes it, and the threaded test expects it to end at
		/// exactly 1.
		/// </summary>
		public int Cleanups;
		protected override void Cleanup() { Cleanups++; }
		public int CompareTo(object other) { return 0; }
	}

	/// <summary>
	/// A type one step below Resource. It lets the first test show that a subscription on
	/// typeof(Resource) reaches a sender of a derived class.
	/// </summary>
	public class DerivedResource : Resource
	{
	}

	/// <summary>Raises its event in the application domain it lives in.</summary>
	public class Emitter : MarshalByRefObject
	{
		public event EventHandler Changed;
		/// <summary>
		/// Changed is invoked directly, so the shim test subscribes before it calls Raise.
		/// </summary>
		public void Raise() { Changed(null, EventArgs.Empty); }
	}

	/// <summary>Events, disposable objects, async results, call absorbing and call tracking.</summary>
	[Collection("Logger")]
	public class EventsTests
	{
		static bool WaitFor(Func<bool> condition)
		{
			// This returns false once 5000 ms pass without the condition becoming true, and the
			// caller's Assert.True then fails.
			return SpinWait.SpinUntil(condition, 5000);
		}

		[Fact]
		public void EventManagerFiresToTheObjectItsInterfacesAndClassChainUntilUnsubscribedOrDisposed()
		{
			var got = new List<string>();
			EventHandler onObject = (s, e) => got.Add("object");
			var target = new DerivedResource();
			using (var events = new EventManager())
			{
				events.Subscribe(target, "Changed", onObject);
				events.Subscribe(typeof(IComparable), "Changed", (s, e) => got.Add("interface"));
				events.Subscribe(typeof(Resource), "Changed", (s, e) => got.Add("base class"));
				events.Subscribe(typeof(object), "Changed", (s, e) => got.Add("object class"));
				events.Subscribe(target, "Other", (s, e) => got.Add("other"));

				// The expected list holds three entries and no "object class", so the subscription
				// on typeof(object) gets nothing for this sender. The "Other" subscriber does not
				// react to "Changed".
				events.Fire("Changed", target, new EventArgsEx());
				Assert.Equal(new[] { "object", "interface", "base class" }, got);

				got.Clear();
				// Only the subscriptions made by type remain, and they still fire in the same
				// order.
				events.Unsubscribe(target, "Changed", onObject);
				events.Fire("Changed", target, new EventArgsEx());
				Assert.Equal(new[] { "interface", "base class" }, got);

				// A disposed sender's events are dropped.
				got.Clear();
				target.Dispose();
				events.Fire("Other", target, new EventArgsEx());
				events.Fire("Changed", target, new EventArgsEx());
				Assert.Empty(got);
			}
		}

		[Fact]
		public void SuspendedEventsAreQueuedUntilTheLastResumeAndEventsQueuedDuringResumeAreKept()
		{
			var got = new List<string>();
			object a = "a", b = "b", c = "c";
			using (var events = new EventManager())
			{
				events.Subscribe(a, "E", (s, e) => got.Add("a"));
				events.Subscribe(c, "E", (s, e) => got.Add("c"));
				// Fired while c is still suspended: queued during Resume.
				events.Subscribe(b, "E", (s, e) => { got.Add("b"); events.Fire("E", c, new EventArgsEx()); });

				// a is named twice, so one Resume(a) leaves it suspended. b and c are held too.
				events.Suspend(a, a, b, c);
				events.Fire("E", b, new EventArgsEx());
				events.Fire("E", a, new EventArgsEx());
				Assert.True(events.IsSuspended(a));
				events.Resume(a);
				Assert.Empty(got);

				events.Resume(a, b);
				// Queued events come out in the order they were fired: b was fired before a. b's
				// handler fires on c, which is still suspended, so that event is queued.
				Assert.Equal(new[] { "b", "a" }, got);
				Assert.False(events.IsSuspended(b));

				events.Resume(c);
				Assert.Equal(new[] { "b", "a", "c" }, got);
			}
		}

		[Fact]
		public void BaseEventRunsHandlersInOrderPastFailuresAndSafeEventFiresAsyncUnlessSuspended()
		{
			var got = new List<string>();
			var plain = new BaseEvent("Test");
			EventHandler twice = (s, e) => got.Add("twice");
			plain.Add(twice);
			// The IOException does not stop the handlers after it, and twice, added twice, runs
			// twice.
			plain.Add((s, e) => { throw new IOException(); });
			plain.Add(twice);
			plain.Add((s, e) => got.Add("last"));
			plain.Fire(this, EventArgs.Empty);
			Assert.Equal(new[] { "twice", "twice", "last" }, got);

			// Remove takes out one of the two copies, leaving one "twice" in the next run.
			plain.Remove(twice);
			plain.Add((s, e) => { throw new ArgumentException(); });
			plain.Add((s, e) => got.Add("never"));
			got.Clear();
			// An ArgumentException propagates out of Fire and stops the handlers after it, so
			// "never" is not recorded.
			Assert.Throws<ArgumentException>(() => plain.Fire(this, EventArgs.Empty));
			Assert.Equal(new[] { "twice", "last" }, got);

			var safe = new SafeEvent();
			int fired = 0;
			// Each firing adds 2 to fired. The count is 2 after the FireAsync that follows
			// ResumeAll and 4 after the Fire, so the two calls made while suspended delivered
			// nothing.
			safe.Add((s, e) => Interlocked.Increment(ref fired));
			safe.Add((s, e) => Interlocked.Increment(ref fired));
			SafeEvent.SuspendAll();
			try
			{
				safe.Fire(this, EventArgs.Empty);
				safe.FireAsync(this, EventArgs.Empty);
			}
			finally
			{
				// SuspendAll is static, so it is resumed in finally; a failing assert would
				// otherwise leave every SafeEvent suspended.
				SafeEvent.ResumeAll();
			}
			safe.FireAsync(this, EventArgs.Empty);
			Assert.True(WaitFor(() => fired == 2));
			safe.Fire(this, EventArgs.Empty);
			Assert.Equal(4, fired);
		}

		[Fact]
		public void EventShimFansOneEventFromAnotherAppDomainOutToEveryHandler()
		{
			// The new domain reuses this domain's setup so it can load the test assembly. As a
			// MarshalByRefObject, emitter is a proxy, and Raise runs in that domain.
			AppDomain other = AppDomain.CreateDomain("Emitter", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				var emitter = (Emitter)other.CreateInstanceAndUnwrap(typeof(Emitter).Assembly.FullName, typeof(Emitter).FullName);
				int fired = 0;
				var shim = new EventShim((s, e) => fired += 1);
				shim.AddHandler((s, e) => fired += 10);
				emitter.Changed += shim.GetDelegate();
				emitter.Raise();
				// 11 = 1 from the constructor's handler + 10 from AddHandler. The one delegate
				// handed to the other domain reaches both handlers.
				Assert.Equal(11, fired);
				Assert.False(shim.IsEmpty);
			}
			finally
			{
				AppDomain.Unload(other);
			}
		}

		[Fact]
		public void DisposeWaitsForTheLastReferenceAndThenReleasesDependencies()
		{
			var holder = new Resource();
			var dependency = new Resource();
			var got = new List<string>();
			holder.Disposing += (s, e) => got.Add("disposing");
			holder.Disposed += (s, e) => got.Add("disposed");
			holder.AddDependency(dependency);

			// While this scope holds a reference, Dispose only marks the objects pending. The
			// holder's reference on its dependency keeps the dependency pending as well.
			using (holder.SelfReferenceScope)
			{
				holder.Dispose();
				dependency.Dispose();
				Assert.True(holder.IsDisposePending);
				Assert.True(dependency.IsDisposePending);
				Assert.Empty(got);
			}

			// Leaving the scope drops the last reference. The holder then raises Disposing and
			// Disposed, runs Cleanup once and releases the dependency, which completes its own
			// pending dispose.
			Assert.True(holder.IsDisposed);
			Assert.True(dependency.IsDisposed);
			Assert.Equal(new[] { "disposing", "disposed" }, got);
			Assert.Equal(1, holder.Cleanups);
			Assert.Null(holder.GetRef(this));
			Assert.Throws<ObjectDisposedException>(() => holder.EnsureAlive());

			// A dependency that is already gone holds no reference, and disposal still completes.
			var late = new Resource();
			late.AddDependency(dependency);
			late.Dispose();
			Assert.True(late.IsDisposed);
		}

		[Fact]
		public async Task ReferencesTakenOnManyThreadsAreAllCountedAndThePendingDisposeRunsOnce()
		{
			var shared = new Resource();
			using (shared.SelfReferenceScope)
			{
				shared.Dispose();
				// 4 workers take and release a reference 2000 times each, 8000 pairs in all, while
				// a dispose is pending.
				var workers = Task.WhenAll(Enumerable.Range(0, 4).Select(n => Task.Run(() =>
				{
					for (int i = 0; i < 2000; i++)
						using (shared.SelfReferenceScope) { }
				})));
				// The 60 s race turns a deadlock into a failed assert. The following await
				// rethrows any worker exception.
				Assert.Same(workers, await Task.WhenAny(workers, Task.Delay(60000)));
				await workers;
				// Only the outer scope's reference remains, so every increment was matched by a
				// release.
				Assert.Equal(1, shared.RefCount);
				Assert.True(shared.IsDisposePending);
			}
			Assert.True(shared.IsDisposed);
			Assert.Equal(1, shared.Cleanups);
		}

		[Fact]
		public void AsyncResultsCompleteOrFailOnceAndEndOperationHandsOnTheOutcome()
		{
			IAsyncResult seen = null;
			// The callback receives the result itself when it completes.
			var result = new BaseAsyncResult<int>(ar => seen = ar, "state");
			result.SetCompleted(42);
			Assert.Same(result, seen);
			// A result completes once, and a second SetCompleted throws.
			Assert.Throws<InvalidOperationException>(() => result.SetCompleted(1));
			Assert.Equal(42, BaseAsyncResult<int>.GetAsyncResult(result).EndOperation());

			var later = new BaseAsyncResult<string>(null, null);
			later.SetCompletedAsync("done");
			Assert.Equal("done", later.EndOperation());

			var failed = new BaseAsyncResult(null, null);
			// Disposing a result that has not completed throws.
			Assert.Throws<InvalidOperationException>(() => failed.Dispose());
			failed.SetFailedAsync(new IOException());
			Assert.Throws<IOException>(() => failed.EndOperation());
			// The untyped GetAsyncResult refuses a typed BaseAsyncResult<string> with
			// ArgumentException.
			Assert.Throws<ArgumentException>(() => BaseAsyncResult.GetAsyncResult(later));
		}

		[Fact]
		public void CallAbsorberRunsRapidRequestsOnceMoreAndRunsAgainAfterCancel()
		{
			int runs = 0;
			var started = new ManualResetEvent(false);
			var running = new ManualResetEvent(false);
			// A maximum delay under 200 ms.
			using (var absorber = new CallAbsorber(() => { started.Set(); running.WaitOne(); Interlocked.Increment(ref runs); }, 100))
			{
				absorber.Invoke();
				started.WaitOne();
				for (int i = 0; i < 10; i++)
					absorber.Invoke();
				running.Set();
				// Ten calls made during the first run collapse into a single extra run, so runs
				// reaches 2, not 11.
				Assert.True(WaitFor(() => runs == 2));
				// Cancelled while the next run waits out its delay.
				absorber.Invoke();
				absorber.Cancel();
				Thread.Sleep(300);
				// After 300 ms the cancelled run still has not happened.
				Assert.Equal(2, runs);

				absorber.Invoke();
				// Cancel affects only the pending run; the absorber accepts new calls afterwards.
				Assert.True(WaitFor(() => runs >= 3));
			}
		}

		[Fact]
		public void CallTrackerAlertsStuckCallsAndOpenAsyncOperationsAtBaseTimesMultiplier()
		{
			var got = new List<string>();
			var clock = Stopwatch.StartNew();
			// The extractor makes the string passed as the call's parameter the operation name, so
			// "Stuck" is reported as "Stuck".
			var tracker = new CallTracker(TimeSpan.FromMilliseconds(20), (object p, out string operation, out string inputs) => { operation = (string)p; inputs = ""; }, 100);
			// Each note tells whether base x multiplier had passed when it came.
			Action<string, int, CallTracker.CallPhaseType> note = (op, multiplier, phase) =>
			{
				// Handlers run on other threads, hence the lock. Each note records whether 100 ms
				// × multiplier had elapsed, 100 being the constructor's last argument.
				lock (got) got.Add(op + " x" + multiplier + (phase == CallTracker.CallPhaseType.MethodCompleted ? " completed " : " pending ") + (clock.ElapsedMilliseconds >= 100 * multiplier));
			};
			tracker.AddThresholdHandler(3, (op, input, delay, thread, stack, phase) => note(op, 3, phase));
			tracker.AddThresholdHandler(1, (op, input, delay, thread, stack, phase) => note(op, 1, phase));
			tracker.AddAsyncThresholdHandler(2, (op, input, delay, phase) => note(op, 2, phase));
			try
			{
				var done = new BaseAsyncResult(null, null);
				done.SetCompleted();
				// Done is already complete, and the expected list holds no note for it; only Open
				// gets an async alert.
				tracker.MarkAsyncOperationBegin("Done", done);
				tracker.MarkAsyncOperationBegin("Open", new BaseAsyncResult(null, null));
				tracker.MarkCallBegin("Stuck");
				// The three pending notes are Open x2, Stuck x1 and Stuck x3.
				Assert.True(WaitFor(() => { lock (got) return got.Count == 3; }));
				tracker.MarkCallEnd();
				// This leaves time for the one completed note, which the test expects only from
				// the x3 handler.
				Thread.Sleep(100);
				// Notes from different threads arrive in any order, so the list is sorted before
				// the comparison.
				got.Sort(StringComparer.Ordinal);
				Assert.Equal(new[] { "Open x2 pending True", "Stuck x1 pending True", "Stuck x3 completed True", "Stuck x3 pending True" }, got);
			}
			finally
			{
				tracker.Dispose();
			}
		}

		[Fact]
		public void CallTrackerHandlerDoesNotHoldUpCallsOnOtherThreads()
		{
			var tracker = new CallTracker(TimeSpan.FromMilliseconds(20), (object p, out string operation, out string inputs) => { operation = (string)p; inputs = ""; }, 50);
			bool otherCallEnded = false;
			// A handler that waits for a call on another thread, as one that reconnects would.
			tracker.AddThresholdHandler(1, (op, input, delay, thread, stack, phase) =>
			{
				// The handler skips the completed phase, so MarkCallEnd does not start a second
				// thread.
				if (phase != CallTracker.CallPhaseType.MethodExecuting)
					return;
				var other = new Thread(() => { tracker.MarkCallBegin("Other"); tracker.MarkCallEnd(); });
				other.Start();
				// This waits up to 2 s for the other thread's whole call. otherCallEnded becomes
				// true only if a running handler leaves MarkCallBegin and MarkCallEnd on other
				// threads free to proceed.
				otherCallEnded = other.Join(2000);
			});
			try
			{
				tracker.MarkCallBegin("Stuck");
				Assert.True(WaitFor(() => otherCallEnded));
				tracker.MarkCallEnd();
			}
			finally
			{
				tracker.Dispose();
			}
		}
	}
}

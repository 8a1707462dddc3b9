/*
 * Declares per-target subscription to named events, suspending and resuming targets, and firing by
 * event name with EventArgsEx; implementers are also IDependable and disposable.
 */
using System;

namespace EvveVex.Executive.Base.Interfaces
{
	public interface IEventManager : IDependable, IDisposable
	{
		//-----------------------------------------------------------------------------
		// Methods
		//
		void Subscribe(object target, string eventName, EventHandler handler);
		void Unsubscribe(object target, string eventName, EventHandler handler);
		void Suspend(params object[] targets);
		void Resume(params object[] targets);
		bool IsSuspended(object target);

		void Fire(string eventName, object sender, EventArgsEx args);
	}
}

/*
 * Keeps an ordered list of EventHandler delegates, created on the first Add, and calls them in
 * turn when fired. Fire copies the list first, so handlers added or removed during a round take
 * effect on the next one. Each call goes through SingleInvoke. It logs and swallows ordinary
 * exceptions so later handlers still run, but it rethrows ArgumentException, which ends the round.
 */
using System;
using System.Collections.Generic;
using EvveVex.Executive.RuntimeSupport;

namespace EvveVex.Executive.Base
 {
	public class BaseEvent : IDisposable
	{
		//----------------------------------------------------------------------
		// Constants
		//
		private const string LOGGING_SOURCE_ID = "Base";

		//----------------------------------------------------------------------
		// Constructors
		//
		public BaseEvent(string eventName)
		{
			mEventName = eventName;
		}

		//----------------------------------------------------------------------
		// Methods
		//
		public virtual void Dispose()
		{
			mList?.Clear();
		}
		public virtual int Count => mList?.Count ?? 0;

		public virtual void Add(EventHandler d)
		{
			if (mList == null)
				mList = new List<Handler>();
			// Duplicates are kept, so adding the same delegate twice makes it run twice per Fire.
			mList.Add(new Handler(d.Method.ToString(), d));
		}
		public virtual void Remove(EventHandler d)
		{
			if (mList == null)
				return;
			int i;
			// Only the first matching entry is removed, so a delegate added twice needs two Remove
			// calls.
			for (i = 0; i < mList.Count; i++)
			{
				if (mList[i].Delegate == d)
				{
					mList.RemoveAt(i);
					break;
				}
			}
		}
		public virtual void Fire(object sender, EventArgs e)
		{
			if (mList == null)
				return;
			FireInternal(mList.ToArray(), sender, e);
		}

		//----------------------------------------------------------------------
		// Protected definitions
		//
		protected struct Handler
		{
			public string	 Caption;
			public EventHandler Delegate;
			public Handler(string c, EventHandler h)
			{
				Caption = c;
				Delegate = h;
			}
		}

		protected void FireInternal(IEnumerable<Handler> list, object sender, EventArgs e)
		{
			foreach (var h in list)
				SingleInvoke(h, sender, e);
		}

		protected void SingleInvoke(Handler hdl, object sender, EventArgs e)
		{
			try
			{
				hdl.Delegate.Invoke(sender, e);
			}
			catch(ArgumentException ex)
			{
				Logger.LogError(new LogSource(LOGGING_SOURCE_ID, LogSourceType.Undefined, mEventName), "Fire called with invalid arguments", ex);
				// Rethrowing leaves FireInternal's loop, so handlers after this one are not
				// called.
				throw;
			}
			catch(Exception ex)
			{
				Logger.LogWarning(new LogSource(LOGGING_SOURCE_ID, LogSourceType.Undefined, mEventName), "Event invocation exception", ex);
			}
		}

		//----------------------------------------------------------------------
		// Fields
		//
		private readonly string mEventName;
		protected List<Handler> mList;
	}
}

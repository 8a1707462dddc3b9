/*
 * Makes the handler list thread-safe by wrapping each base operation in a per-instance SmartLock,
 * and adds a process-wide suspend switch and asynchronous firing. Fire copies the list under the
 * lock and invokes the copy outside it. FireAsync queues one thread-pool work item per handler,
 * and each work item checks that its handler is still registered before calling it.
 */
using System;
using System.Collections.Generic;
using EvveVex.Executive.RuntimeSupport;

namespace EvveVex.Executive.Base
{
	public class SafeEvent : BaseEvent
	{
		public SafeEvent() : base(string.Empty)
		{ }

		//----------------------------------------------------------------------
		// Methods
		//
		public static void SuspendAll()
		{
			// The flag is static, so this silences Fire and FireAsync on every SafeEvent instance
			// at once.
			sSuspended = true;
		}
		public static void ResumeAll()
		{
			sSuspended = false;
		}
		public override int Count
		{
			get
			{
				using (mInstanceLock.Lock)
					return base.Count;
			}
		}

		public override void Add(EventHandler d)
		{
			using (mInstanceLock.Lock)
				base.Add(d);
		}
		public override void Remove(EventHandler d)
		{
			using (mInstanceLock.Lock)
				base.Remove(d);
		}
		public override void Fire(object sender, EventArgs e)
		{
			Handler[] list;
			using (mInstanceLock.Lock)
			{
				if (mList == null || mList.Count == 0 || sSuspended)
					return;
				list = new Handler[mList.Count];
				mList.CopyTo(list);
			}
			FireInternal(list, sender, e);
		}
		public virtual void FireAsync(object sender, EventArgs e)
		{
			using (mInstanceLock.Lock)
			{
				if (mList == null || mList.Count == 0 || sSuspended)
					return;
				// Each handler becomes its own work item, so handlers may run in parallel and in
				// any order.
				foreach (var h in mList)
					QueueInvocation(new InvocationContext(h, sender, e));
			}
		}

		//----------------------------------------------------------------------
		// Protected definitions
		//
		protected struct InvocationContext
		{
			public Handler	Handler;
			public object Sender;
			public EventArgs Args;
			public InvocationContext(Handler h, object sender, EventArgs e)
			{
				Handler = h;
				Sender = sender;
				Args = e;
			}
		}

		protected virtual void QueueInvocation(InvocationContext context)
		{
			System.Threading.ThreadPool.UnsafeQueueUserWorkItem(SingleInvoke, context);
		}
		protected void SingleInvoke(object state)
		{
			var context = (InvocationContext)state;
			using (mInstanceLock.Lock)
			{
				// A handler removed between queuing and running is skipped; the check compares
				// Caption and Delegate by value.
				if (!mList.Contains(context.Handler))
					return;
			}
			SingleInvoke(context.Handler, context.Sender, context.Args);
		}

		//----------------------------------------------------------------------
		// Fields
		//
		protected static bool sSuspended;
		private readonly SmartLock mInstanceLock = new SmartLock();
	}
}

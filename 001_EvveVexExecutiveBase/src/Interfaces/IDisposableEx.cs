/*
 * Extends IDisposable with queries for an object's lifetime stage (alive, dispose pending,
 * disposing, disposed), an EnsureAlive check, and Disposing and Disposed events.
 */
using System;

namespace EvveVex.Executive.Base.Interfaces
{
	public interface IDisposableEx : IDisposable
	{
		//-----------------------------------------------------------------------------
		// Methods
		//
		void EnsureAlive();

		//-----------------------------------------------------------------------------
		// Properties
		//
		bool IsAlive { get; }
		bool IsDisposePending { get; }
		bool IsDisposed { get; }
		bool IsDisposing { get; }

		//-----------------------------------------------------------------------------
		// Events
		//
		event EventHandler Disposing;
		event EventHandler Disposed;
	}
}

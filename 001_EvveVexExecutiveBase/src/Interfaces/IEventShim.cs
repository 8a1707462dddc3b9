/*
 * Declares a disposable object that hands out an EventHandler through GetDelegate.
 */
using System;

namespace EvveVex.Executive.Base.Interfaces
{
	public interface IEventShim : IDisposable
	{
		//-----------------------------------------------------------------------------
		// Methods
		//
		EventHandler GetDelegate();
	}
}

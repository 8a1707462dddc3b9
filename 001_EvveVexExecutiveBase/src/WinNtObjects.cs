/*
 * Declares the read-only view of object-manager entries and its symbolic-link extension, which
 * exposes the link target. Also declares a settable callback-invoker hook whose delegate receives
 * a remoting MethodCallMessageWrapper.
 */
using System;

namespace EvveVex.Executive.Base
{
	public interface ICallbackInvoker<TCallback>
	{
		//-------------------------------------------------------------------------
		// Properties
		//
		InvokeCallbackDelegate CallbackInvoker { get; set; }
	}

	public interface IWinNtObject
	{
		//-----------------------------------------------------------------------------
		// Properties
		//
		string Name { get; }
		string DirectoryName { get; }
		WinNtObjectType Type { get; }
		string TypeName { get; }
	}
	public interface IWinNtSymbolicLink : IWinNtObject
	{
		//-----------------------------------------------------------------------------
		// Properties
		//
		string TargetLink { get; }
	}
	
	public delegate void InvokeCallbackDelegate(System.Runtime.Remoting.Messaging.MethodCallMessageWrapper wrapper);
}

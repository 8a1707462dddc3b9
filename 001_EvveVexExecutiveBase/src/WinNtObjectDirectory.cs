/*
 * Represents one NT object-manager directory by full path; a null or empty path means the root
 * "\". Enumerating opens the directory handle on first use and hands that same handle to every
 * enumerator. Dispose closes it, and a later enumeration opens a new one. An optional error
 * handler turns open and scan failures into callbacks instead of exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace EvveVex.Executive.Base
{
	public class WinNtObjectDirectory : IDisposable, IEnumerable<IWinNtObject>
	{
		//----------------------------------------------------------------------
		// Constants
		//
		private const string ROOT_NAMESPACE = @"\";

		//----------------------------------------------------------------------
		// Constructors
		//
		public WinNtObjectDirectory(string fullName = null, ErrorEventHandler errorHandler = null)
		{
			mFullName = string.IsNullOrEmpty(fullName) ? ROOT_NAMESPACE : fullName;
			mErrorHandler = errorHandler;
		}

		//----------------------------------------------------------------------
		// Methods
		//
		public void Dispose()
		{
			if (mDirectoryHandle == null)
				return;
			mDirectoryHandle.Close();
			// Clearing the field lets CreateNewEnumerator reopen the directory if this object is
			// enumerated again after Dispose.
			mDirectoryHandle = null;
		}

		public IEnumerator<IWinNtObject> GetEnumerator()
		{
			return CreateNewEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return CreateNewEnumerator();
		}

		private IEnumerator<IWinNtObject> CreateNewEnumerator()
		{
			if (mDirectoryHandle == null)
				mDirectoryHandle = CreateDirectoryHandle(mFullName);
			return new WinNtDirectoryEnumerator(this, mDirectoryHandle, mErrorHandler);
		}

		//----------------------------------------------------------------------
		// Properties
		//
		public string	   FullName => mFullName;
		public WinNtObjectType Type	=> WinNtObjectType.Directory;
		public string		TypeName => WinNtObjectType.Directory.ToString();

		//----------------------------------------------------------------------
		// Private methods
		//
		private SafeFileHandle CreateDirectoryHandle(string name)
		{
			SafeFileHandle handle = null;
			var attr = new Win32.OBJECT_ATTRIBUTES(name, 0);
			var status = Win32.NtOpenDirectoryObject(out handle, Win32.DIRECTORY_QUERY, ref attr);
			if (!NtStatus.NT_SUCCESS(status))
			{
				var message = string.Format("Could not open directory object with name {0}.", name);
				// With a handler, the failure is reported, and the handle from the failed call is
				// still returned and cached. Without one, the status goes into an
				// NtStatusException with the code in hex.
				if (mErrorHandler != null)
					mErrorHandler(this, status, message);
				else
					throw new NtStatusException(status, message + $" - status = 0x{status:X}.");
			}
			return handle;
		}

		//----------------------------------------------------------------------
		// Fields
		//
		private readonly string mFullName;
		private SafeFileHandle mDirectoryHandle;
		private readonly ErrorEventHandler mErrorHandler;

		//----------------------------------------------------------------------
		// Public definitions
		//
		public delegate void ErrorEventHandler(WinNtObjectDirectory directory, int ntStatis, string errorMessage);
	}
}

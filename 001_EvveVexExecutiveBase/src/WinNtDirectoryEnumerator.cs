/*
 * Walks the entries of one NT object-manager directory, one entry per MoveNext, using the
 * directory handle and error handler supplied by WinNtObjectDirectory. The native scan position
 * lives in mContext, and zero means start over, so the first call and any call after Reset restart
 * the scan. Each entry becomes a WinNtObject, or a WinNtSymbolicLink whose target is read at once.
 * Dispose does nothing because the handle belongs to the directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace EvveVex.Executive.Base
{
	public class WinNtDirectoryEnumerator : IEnumerator<IWinNtObject>
	{
		//----------------------------------------------------------------------
		// Constants
		//
		private const int BUFFER_SIZE = 1024;

		//----------------------------------------------------------------------
		// Constructors
		//
		public WinNtDirectoryEnumerator(WinNtObjectDirectory directory, SafeFileHandle directoryHandle, WinNtObjectDirectory.ErrorEventHandler errorHandler)
		{
			mDirectory = directory;
			mDirectoryHandle = directoryHandle;
			mErrorHandler = errorHandler;
		}

		//----------------------------------------------------------------------
		// Methods
		//
		public void Dispose()
		{ }

		/// <summary>
		/// With an error handler, a failure past the query is reported and the bad entry skipped,
		/// so enumeration continues with the next one. A failure that did not advance the scan,
		/// such as a directory that did not open, ends it.
		/// </summary>
		public bool MoveNext()
		{
			// The snapshot shows whether the failed call still moved the scan. If it did, the
			// final return tries the next entry; otherwise enumeration stops instead of repeating
			// the same failure.
			var context = mContext;
			try
			{
				return MoveNextUnsafe();
			}
			catch (NtStatusException ex)
			{
				if (mErrorHandler != null)
					mErrorHandler(mDirectory, ex.NtStatus, ex.Message);
				else
					throw;
			}
			catch (Exception ex)
			{
				if (mErrorHandler != null)
					mErrorHandler(mDirectory, unchecked((int)NtStatusCodes.STATUS_UNSUCCESSFUL), ex.Message);
				else
					throw;
			}
			return mContext != context && MoveNext();
		}
		private bool MoveNextUnsafe()
		{
			using (var buffer = new Win32.AutoPtr(BUFFER_SIZE))
			{
				var restart = (mContext == 0);
				// ReturnSingleEntry is true, so each query fills the buffer with one entry and
				// advances mContext. A non-success status, including the end of the directory,
				// returns false.
				if (!NtStatus.NT_SUCCESS(Win32.NtQueryDirectoryObject(mDirectoryHandle, buffer.Ptr, BUFFER_SIZE, true, restart, ref mContext, out var retLength)))
					return false;
				var info = System.Runtime.InteropServices.Marshal.PtrToStructure<Win32.OBJECT_DIRECTORY_INFORMATION>(buffer.Ptr);
				var typeName = info.TypeName.ToString();
				var type = WinNtObject.CalcObjectType(typeName);
				if (type == WinNtObjectType.SymbolicLink)
					mCurrent = WinNtSymbolicLink.Create(mDirectory.FullName, info.Name.ToString());
				else
					mCurrent = new WinNtObject(mDirectory.FullName, info.Name.ToString(), typeName, type);
			}
			return true;
		}

		public void Reset()
		{
			mContext = 0;
			mCurrent = null;
		}
		public IWinNtObject	Current	=> mCurrent;

		object IEnumerator.Current => mCurrent;

		//----------------------------------------------------------------------
		// Fields
		//
		private readonly WinNtObjectDirectory mDirectory;
		private readonly SafeFileHandle mDirectoryHandle;
		private readonly WinNtObjectDirectory.ErrorEventHandler mErrorHandler;
		private uint mContext;
		private WinNtObject mCurrent;
	}
}

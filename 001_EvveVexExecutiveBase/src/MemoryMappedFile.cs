using System;
using System.IO;

namespace EvveVex.Executive.Base
{
	public sealed class MemoryMappedFile : IDisposable
	{
		public sealed class SafeMemoryMappedViewHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
		{
			internal SafeMemoryMappedViewHandle()
				: base(ownsHandle: true)
			{
			}
			internal SafeMemoryMappedViewHandle(IntPtr handle, bool ownsHandle)
				: base(ownsHandle)
			{
				this.SetHandle(handle);
			}

			/// <summary>
			/// Handle is cleared only when unmapping succeeds; returning false reports a failed
			/// release.
			/// </summary>
			protected override bool ReleaseHandle()
			{
				if (Win32.UnmapViewOfFile(this.handle))
				{
					this.handle = IntPtr.Zero;
					return true;
				}
				return false;
			}
		}

		private FileStream mFileStream;
		private IntPtr mMemoryMap = IntPtr.Zero;

		/// <summary>
		/// Opens a named file mapping object.
		/// </summary>
		/// <param name="mappingName">A string containing the name of the file mapping object.</param>
		/// <param name="desiredAccess">A value that specifies the desired access to the file mapping object.</param>
		public MemoryMappedFile(string mappingName, Win32.FileMapAccess desiredAccess)
		{
			// A zero return, not INVALID_HANDLE_VALUE, marks failure for OpenFileMapping.
			mMemoryMap = Win32.OpenFileMapping((uint)desiredAccess, false, mappingName);

			if (mMemoryMap == System.IntPtr.Zero)
			{
				int error = Win32.GetLastError();
				throw new InvalidOperationException("OpenFileMapping failed with error " + error);
			}
		}

		/// <summary>
		/// Takes ownership of the handle; Dispose closes it.
		/// </summary>
		public MemoryMappedFile(IntPtr mappingHandle)
		{
			if (mappingHandle == IntPtr.Zero)
			{
				throw new ArgumentException("Invalid mapping handle");
			}
			mMemoryMap = mappingHandle;
		}


		/// <summary>
		/// Creates or opens a named file mapping object for a file.
		/// </summary>
		/// <param name="mappingName">A string containing the name of the file mapping object.</param>
		/// <param name="mapLength">The maximum size of the file mapping object, The file view of the mapping object cannot exceed the current size of the file</param>
		public MemoryMappedFile(string mappingName, Int64 mapLength)
		{
			// INVALID_HANDLE_VALUE backs the mapping with the paging file instead of a disk file.
			mMemoryMap = CreateFileMapping(Win32.INVALID_HANDLE_VALUE, mappingName, mapLength, Win32.FileMapProtection.PageReadWrite);
		}

		/// <summary>
		/// Creates or opens a named file mapping object for a file.
		/// </summary>
		/// <param name="mappingName">A string containing the name of the file mapping object.</param>
		/// <param name="mapLength">The maximum size of the file mapping object, The file view of the mapping object cannot exceed the current size of the file</param>
		public MemoryMappedFile(string mappingName, Int64 mapLength, Win32.FileMapProtection mapProtection, string fileName, FileMode fileMode)
		{
			try
			{
				IntPtr fileHandle;

				if (String.IsNullOrEmpty(fileName))
				{
					fileHandle = Win32.INVALID_HANDLE_VALUE;
				}
				else
				{
					mFileStream = new FileStream(fileName, fileMode, FileAccess.ReadWrite, FileShare.ReadWrite);

					if (mFileStream.SafeFileHandle == null)
					{
						throw new InvalidOperationException("Can't get FileStream.SafeFileHandle");
					}
					// The raw handle is used only while mFileStream stays alive, which Dispose
					// controls.
					fileHandle = mFileStream.SafeFileHandle.DangerousGetHandle();
				}

				mMemoryMap = CreateFileMapping(fileHandle, mappingName, mapLength, mapProtection);
			}
			catch (Exception)
			{
				// A failure after opening the file would otherwise leave the stream open.
				if (mFileStream != null)
				{
					mFileStream.Dispose();
				}
				throw;
			}
		}

		/// <summary>
		/// Maps a view of a file mapping into the address space of the current process.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException">
		/// An entire file cannot be mapped onto the address space of the current process.
		/// </exception>
		/// <exception cref="IOException">
		/// An error occurs when creating the view.
		/// </exception>
		/// <exception cref="System.Security.SecurityException">
		/// The caller does not have the required permission for the path of this memory mapped file.
		/// </exception>
		/// <returns></returns>
		public MemoryMappedViewAccessor MapViewOfFile()
		{
			return new MemoryMappedViewAccessor(mMemoryMap);
		}

		public MemoryMappedViewAccessor MapViewOfFile(Win32.FileMapAccess desiredAccess)
		{
			return new MemoryMappedViewAccessor(mMemoryMap, desiredAccess);
		}

		public MemoryMappedViewAccessor MapViewOfFile(Win32.FileMapAccess desiredAccess, long fileOffset, uint numberOfBytesToMap)
		{
			return new MemoryMappedViewAccessor(mMemoryMap, desiredAccess, fileOffset, numberOfBytesToMap);
		}

		public void Dispose()
		{
			// Views already mapped stay valid after the mapping handle closes, since each view
			// holds its own reference.
			if (mMemoryMap != IntPtr.Zero)
			{
				Win32.CloseHandle(mMemoryMap);
				mMemoryMap = IntPtr.Zero;
			}

			if (mFileStream != null)
			{
				mFileStream.Dispose();
				mFileStream = null;
			}
		}

		private static IntPtr CreateFileMapping(IntPtr fileHandle, string mappingName, Int64 mapLength,
		                                 Win32.FileMapProtection mapProtection)
		{
			// Splits the 64-bit size into high and low halves, e.g. 0x1_0000_0010 gives 1 and
			// 0x10.
			uint maxSize_h = (uint)(mapLength >> 32);
			uint maxSize_l = (uint)(mapLength & UInt32.MaxValue);

			IntPtr mappingHandle = Win32.CreateFileMapping(fileHandle, IntPtr.Zero, mapProtection, maxSize_h, maxSize_l,
											  mappingName);
			if (mappingHandle == IntPtr.Zero)
			{
				int error = Win32.GetLastError();
				throw new InvalidOperationException("CreateFileMapping failed with error " + error);
			}
			return mappingHandle;
		}
	}
}

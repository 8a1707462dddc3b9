using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EvveVex.Executive.Base
{
	public sealed class MemoryMappedViewAccessor : IDisposable
	{

		private MapViewInfo mMappedView;
		private readonly uint mAllocationGranularity;

		/// <summary>
		/// Initializes a new instance of the <see cref="MemoryMappedViewAccessor"/> for the given memory map using default values.
		/// </summary>
		/// <param name="memoryMap">The handle of a open memory map object.</param>
		/// <remarks><para>The default access value is <see cref="Win32.FileMapAccess.FileMapAllAccess"/>, 
		/// the file offset is <code>0</code>, which is the beginning of the file, 
		/// and <code>size</code> is <code>0</code>, which will cause the entire file to be mapped.</para></remarks>
		/// <exception cref="IOException">There is an error that occurs when creating a <see cref="MemoryMappedViewAccessor"/>.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The access value is invalid for the memory mapped file or this file access.</exception>
		/// <exception cref="System.Security.SecurityException">The caller does not have required permission to the <see cref="MemoryMappedViewAccessor"/>.</exception>

		internal MemoryMappedViewAccessor(IntPtr memoryMap)
			: this(memoryMap, Win32.FileMapAccess.FileMapAllAccess)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MemoryMappedViewAccessor"/> with the given desired access and default values.
		/// </summary>
		/// <param name="memoryMap">The handle of an open memory map object.</param>
		/// <param name="desiredAccess">Defines the type of access to the map.</param>
		/// <remarks><para>The file offset is <code>0</code>, which is the beginning of the file, 
		/// and <code>size</code> is <code>0</code>, which will cause the entire file to be mapped.</para></remarks>
		/// <exception cref="IOException">There is an error that occurs when creating the <see cref="MemoryMappedViewAccessor"/>.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The access value is invalid for the memory mapped file or this operating system.</exception>
		/// <exception cref="System.Security.SecurityException">The caller does not have required permission to the <see cref="MemoryMappedViewAccessor"/>.</exception>

		internal MemoryMappedViewAccessor(IntPtr memoryMap, Win32.FileMapAccess desiredAccess)
			: this(memoryMap, desiredAccess, 0, 0)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MemoryMappedViewAccessor"/> with the given desired access, file offset, and number of bytes to map.
		/// </summary>
		/// <param name="memoryMap">The handle of an open memory map object.</param>
		/// <param name="desiredAccess">Defines the type of access to the map.</param>
		/// <param name="fileOffset">The beginning file offset where the view begins.</param>
		/// <param name="numberOfBytesToMap">The count of bytes to map (its size). </param>
		/// <remarks><para>To map from file offset till the end of the file just use <code>size=0</code>.</para></remarks>
		/// <exception cref="IOException">There is an error that occurs when creating a <see cref="MemoryMappedViewAccessor"/>.</exception>
		/// <exception cref="ArgumentOutOfRangeException">The access value is invalid for the memory mapped file or this operating system.</exception>
		/// <exception cref="System.Security.SecurityException">The caller does not have required permission to the <see cref="MemoryMappedViewAccessor"/>.</exception>
		internal MemoryMappedViewAccessor(IntPtr memoryMap, Win32.FileMapAccess desiredAccess, long fileOffset, uint numberOfBytesToMap)
		{
			Win32.SystemInfo sysinfo;
			sysinfo = new Win32.SystemInfo();
			Win32.GetNativeSystemInfo(ref sysinfo);
			// File offsets passed to MapViewOfFile must be multiples of this granularity.
			mAllocationGranularity = sysinfo.dwAllocationGranularity;

			MapViewOfFile(memoryMap, desiredAccess, fileOffset, numberOfBytesToMap);
		}

		/// <summary>
		/// Free memory mapped owned by this object
		/// </summary>
		public void Dispose()
		{
			// Only the view is released; the mapping handle belongs to MemoryMappedFile.
			if (!mMappedView.Handle.IsInvalid)
			{
				mMappedView.Handle.Dispose();
			}
		}

		public void Flush()
		{
			if (mMappedView.Handle.IsInvalid)
			{
				throw new InvalidOperationException("Can't flush a disposed object");
			}

			Win32.FlushViewOfFile(mMappedView.Handle, UIntPtr.Zero);
		}

		public void Write(byte[] buffer, int bytesToWrite, int mapOffset)
		{
			IntPtr ptr = OffsetToPtr(mapOffset, bytesToWrite, false);
			Marshal.Copy(buffer, 0, ptr, bytesToWrite);
		}

		public void WriteInt16(int mapOffset, short value, bool throwIfNotAligned = true)
		{
			Marshal.WriteInt16(OffsetToPtr(mapOffset, Marshal.SizeOf<short>(), throwIfNotAligned), value);
		}

		public void WriteInt32(int mapOffset, int value, bool throwIfNotAligned = true)
		{
			Marshal.WriteInt32(OffsetToPtr(mapOffset, Marshal.SizeOf<int>(), throwIfNotAligned), value);
		}

		public void WriteInt64(int mapOffset, long value, bool throwIfNotAligned = true)
		{
			Marshal.WriteInt64(OffsetToPtr(mapOffset, Marshal.SizeOf<long>(), throwIfNotAligned), value);
		}

		public void Read(byte[] buffer, int bytesToRead, int mapOffset)
		{
			Marshal.Copy(OffsetToPtr(mapOffset, bytesToRead, false), buffer, 0, bytesToRead);
		}

		public short ReadInt16(int mapOffset, bool throwIfNotAligned = true)
		{
			return Marshal.ReadInt16(OffsetToPtr(mapOffset, Marshal.SizeOf<short>(), throwIfNotAligned));
		}

		public int ReadInt32(int mapOffset, bool throwIfNotAligned = true)
		{
			return Marshal.ReadInt32(OffsetToPtr(mapOffset, Marshal.SizeOf<int>(), throwIfNotAligned));
		}

		public long ReadInt64(int mapOffset, bool throwIfNotAligned = true)
		{
			return Marshal.ReadInt64(OffsetToPtr(mapOffset, Marshal.SizeOf<long>(), throwIfNotAligned));
		}

		/// <summary>
		/// mapOffset is relative to the caller's requested offset; Delta shifts it onto the
		/// rounded-down view start.
		/// </summary>
		private IntPtr OffsetToPtr(int mapOffset, int bytesCount, bool throwIfNotAligned)
		{
			if (mMappedView.Handle.IsInvalid)
			{
				throw new InvalidOperationException("Can't access a disposed object");
			}

			long offset = (long)mMappedView.Delta + mapOffset;

			// Bounds check against the mapped size, e.g. Delta 100, offset 50, 8 bytes needs Size
			// >= 158.
			if (offset + bytesCount > (long) mMappedView.Size)
			{
				throw new ArgumentException("Can't access memory past the end of the view");
			}

			long ptr = mMappedView.Handle.DangerousGetHandle().ToInt64();
			ptr += offset;

			// Alignment is checked on the absolute address, e.g. an Int32 at an address ending in
			// 0x...2 throws.
			if (throwIfNotAligned && ptr % bytesCount != 0)
			{
				throw new ArgumentException(string.Format("Address location {0} for memory map offset {1} must be aligned to {2} bytes!",
				                                           ptr, mapOffset, bytesCount), "mapOffset");
			}

			return new IntPtr(ptr);
		}

		/// <summary>
		/// Maps a view of a file memory mapping into the address space of the current process using the specified offset and capacity.
		/// </summary>
		/// <param name="fileMapping">A file mapping object.</param>
		/// <param name="desiredAccess">A value that specifies the type of access to the memory mapped view.</param>
		/// <param name="fileOffset">A value specifying the beginning file offset.</param>
		/// <param name="numberOfBytesToMap">A value specifying the number of bytes to map.</param>
		private void MapViewOfFile(IntPtr fileMapping, Win32.FileMapAccess desiredAccess, long fileOffset, long numberOfBytesToMap)
		{
			UInt64 size;
			// Offset is rounded down to the granularity, e.g. 70000 with 65536 granularity maps
			// from 65536 with delta 4464.
			UInt64 delta = (UInt64)(fileOffset % mAllocationGranularity);
			long newOffset = fileOffset - (long)delta;

			if (numberOfBytesToMap != 0)
			{
				// Size grows by delta so the caller's full range still fits after rounding down.
				size = (UInt64)numberOfBytesToMap + delta;
			}
			else // when numberOfBytesToMap == 0
			{
				size = 0; // to read the whole file
			}

			// A 32-bit process cannot address a view larger than 4 GB.
			if (IntPtr.Size == 4 && size > UInt32.MaxValue)
			{
				throw new ArgumentOutOfRangeException("numberOfBytesToMap", "A capacity larger than logical address space is not allowed");
			}

			UInt32 offsetLow = (UInt32)(newOffset & UInt32.MaxValue);
			UInt32 offsetHigh = (UInt32)(newOffset >> 32);

			MemoryMappedFile.SafeMemoryMappedViewHandle view = Win32.MapViewOfFile(fileMapping, desiredAccess,
											   offsetHigh, offsetLow, (UIntPtr)size);
			if (view.IsInvalid)
			{
				int error = Win32.GetLastError();
				throw new InvalidOperationException("MapViewOfFile failed with error " + error);
			}

			Win32.MEMORY_BASIC_INFORMATION info;
			info = new Win32.MEMORY_BASIC_INFORMATION();
			Win32.VirtualQuery(view, ref info, (IntPtr)Marshal.SizeOf<Win32.MEMORY_BASIC_INFORMATION>(info));

			ulong regionSize = (ulong)info.RegionSize.ToInt64();
			// Reserved pages from a SEC_RESERVE style mapping are committed so reads and writes do
			// not fault.
			if ((info.State & (uint)Win32.AllocationType.RESERVE)  != 0)
			{
				IntPtr committed = Win32.VirtualAlloc(view, (UIntPtr)regionSize,  Win32.AllocationType.COMMIT, GetPageAccess(desiredAccess));
				if (committed == IntPtr.Zero)
				{
					int error = Win32.GetLastError();
					throw new InvalidOperationException("VirtualAlloc failed with error " + error); 
				}
			}

			if (numberOfBytesToMap == 0)
			{
				// For a whole-file mapping the size is taken from the queried region, less the
				// rounding delta.
				numberOfBytesToMap = (long)(regionSize - delta);
			}

			mMappedView.Handle = view;
			// Size counts from the view start, so it includes delta.
			mMappedView.Size = (ulong)numberOfBytesToMap + delta;
			mMappedView.Delta = delta;
		}

		/// <summary>
		/// Maps view access rights to the page protection used when committing reserved pages;
		/// unknown combinations throw.
		/// </summary>
		internal static Win32.MemoryProtection GetPageAccess(Win32.FileMapAccess access)
		{
			if (access == Win32.FileMapAccess.FileMapRead)
				return Win32.MemoryProtection.READONLY;

			if (access == (Win32.FileMapAccess.FileMapWrite | Win32.FileMapAccess.FileMapRead))
				return Win32.MemoryProtection.READWRITE;

			if (access == (Win32.FileMapAccess.FileMapCopy | Win32.FileMapAccess.FileMapWrite))
				return Win32.MemoryProtection.WRITECOPY;

			if (access == (Win32.FileMapAccess.FileMapRead | Win32.FileMapAccess.FileMapExecute))
				return Win32.MemoryProtection.EXECUTE_READ;

			if (access == Win32.FileMapAccess.FileMapAllAccess)
				return Win32.MemoryProtection.EXECUTE_READWRITE;


			if (access == (Win32.FileMapAccess.FileMapWrite | Win32.FileMapAccess.FileMapRead | Win32.FileMapAccess.FileMapExecute))
				return Win32.MemoryProtection.EXECUTE_READWRITE;

			throw new ArgumentOutOfRangeException("access");
		}

		private struct MapViewInfo
		{
			public MemoryMappedFile.SafeMemoryMappedViewHandle Handle;
			public ulong Size;
			public ulong Delta;
		}
	}
}

/*
 * Declares native calls and the structures they pass, plus helpers for building their arguments.
 * Device control builds a code with IoctlCode and sends it with DeviceIoControl on a handle opened
 * by CreateFile. For the object namespace, an OBJECT_ATTRIBUTES naming a path is handed to
 * NtOpenDirectoryObject or NtOpenSymbolicLinkObject. The directory query fills a caller's buffer,
 * such as an AutoPtr, with OBJECT_DIRECTORY_INFORMATION entries, and the link query fills a
 * UNICODE_STRING built with a capacity. For memory mapping, CreateFileMapping or OpenFileMapping
 * gives a mapping handle, MapViewOfFile turns it into a view handle, and that handle is the
 * address passed to FlushViewOfFile, VirtualQuery and VirtualAlloc.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace EvveVex.Executive.Base
{
	/// <summary>
	/// kernel32 and ntdll declarations used by the SCSI inquiry, NT object namespace and memory
	/// mapping classes. Under Mono the assembly's .config maps both libraries to the stand-in in
	/// stubs/win32.
	/// </summary>
	public static class Win32
	{
		//----------------------------------------------------------------------
		// Constants
		//
		public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

		/// <summary>
		/// Access right to enumerate an object directory.
		/// </summary>
		public const uint DIRECTORY_QUERY = 0x0001;

		//----------------------------------------------------------------------
		// Enums
		//
		public enum DeviceType : uint
		{
			/// <summary>
			/// IoctlCode shifts this value into the top 16 bits of the code.
			/// </summary>
			Controller = 0x00000004
		}

		public enum IoctlCallMethod : uint
		{
			/// <summary>
			/// Zero fills the low two bits, so this method adds nothing to the packed code.
			/// </summary>
			Buffered = 0
		}

		[Flags]
		public enum Access : uint
		{
			/// <summary>
			/// IoctlCode shifts these into bits 14 and 15; Read | Write gives 3 there.
			/// </summary>
			Read = 1,
			Write = 2
		}

		[Flags]
		public enum FileMapAccess : uint
		{
			FileMapCopy = 0x0001,
			FileMapWrite = 0x0002,
			FileMapRead = 0x0004,
			/// <summary>
			/// This value already holds the Copy, Write and Read bits, so OR-ing them with it
			/// changes nothing.
			/// </summary>
			FileMapAllAccess = 0x000f001f,
			FileMapExecute = 0x0020
		}

		[Flags]
		public enum FileMapProtection : uint
		{
			PageReadonly = 0x02,
			PageReadWrite = 0x04,
			PageWriteCopy = 0x08
		}

		[Flags]
		public enum AllocationType : uint
		{
			COMMIT = 0x1000,
			RESERVE = 0x2000
		}

		[Flags]
		public enum MemoryProtection : uint
		{
			READONLY = 0x02,
			READWRITE = 0x04,
			WRITECOPY = 0x08,
			EXECUTE_READ = 0x20,
			EXECUTE_READWRITE = 0x40
		}

		//----------------------------------------------------------------------
		// Structures
		//
		[StructLayout(LayoutKind.Sequential)]
		public struct SystemInfo
		{
			/// <summary>
			/// Sequential layout keeps the native field order; IntPtr and UIntPtr fields follow the
			/// pointer width, so the same struct fits 32-bit and 64-bit processes.
			/// </summary>
			public ushort wProcessorArchitecture;
			public ushort wReserved;
			public uint dwPageSize;
			public IntPtr lpMinimumApplicationAddress;
			public IntPtr lpMaximumApplicationAddress;
			public UIntPtr dwActiveProcessorMask;
			public uint dwNumberOfProcessors;
			public uint dwProcessorType;
			public uint dwAllocationGranularity;
			public ushort wProcessorLevel;
			public ushort wProcessorRevision;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct MEMORY_BASIC_INFORMATION
		{
			public IntPtr BaseAddress;
			public IntPtr AllocationBase;
			public uint AllocationProtect;
			/// <summary>
			/// IntPtr, not uint, because the native region size is pointer-sized.
			/// </summary>
			public IntPtr RegionSize;
			public uint State;
			public uint Protect;
			public uint Type;
		}

		/// <summary>
		/// Counted UTF-16 string. Built with a capacity it owns its buffer, which Dispose frees;
		/// one read from a query buffer points into that buffer and must not be disposed.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct UNICODE_STRING : IDisposable
		{
			public ushort Length;
			public ushort MaximumLength;
			public IntPtr Buffer;

			public UNICODE_STRING(string s)
			{
				// Lengths are in bytes without the terminator: "abc" gives Length 6 and
				// MaximumLength 8, the last 2 bytes for the null that StringToHGlobalUni writes.
				Length = (ushort)(s.Length * 2);
				MaximumLength = (ushort)(Length + 2);
				Buffer = Marshal.StringToHGlobalUni(s);
			}

			public UNICODE_STRING(int maximumLength)
			{
				Length = 0;
				// maximumLength counts bytes; Length stays 0 until a native call writes a string
				// into the buffer.
				MaximumLength = (ushort)maximumLength;
				Buffer = Marshal.AllocHGlobal(maximumLength);
			}

			public void Dispose()
			{
				// This is a struct, so clearing Buffer only affects this copy; a copy made earlier
				// keeps the freed pointer.
				Marshal.FreeHGlobal(Buffer);
				Buffer = IntPtr.Zero;
			}

			public override string ToString()
			{
				// Length / 2 turns bytes into characters and reads exactly that many, so no null
				// terminator is needed, which suits names that point into a query buffer.
				return Buffer == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(Buffer, Length / 2);
			}
		}

		/// <summary>
		/// The name is copied into unmanaged memory for the object manager to read; it is not
		/// freed, as the callers build one per open and release nothing.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct OBJECT_ATTRIBUTES
		{
			public int Length;
			public IntPtr RootDirectory;
			public IntPtr ObjectName;
			public uint Attributes;
			public IntPtr SecurityDescriptor;
			public IntPtr SecurityQualityOfService;

			public OBJECT_ATTRIBUTES(string name, uint attributes)
			{
				// Length carries the marshaled size of this struct.
				Length = Marshal.SizeOf<OBJECT_ATTRIBUTES>();
				RootDirectory = IntPtr.Zero;
				ObjectName = Marshal.AllocHGlobal(Marshal.SizeOf<UNICODE_STRING>());
				// StructureToPtr copies the fields, Buffer pointer included, into fresh memory;
				// false because that memory holds no earlier structure to free.
				Marshal.StructureToPtr(new UNICODE_STRING(name), ObjectName, false);
				Attributes = attributes;
				SecurityDescriptor = IntPtr.Zero;
				SecurityQualityOfService = IntPtr.Zero;
			}
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct OBJECT_DIRECTORY_INFORMATION
		{
			/// <summary>
			/// Each entry is two counted strings back to back; in a directory query result their
			/// Buffer pointers lead into the same buffer the entries sit in.
			/// </summary>
			public UNICODE_STRING Name;
			public UNICODE_STRING TypeName;
		}

		/// <summary>
		/// Unmanaged buffer freed on Dispose.
		/// </summary>
		public sealed class AutoPtr : IDisposable
		{
			public AutoPtr(int size)
			{
				mPtr = Marshal.AllocHGlobal(size);
			}

			public IntPtr Ptr => mPtr;

			public void Dispose()
			{
				// The zero check makes a second Dispose do nothing.
				if (mPtr == IntPtr.Zero)
					return;
				Marshal.FreeHGlobal(mPtr);
				mPtr = IntPtr.Zero;
			}

			private IntPtr mPtr;
		}

		//----------------------------------------------------------------------
		// Helpers
		//

		/// <summary>
		/// CTL_CODE: device type, access, function and transfer method packed into one code.
		/// </summary>
		public static uint IoctlCode(DeviceType deviceType, uint function, IoctlCallMethod method, Access access)
		{
			// Example: Controller (4), function 1, Buffered, Read | Write: 4 << 16 = 0x40000, 3 <<
			// 14 = 0xC000, 1 << 2 = 4, giving 0x4C004; a function above 0xFFF would spill into the
			// access bits.
			return ((uint)deviceType << 16) | ((uint)access << 14) | (function << 2) | (uint)method;
		}

		//----------------------------------------------------------------------
		// kernel32
		//
		[DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern SafeFileHandle CreateFile(string lpFileName,
		                                               [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
		                                               [MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
		                                               IntPtr lpSecurityAttributes,
		                                               [MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
		                                               uint dwFlagsAndAttributes,
		                                               IntPtr hTemplateFile);

		/// <summary>
		/// Returns false on failure; SetLastError = true keeps the error code for
		/// Marshal.GetLastWin32Error.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode,
		                                          IntPtr lpInBuffer, uint nInBufferSize,
		                                          IntPtr lpOutBuffer, uint nOutBufferSize,
		                                          out int lpBytesReturned, IntPtr lpOverlapped);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool CloseHandle(IntPtr hObject);

		[DllImport("kernel32.dll")]
		public static extern int GetLastError();

		[DllImport("kernel32.dll", EntryPoint = "CreateFileMappingW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, FileMapProtection flProtect,
		                                              uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

		[DllImport("kernel32.dll", EntryPoint = "OpenFileMappingW", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern IntPtr OpenFileMapping(uint dwDesiredAccess, [MarshalAs(UnmanagedType.Bool)] bool bInheritHandle, string lpName);

		/// <summary>
		/// The mapped address comes back wrapped in a view handle, the same type the flush, query
		/// and alloc calls take as their address.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern MemoryMappedFile.SafeMemoryMappedViewHandle MapViewOfFile(IntPtr hFileMappingObject, FileMapAccess dwDesiredAccess,
		                                                                               uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool FlushViewOfFile(MemoryMappedFile.SafeMemoryMappedViewHandle lpBaseAddress, UIntPtr dwNumberOfBytesToFlush);

		/// <summary>
		/// dwLength should be the size of MEMORY_BASIC_INFORMATION; the result is the number of
		/// bytes written, zero on failure.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr VirtualQuery(MemoryMappedFile.SafeMemoryMappedViewHandle lpAddress, ref MEMORY_BASIC_INFORMATION lpBuffer, IntPtr dwLength);

		/// <summary>
		/// Returns IntPtr.Zero on failure; flAllocationType and flProtect take the flag enums
		/// above.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern IntPtr VirtualAlloc(MemoryMappedFile.SafeMemoryMappedViewHandle lpAddress, UIntPtr dwSize, AllocationType flAllocationType, MemoryProtection flProtect);

		[DllImport("kernel32.dll")]
		public static extern void GetNativeSystemInfo(ref SystemInfo lpSystemInfo);

		//----------------------------------------------------------------------
		// ntdll
		//
		[DllImport("ntdll.dll")]
		public static extern int NtOpenDirectoryObject(out SafeFileHandle DirectoryHandle, uint DesiredAccess, ref OBJECT_ATTRIBUTES ObjectAttributes);

		/// <summary>
		/// Context keeps the enumeration position between calls and RestartScan = true starts again
		/// from the first entry; the returned names point into Buffer, so they are read before that
		/// buffer is freed.
		/// </summary>
		[DllImport("ntdll.dll")]
		public static extern int NtQueryDirectoryObject(SafeFileHandle DirectoryHandle, IntPtr Buffer, int Length,
		                                                [MarshalAs(UnmanagedType.U1)] bool ReturnSingleEntry,
		                                                [MarshalAs(UnmanagedType.U1)] bool RestartScan,
		                                                ref uint Context, out uint ReturnLength);

		[DllImport("ntdll.dll")]
		public static extern int NtOpenSymbolicLinkObject(out SafeFileHandle LinkHandle, uint DesiredAccess, ref OBJECT_ATTRIBUTES ObjectAttributes);

		/// <summary>
		/// LinkTarget must already own a buffer, as built with a capacity; the call writes the
		/// target into it and sets its Length.
		/// </summary>
		[DllImport("ntdll.dll")]
		public static extern int NtQuerySymbolicLinkObject(SafeFileHandle LinkHandle, ref UNICODE_STRING LinkTarget, out uint ReturnedLength);
	}
}

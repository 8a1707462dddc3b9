/*
 * Builds a symbolic-link entry by opening the link object by its full path and reading its target
 * once, at creation. The type name is fixed to "SymbolicLink". Failures throw NtStatusException,
 * which WinNtDirectoryEnumerator reports or rethrows.
 */
using Microsoft.Win32.SafeHandles;

namespace EvveVex.Executive.Base
{
	internal class WinNtSymbolicLink : WinNtObject, IWinNtSymbolicLink
	{
		//----------------------------------------------------------------------
		// Constants
		//
		private const uint GENERIC_READ = 0x80000000u;

		//----------------------------------------------------------------------
		// Constructors
		//
		private WinNtSymbolicLink(string directoryName, string name, string targetLink) : base(directoryName, name, WinNtObjectType.SymbolicLink.ToString(), WinNtObjectType.SymbolicLink)
		{
			mTargetLink = targetLink;
		}

		//----------------------------------------------------------------------
		// Properties
		//

		// IWinNtSymbolicLink members
		public string		TargetLink => mTargetLink;

		//----------------------------------------------------------------------
		// Static methods
		//
		public static WinNtSymbolicLink Create(string directory, string name)
		{
			// CombinePaths joins the directory path and link name, so a link in the root gets a
			// single leading separator.
			var attr = new Win32.OBJECT_ATTRIBUTES(WinNtObjectManager.CombinePaths(directory, name), 0);
			var status = Win32.NtOpenSymbolicLinkObject(out var handle, GENERIC_READ, ref attr);
			if (!NtStatus.NT_SUCCESS(status))
				throw new NtStatusException(status, string.Format("Could not open symbolic link {0} - status = 0x{1:X}.", name, status));
			// The link handle is only needed for the query, so it is disposed once the target
			// string is read.
			using (handle)
				return new WinNtSymbolicLink(directory, name, GetLinkTarget(name, handle));
		}
		private static string GetLinkTarget(string linkName, SafeFileHandle linkHandle)
		{
			var retLength = 0u;
			var target = new Win32.UNICODE_STRING(1024);
			var status = Win32.NtQuerySymbolicLinkObject(linkHandle, ref target, out retLength);
			if (!NtStatus.NT_SUCCESS(status))
			{
				// The string is disposed on both paths: here before the throw, and by the using
				// block after its text is copied.
				target.Dispose();
				throw new NtStatusException(status, string.Format("Could not query the target of symbolic link {0} - status = 0x{1:X}.", linkName, status));
			}
			using (target)
				return target.ToString();
		}

		//----------------------------------------------------------------------
		// Fields
		//
		private readonly string mTargetLink;
	}
}

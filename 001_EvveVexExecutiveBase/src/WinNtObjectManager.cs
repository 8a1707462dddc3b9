/*
 * Reads fixed object-manager directories: type names from \ObjectTypes and symbolic links from
 * \GLOBAL??. Each query opens a WinNtObjectDirectory without an error handler, so open and scan
 * failures throw. The using block closes the handle even when a search returns early.
 */
using System;
using System.Collections.Generic;

namespace EvveVex.Executive.Base
{
	public static class WinNtObjectManager
	{
		public const string OBJECT_TYPES_NAMESPACE = @"\ObjectTypes";
		public const string GLOBAL_NAMESPACE = @"\GLOBAL??";

		//----------------------------------------------------------------------
		// Methods
		//
		public static string[] GetObjectTypes()
		{
			var list = new List<string>();
			using (var directory = new WinNtObjectDirectory(OBJECT_TYPES_NAMESPACE))
			{
				foreach (var o in directory)
				{
					if (o.Type == WinNtObjectType.TypeDefinition)
						list.Add(o.Name);
				}
			}
			return list.ToArray();
		}

		public static IWinNtSymbolicLink[] GetGlobalSymbolLinks()
		{
			var list = new List<IWinNtSymbolicLink>();
			using (var directory = new WinNtObjectDirectory(GLOBAL_NAMESPACE))
			{
				foreach (var o in directory)
				{
					// The cast holds because the enumerator builds every SymbolicLink entry as a
					// WinNtSymbolicLink.
					if (o.Type == WinNtObjectType.SymbolicLink)
						list.Add((IWinNtSymbolicLink)o);
				}
			}
			return list.ToArray();
		}

		public static IWinNtSymbolicLink FindGlobalSymbolLink(string targetLink)
		{
			using (var directory = new WinNtObjectDirectory(GLOBAL_NAMESPACE))
			{
				foreach (var o in directory)
				{
					if (o.Type != WinNtObjectType.SymbolicLink)
						continue;
					var link = (IWinNtSymbolicLink)o;
					// The comparison is ordinal and case-sensitive. The first link with this exact
					// target wins, and null means none matched.
					if (link.TargetLink == targetLink)
						return link;
				}
			}
			return null;
		}

		public static string CombinePaths(string path1, string path2)
		{
			// Exactly one separator joins the two parts, for example "\GLOBAL??\" and "\C:" give
			// "\GLOBAL??\C:". Object names always use '\'; Path.DirectorySeparatorChar is '/'
			// under Mono on Linux.
			const char separator = '\\';
			// Trimming first also covers the root: "\" and "ObjectTypes" give "\ObjectTypes", with
			// no doubled separator.
			return path1.TrimEnd(separator) + separator + path2.TrimStart(separator);
		}
	}
}

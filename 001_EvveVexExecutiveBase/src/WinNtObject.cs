/*
 * Holds the name, containing directory path, type name and classified type of one object-manager
 * entry, as built by WinNtDirectoryEnumerator. CalcObjectType maps a native type name onto
 * WinNtObjectType.
 */
using System;

namespace EvveVex.Executive.Base
{
	internal class WinNtObject : IWinNtObject
	{
		//----------------------------------------------------------------------
		// Constants
		//
		private const string TYPE_DEFINITION_NAME = "Type";

		//----------------------------------------------------------------------
		// Constructors
		//
		internal WinNtObject(string directoryName, string name, string typeName, WinNtObjectType type)
		{
			mDirectoryName = directoryName;
			mName = name;
			mTypeName = typeName;
			mType = type;
		}

		//----------------------------------------------------------------------
		// Properties
		//

		// IWinNtObject members
		public string	   Name	 => mName;
		public string	   DirectoryName => mDirectoryName;
		public WinNtObjectType Type	  => mType;
		public string		TypeName => mTypeName;

		//----------------------------------------------------------------------
		// Internal methods
		//
		internal static WinNtObjectType CalcObjectType(string typeName)
		{
			// The comparison ignores case. "Type" is checked first because it does not match the
			// enum name TypeDefinition. Other names match an enum name, for example "directory"
			// gives Directory and "SymbolicLink" gives SymbolicLink. An unknown name such as
			// "Event" falls through to ExplicitlyDefined.
			if (string.Compare(typeName, TYPE_DEFINITION_NAME, true) == 0)
				return WinNtObjectType.TypeDefinition;
			foreach (WinNtObjectType type in Enum.GetValues(typeof(WinNtObjectType)))
			{
				if (string.Compare(typeName, type.ToString(), true) == 0)
					return type;
			}
			return WinNtObjectType.ExplicitlyDefined;
		}

		//----------------------------------------------------------------------
		// Fields
		//
		private readonly string mName;
		private readonly string mDirectoryName;
		private readonly string mTypeName;
		private WinNtObjectType mType;
	}
}

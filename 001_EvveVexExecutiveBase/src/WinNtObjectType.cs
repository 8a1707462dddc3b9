/*
 * Classifies object-manager entries; ExplicitlyDefined covers every type name CalcObjectType does
 * not recognize.
 */
namespace EvveVex.Executive.Base
{
	public enum WinNtObjectType
	{
		ExplicitlyDefined,
		TypeDefinition,
		Directory,
		SymbolicLink
	}
}

/*
 * Declares read-only identity text for an object: an Id, a Caption and an ExtendedCaption.
 */
namespace EvveVex.Executive.Base.Interfaces
{
  public interface IIdentifiableBase
  {
	//-----------------------------------------------------------------------------
      // Properties
      //
      string Id { get; }
      string Caption { get; }
      string ExtendedCaption { get; }
    }
}

using System;

namespace EvveVex.Executive.Base
{
	/// <summary>
	/// Arguments of the events <see cref="EventManager"/> dispatches inside one application domain.
	/// </summary>
	public class EventArgsEx : EventArgs
	{
	}
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace EvveVex.Executive {

	/// <summary>
	/// Extension methods shared by all the Executive parts and the plugin.
	/// </summary>
	public static class ExtensionMethods {

	}
}

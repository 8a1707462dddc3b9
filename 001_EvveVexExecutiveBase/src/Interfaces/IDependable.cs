/*
 * Declares dependency links between objects, token-keyed reference taking and releasing, and a
 * disposable self-reference scope.
 */
using System;

namespace EvveVex.Executive.Base.Interfaces
 {
	public interface IDependable
	{
		//-----------------------------------------------------------------------------
		// Methods
		//

		// IDependable members
		void AddDependency(IDependable dependingOn);
		IDependable GetRef(object token);
		void ReleaseRef(object token);
		IDisposable SelfReferenceScope { get; }
	}
}

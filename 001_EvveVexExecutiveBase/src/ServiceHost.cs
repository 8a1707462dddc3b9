/*
 * A generic WCF host that serves one existing TService instance, with no base addresses unless an
 * array is passed.
 */
using System;

using System.ServiceModel;

namespace EvveVex.Executive.Base
{

	public class ServiceHost<TService> : System.ServiceModel.ServiceHost
		where TService : class
	{

		public ServiceHost(TService serviceInstance)
			: base(serviceInstance, new Uri[0])
		{
		}

		public ServiceHost(TService serviceInstance, Uri[] baseAddresses)
			: base(serviceInstance, baseAddresses)
		{
		}
	}
}

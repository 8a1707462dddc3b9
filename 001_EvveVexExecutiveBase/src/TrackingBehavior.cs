/*
 * Makes sure every operation on every endpoint of the service carries exactly one
 * TrackingOperationBehavior. The behavior is added when the host applies dispatch behaviors. An
 * operation that already has one, whether from an earlier endpoint sharing the contract or from
 * another source, is left as it is. Validate and AddBindingParameters do nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace EvveVex.Executive.Base
{
    internal class TrackingBehavior : Attribute, IServiceBehavior
    {
        #region IServiceBehavior Members

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ServiceEndpoint ep in serviceDescription.Endpoints)
            {
                foreach (OperationDescription op in ep.Contract.Operations)
                {
                    if (op.Behaviors.Find<TrackingOperationBehavior>() == null)
                        op.Behaviors.Add(new TrackingOperationBehavior());
                }
            }
        }

        #endregion
    }
}

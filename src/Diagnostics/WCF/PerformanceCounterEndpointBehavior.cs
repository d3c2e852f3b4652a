/*
 * Changes only the client side. ApplyClientBehavior adds a new inspector to the client runtime
 * each time the behavior is applied. The other three IEndpointBehavior members do nothing, so
 * dispatchers and binding parameters stay as they are, and the endpoint is not validated.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace TorviVia.Diagnostics.WCF
{
    /// <summary>
    /// Times every call of a client endpoint with a PerformanceCounterMessageInspector:
    /// factory.Endpoint.Behaviors.Add(new PerformanceCounterEndpointBehavior()).
    /// </summary>
    public class PerformanceCounterEndpointBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(new PerformanceCounterMessageInspector());
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}

// Stand-in for the hosting library's CustomMessageInspectorBehaviorAttribute (CDDataService):
// adds a new instance of the given IDispatchMessageInspector to every endpoint of the service.
namespace CDDataService
{
    using System;
    using System.Collections.ObjectModel;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    [AttributeUsage(AttributeTargets.Class)]
    public class CustomMessageInspectorBehaviorAttribute : Attribute, IServiceBehavior
    {
        private readonly Type inspectorType;

        public CustomMessageInspectorBehaviorAttribute(Type inspectorType)
        {
            this.inspectorType = inspectorType;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase dispatcherBase in serviceHostBase.ChannelDispatchers)
            {
                var dispatcher = dispatcherBase as ChannelDispatcher;
                if (dispatcher == null)
                    continue;
                foreach (EndpointDispatcher endpoint in dispatcher.Endpoints)
                    endpoint.DispatchRuntime.MessageInspectors.Add((IDispatchMessageInspector)Activator.CreateInstance(inspectorType));
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
    }
}

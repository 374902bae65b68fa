// Stand-in for the hosting library's ServiceHost (CDDataService.Host): hosts a service class at
// https://*:port/path/ with a raw-message binding and does Basic authentication itself, because
// Mono's HTTP transport neither checks Basic credentials nor sets ServiceSecurityContext.
namespace CDDataService.Host
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IdentityModel.Policy;
    using System.IdentityModel.Selectors;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.ServiceModel.Security;
    using System.Text;

    public class ServiceHost : System.ServiceModel.ServiceHost, IDisposable
    {
        static ServiceHost()
        {
            RequestIdentity.Install();
        }

        public ServiceHost(Type serviceType, ushort port, string path, UserNamePasswordValidator validator)
            : base(serviceType, new Uri("https://localhost:" + port + "/" + path.Trim('/') + "/"))
        {
            try
            {
                Type contract = serviceType.GetInterfaces().FirstOrDefault(
                    i => i.GetCustomAttributes(typeof(ServiceContractAttribute), false).Length > 0);
                if (contract == null)
                    throw new InvalidOperationException(serviceType.FullName + " implements no service contract");

                var transport = new HttpsTransportBindingElement
                {
                    ManualAddressing = true,
                    MaxReceivedMessageSize = 16 * 1024 * 1024,
                    MaxBufferSize = 16 * 1024 * 1024,
                };
                var binding = new CustomBinding(new RawMessageEncodingBindingElement(), transport);
                ServiceEndpoint endpoint = AddServiceEndpoint(contract, binding, "");
                endpoint.Behaviors.Add(new SingleOperationWebHttpBehavior());

                // Mono does not apply the service class's behavior attributes by itself.
                foreach (IServiceBehavior behavior in serviceType.GetCustomAttributes(true).OfType<IServiceBehavior>())
                {
                    if (!Description.Behaviors.Any(b => b.GetType() == behavior.GetType()))
                        Description.Behaviors.Add(behavior);
                }

                // No help page: it would take GET on the base address (the service document).
                var debug = Description.Behaviors.Find<ServiceDebugBehavior>();
                if (debug != null)
                {
                    debug.HttpHelpPageEnabled = false;
                    debug.HttpsHelpPageEnabled = false;
                }

                if (validator != null)
                {
                    Credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
                    Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = validator;
                }

                var gate = new BasicAuthenticationBehavior(validator, path.Trim('/'), BaseAddresses[0].AbsolutePath);
                Description.Behaviors.Add(gate);
                foreach (OperationDescription operation in endpoint.Contract.Operations)
                    operation.Behaviors.Add(gate);

                Open();
            }
            catch
            {
                Abort();
                throw;
            }
        }

        /// <summary>Closes the host; its address stops answering.</summary>
        public void Dispose()
        {
            try
            {
                if (State == CommunicationState.Opened)
                    Close(TimeSpan.FromSeconds(10));
                else
                    Abort();
            }
            catch (Exception)
            {
                Abort();
            }
        }
    }

    /// <summary>
    /// WebHttpBehavior whose operation selector sends every request to the contract's one
    /// operation: Mono's UriTemplate "*" does not match the base address itself.
    /// </summary>
    internal class SingleOperationWebHttpBehavior : WebHttpBehavior
    {
        protected override WebHttpDispatchOperationSelector GetOperationSelector(ServiceEndpoint endpoint)
        {
            return new Selector(endpoint.Contract.Operations[0].Name);
        }

        /// <summary>Mono's web formatter takes only its own raw messages; this one gives the body as a Stream.</summary>
        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            return new StreamFormatter();
        }

        private class StreamFormatter : IDispatchMessageFormatter
        {
            public void DeserializeRequest(Message message, object[] parameters)
            {
                parameters[0] = new System.IO.MemoryStream(RawMessage.GetBody(message), false);
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                throw new NotSupportedException();
            }
        }

        private class Selector : WebHttpDispatchOperationSelector
        {
            private readonly string operation;

            public Selector(string operation) { this.operation = operation; }

            protected override string SelectOperation(ref Message message, out bool uriMatched)
            {
                uriMatched = true;
                return operation;
            }
        }
    }

    /// <summary>
    /// An identity whose name is the user of the request on the current thread. Mono's
    /// ServiceSecurityContext.Current is a static field it never sets; it is set once to a context
    /// whose primary identity is this one.
    /// </summary>
    internal class RequestIdentity : IIdentity
    {
        [ThreadStatic]
        public static string CurrentName;

        public string Name { get { return CurrentName ?? ""; } }

        public string AuthenticationType { get { return "Basic"; } }

        public bool IsAuthenticated { get { return !string.IsNullOrEmpty(CurrentName); } }

        public static void Install()
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            FieldInfo current = typeof(ServiceSecurityContext).GetField("current", flags);
            FieldInfo identity = typeof(ServiceSecurityContext).GetField("primary_identity", flags);
            if (current == null || identity == null)
                return;
            var context = new ServiceSecurityContext(new ReadOnlyCollection<IAuthorizationPolicy>(new List<IAuthorizationPolicy>()));
            identity.SetValue(context, new RequestIdentity());
            current.SetValue(null, context);
        }
    }

    /// <summary>
    /// Puts the first inspector in front of all others (it checks the Basic credentials, sets the
    /// request's user and the UriTemplateMatchResults) and wraps every operation's invoker so that
    /// a refused request is answered with 401 without running the operation. The other inspectors
    /// still run, in pairs, on the same thread.
    /// </summary>
    internal class BasicAuthenticationBehavior : IServiceBehavior, IOperationBehavior
    {
        [ThreadStatic]
        private static bool refused;

        private readonly UserNamePasswordValidator validator;
        private readonly string realm;
        private readonly string basePath;

        public BasicAuthenticationBehavior(UserNamePasswordValidator validator, string realm, string basePath)
        {
            this.validator = validator;
            this.realm = realm;
            this.basePath = basePath;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher dispatcher in serviceHostBase.ChannelDispatchers.OfType<ChannelDispatcher>())
                foreach (EndpointDispatcher endpoint in dispatcher.Endpoints)
                    endpoint.DispatchRuntime.MessageInspectors.Insert(0, new Inspector(this));
        }

        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters) { }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation) { }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            dispatchOperation.Invoker = new Invoker(this, dispatchOperation.Invoker);
        }

        public void Validate(OperationDescription operationDescription) { }

        /// <summary>Checks the request; false when the credentials are missing or refused.</summary>
        private bool Authenticate(Message request)
        {
            RequestIdentity.CurrentName = null;
            if (validator == null)
                return true;
            try
            {
                var http = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
                string header = http.Headers[HttpRequestHeader.Authorization];
                if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                    return false;
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                int colon = pair.IndexOf(':');
                if (colon < 0)
                    return false;
                string user = pair.Substring(0, colon);
                validator.Validate(user, pair.Substring(colon + 1));
                RequestIdentity.CurrentName = user;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void SetUriTemplateMatch(Message request)
        {
            Uri to = request.Headers.To;
            if (to == null)
                return;
            var match = new UriTemplateMatch
            {
                RequestUri = to,
                BaseUri = new Uri(to.GetLeftPart(UriPartial.Authority) + basePath),
            };
            request.Properties["UriTemplateMatchResults"] = match;
        }

        private class Inspector : IDispatchMessageInspector
        {
            private readonly BasicAuthenticationBehavior owner;

            public Inspector(BasicAuthenticationBehavior owner) { this.owner = owner; }

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                refused = false;
                try
                {
                    owner.SetUriTemplateMatch(request);
                }
                catch (Exception)
                {
                }
                refused = !owner.Authenticate(request);
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState) { }
        }

        private class Invoker : IOperationInvoker
        {
            private readonly BasicAuthenticationBehavior owner;
            private readonly IOperationInvoker inner;

            public Invoker(BasicAuthenticationBehavior owner, IOperationInvoker inner)
            {
                this.owner = owner;
                this.inner = inner;
            }

            public bool IsSynchronous { get { return true; } }

            public object[] AllocateInputs() { return inner.AllocateInputs(); }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                if (refused)
                {
                    refused = false;
                    outputs = new object[0];
                    Message reply = RawMessage.Create(HttpStatusCode.Unauthorized, "application/json;charset=utf-8",
                        "{\"error\":{\"code\":\"\",\"message\":{\"lang\":\"en-US\",\"value\":\"Unauthorized\"}}}");
                    ((HttpResponseMessageProperty)reply.Properties[HttpResponseMessageProperty.Name])
                        .Headers[HttpResponseHeader.WwwAuthenticate] = "Basic realm=\"" + owner.realm + "\"";
                    return reply;
                }
                return inner.Invoke(instance, inputs, out outputs);
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                throw new NotSupportedException();
            }
        }
    }
}

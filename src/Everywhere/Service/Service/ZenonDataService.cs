/*
 * Hosts the Zenon data model as an OData service, with a new instance per call. CreateDataSource
 * builds each call's data source from the session-specific model of the calling user and host, and
 * registers a ZenonOperationContext for the query providers. A message inspector holds the
 * container's data-model read lock from request arrival until the reply is sent. At debug log
 * levels it also logs both request and reply, carrying the request description between them as
 * correlation state.
 */
namespace Everywhere.Service.Service
{
	using System;
	using System.IdentityModel.Policy;
	using System.Linq;
    using System.Security.Principal;
    using CDDataService;
    using System.Data.Services;
	using System.Data.Services.Common;
	using System.ServiceModel;
	using System.ServiceModel.Web;
	using Everywhere.Service.Interop;
	using System.ServiceModel.Channels;
	using System.ServiceModel.Dispatcher;
	using System.ServiceModel.Security;
	using Everywhere.Service.Data;

	[CustomMessageInspectorBehavior(typeof(ZenonDataService.MessageInspector))]
    [ServiceBehavior( InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    [JSONPSupportBehavior]
    public class ZenonDataService : DataService<ZenonDataModel>
    {
        public ZenonDataService()
        {
        }

        /// <summary>
        /// The object returned by AfterReceiveRequest comes back to BeforeSendReply as
        /// correlationState.
        /// </summary>
        public class MessageInspector : IDispatchMessageInspector
        {
			public object AfterReceiveRequest (ref Message request, IClientChannel channel, InstanceContext instanceContext)
	        {
				string requestInfo = null;
				UriTemplateMatch uriTemplateMatch = null;
				HttpRequestMessageProperty httpRequest = null;
				string url = null;
				string user = null;
				string requestBody = null;

				object ret = null;

				// Entered outside the log-level check and the try, so it is taken for each request
				// whatever logging does; BeforeSendReply releases it, so the two must stay paired.
				ZenonServiceContainer.GetInstance().EnterDataModelReadLock();

				if(ZenonInterop.IsLogLevelEnabled(LogLevel.Debug))
				{
					try
					{
                        if (request.Properties.ContainsKey("UriTemplateMatchResults"))
                        {
                            user = ServiceSecurityContext.Current.PrimaryIdentity.Name;
                            uriTemplateMatch = (UriTemplateMatch)request.Properties["UriTemplateMatchResults"];
                            httpRequest = (HttpRequestMessageProperty)request.Properties[HttpRequestMessageProperty.Name];
                            url = uriTemplateMatch.RequestUri.ToString();

                            requestInfo = "(" + user + ") '" + httpRequest.Method + ": " + url + "'";

                            requestBody = "";

                            if (ZenonInterop.IsLogLevelEnabled(LogLevel.DeepDebug))
                            {
                                requestBody = request.ToString();

                                // A binary-encoded body prints as Base64 inside the 8-character
                                // opening tag and the 9-character closing tag; both tags are cut
                                // off and the rest is decoded as UTF-8.
                                if (requestBody.StartsWith("<Binary>"))
                                {
                                    // Example: for "<Binary>QUJD</Binary>", length 21,
                                    // Substring(8, 21 - 8 - 9 = 4) yields "QUJD".
                                    requestBody = requestBody.Substring(8, requestBody.Length - 8 - 9);
                                    requestBody = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(requestBody));
                                }
                            }

                            ZenonInterop.LogMessage(LogLevel.Debug, requestInfo, requestBody, null);

                            ret = requestInfo;
                        }
					}
					catch(Exception)
					{
					}
				}
				 
				return ret;
	        }

	        public void BeforeSendReply (ref Message reply, object correlationState)
	        {
				HttpResponseMessageProperty httpResponse = null;
				string responseStatusCode = null;
				string responseBody = null;

				if(ZenonInterop.IsLogLevelEnabled(LogLevel.Debug))
				{

					try
					{
						// Logs the reply only when AfterReceiveRequest returned a string, that is,
						// when the request itself was logged.
						if(correlationState != null && correlationState.GetType() == typeof(string))
						{
							httpResponse = (HttpResponseMessageProperty)reply.Properties[HttpResponseMessageProperty.Name];

							responseStatusCode = httpResponse.StatusCode.ToString();

							responseBody = "";

							if(ZenonInterop.IsLogLevelEnabled(LogLevel.DeepDebug))
							{
								// A Message can be read only once, so it is buffered: reply is
								// replaced by a fresh copy to be sent, and a second copy is read
								// for the log.
								MessageBuffer messageBuffer = reply.CreateBufferedCopy(int.MaxValue);
								reply = messageBuffer.CreateMessage();

								Message replyMessage = messageBuffer.CreateMessage();
								messageBuffer.Close();

								responseBody = replyMessage.ToString();

								if(responseBody.StartsWith("<Binary>"))
								{
									responseBody = responseBody.Substring(8, responseBody.Length - 8 - 9);
									responseBody = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(responseBody));
								}
							}

							ZenonInterop.LogMessage(LogLevel.Debug, (string)correlationState + " => " + responseStatusCode, null, responseBody);
						}
					}
					catch(Exception)
					{
					}
				}

				// Outside the log-level check and the try, so every reply releases the read lock
				// that AfterReceiveRequest took.
				ZenonServiceContainer.GetInstance().ExitDataModelReadLock();
	        }
        }

        [WebInvoke(Method = "POST")]
        public void Invalidate()
        {
            CurrentDataSource.Invalidate();
        }

        [WebGet]
        public IQueryable<ZenonOnlineVariable> UpdatedOnlineVariables(int cookie)
        {
            return CurrentDataSource.UpdatedOnlineVariables(cookie);
        }

        [WebGet]
        public IQueryable<ZenonAlarm> UpdatedAlarms(int cookie)
        {
            return CurrentDataSource.UpdatedAlarms(cookie);
        }

        [WebGet]
        public IQueryable<ZenonEvent> UpdatedEvents(int cookie)
        {
            return CurrentDataSource.UpdatedEvents(cookie);
        }

        /// <summary>
        /// Entity sets get full access; AllRead lets clients call every service operation, the
        /// POST Invalidate included.
        /// </summary>
        public static void InitializeService(DataServiceConfiguration config)
        {
            config.SetEntitySetAccessRule("*", EntitySetRights.All);
            config.SetServiceOperationAccessRule("*", ServiceOperationRights.AllRead);
            config.DataServiceBehavior.MaxProtocolVersion = System.Data.Services.Common.DataServiceProtocolVersion.V2;
        }
  
        protected override ZenonDataModel CreateDataSource()
        {
            // Runs once per call because of InstanceContextMode.PerCall; the user name and the
            // service host together select the session-specific model.
            string user = ServiceSecurityContext.Current.PrimaryIdentity.Name;
            
			ServiceHostBase instanceHost = OperationContext.Current.InstanceContext.Host;

			ZenonDataModelSessionSpecific sessionSpecificModel = ZenonServiceContainer.GetInstance().GetDataModel(instanceHost, user);

            ZenonDataModel model = new ZenonDataModel(sessionSpecificModel);

            // Must happen before queries run, because the Zenon query providers' GetData writes
            // leftover filter expressions to
            // OperationContextExtension<ZenonOperationContext>.Current.
            OperationContextExtension<ZenonOperationContext>.Create(new ZenonOperationContext(model));

            return model;
        }
    }
}

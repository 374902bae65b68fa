// Stand-in for the hosting library's JSONPSupportBehaviorAttribute (CDDataService): takes
// $format=json and $callback=f out of the request URI before the data service sees it, and wraps
// the reply body as f(...) with content type text/javascript.
namespace CDDataService
{
    using System;
    using System.Linq;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Dispatcher;
    using System.Text;

    public class JSONPSupportBehaviorAttribute : CustomMessageInspectorBehaviorAttribute
    {
        public JSONPSupportBehaviorAttribute() : base(typeof(JsonpInspector)) { }

        private class JsonpInspector : IDispatchMessageInspector
        {
            /// <summary>Strips $format=json and $callback; the callback is the correlation state.</summary>
            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                Uri to = request.Headers.To;
                if (to == null || to.Query.Length < 2)
                    return null;
                string callback = null;
                bool changed = false;
                var kept = new System.Collections.Generic.List<string>();
                foreach (string part in to.Query.Substring(1).Split('&'))
                {
                    int eq = part.IndexOf('=');
                    string name = Uri.UnescapeDataString(eq < 0 ? part : part.Substring(0, eq));
                    string value = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                    if (name == "$callback")
                        callback = value;
                    else if (!(name == "$format" && value.Equals("json", StringComparison.OrdinalIgnoreCase)))
                    {
                        kept.Add(part);
                        continue;
                    }
                    changed = true;
                }
                if (!changed)
                    return null;

                var builder = new UriBuilder(to) { Query = string.Join("&", kept) };
                request.Headers.To = builder.Uri;
                object matchResults;
                if (request.Properties.TryGetValue("UriTemplateMatchResults", out matchResults) && matchResults is UriTemplateMatch)
                {
                    var match = (UriTemplateMatch)matchResults;
                    match.RequestUri = builder.Uri;
                }
                return string.IsNullOrEmpty(callback) ? null : callback;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                var callback = correlationState as string;
                object property;
                if (callback == null || reply == null
                    || !reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out property))
                    return;
                var http = (HttpResponseMessageProperty)property;
                if (http.SuppressEntityBody || reply.IsEmpty)
                    return;
                byte[] body = RawMessage.GetBody(reply);
                string text = callback + "(" + Encoding.UTF8.GetString(body) + ")";
                Message wrapped = RawMessage.Create(http.StatusCode, null, text);
                var wrappedHttp = (HttpResponseMessageProperty)wrapped.Properties[HttpResponseMessageProperty.Name];
                foreach (string name in http.Headers.AllKeys)
                    wrappedHttp.Headers[name] = http.Headers[name];
                wrappedHttp.Headers[HttpResponseHeader.ContentType] = "text/javascript;charset=utf-8";
                wrappedHttp.StatusDescription = http.StatusDescription;
                reply = wrapped;
            }
        }
    }
}

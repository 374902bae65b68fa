// Stand-in for WCF Data Services' request processing: resolves the request URI against the data
// source, runs reads as LINQ queries through the set's provider, writes through IUpdatable, calls
// service operations and answers in verbose OData V2 JSON.
namespace System.Data.Services
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Net;
    using System.Reflection;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Web;
    using System.Text;
    using System.Xml;

    internal class RequestProcessor
    {
        /// <summary>
        /// Every reply is written as verbose JSON and the Accept header is not read. WCF Data
        /// Services answers in Atom by default and gives JSON only when the client asks for it.
        /// </summary>
        private const string JsonType = "application/json;charset=utf-8";
        /// <summary>
        /// Any other option starting with '$' fails in ParseQuery with 400. This includes $expand,
        /// $select and $inlinecount, which WCF Data Services supports.
        /// </summary>
        private static readonly string[] systemOptions = { "$filter", "$orderby", "$top", "$skip" };

        private readonly object service;
        private readonly Type dataSourceType;
        private readonly DataServiceConfiguration config;
        private readonly Func<object> createDataSource;
        private object dataSource;
        private string baseUri;
        private string method;
        private NameValueCollection query;

        public RequestProcessor(object service, Type dataSourceType, DataServiceConfiguration config, Func<object> createDataSource)
        {
            this.service = service;
            this.dataSourceType = dataSourceType;
            this.config = config;
            this.createDataSource = createDataSource;
        }

        /// <summary>Answers the current WCF request; never throws.</summary>
        public Message Process(Stream body)
        {
            try
            {
                OperationContext context = OperationContext.Current;
                var http = (HttpRequestMessageProperty)context.IncomingMessageProperties[HttpRequestMessageProperty.Name];
                method = http.Method.ToUpperInvariant();
                string overrideMethod = http.Headers["X-HTTP-Method"];
                if (method == "POST" && !string.IsNullOrEmpty(overrideMethod))
                    method = overrideMethod.Trim().ToUpperInvariant();

                // The request URI and service root: the UriTemplateMatchResults the host sets.
                var match = (UriTemplateMatch)context.IncomingMessageProperties["UriTemplateMatchResults"];
                Uri requestUri = match.RequestUri;
                baseUri = match.BaseUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/";
                string path = requestUri.AbsolutePath;
                string rootPath = new Uri(baseUri).AbsolutePath;
                if (path.TrimEnd('/').Length < rootPath.TrimEnd('/').Length || !path.StartsWith(rootPath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    throw new DataServiceException(404, "Resource not found.");
                path = path.Length >= rootPath.Length ? path.Substring(rootPath.Length) : "";
                query = ParseQuery(requestUri.Query);

                dataSource = createDataSource();
                return Dispatch(Segments(path), ReadBody(body));
            }
            catch (Exception e)
            {
                return Error(e);
            }
        }

        private static NameValueCollection ParseQuery(string text)
        {
            var result = new NameValueCollection();
            foreach (string part in text.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string name = Uri.UnescapeDataString((eq < 0 ? part : part.Substring(0, eq)).Replace('+', ' '));
                string value = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                if (name.StartsWith("$") && !systemOptions.Contains(name))
                    throw new DataServiceException(400, "The query parameter '" + name + "' begins with a system-reserved '$' character but is not recognized.");
                if (result[name] != null)
                    throw new DataServiceException(400, "Query parameter '" + name + "' is specified, but it should be specified exactly once.");
                result[name] = value;
            }
            return result;
        }

        /// <summary>Path segments split at '/' outside quotes, each unescaped.</summary>
        private static List<string> Segments(string path)
        {
            var segments = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in path)
            {
                if (c == '\'')
                    quoted = !quoted;
                if (c == '/' && !quoted)
                {
                    segments.Add(Uri.UnescapeDataString(current.ToString()));
                    current.Clear();
                }
                else
                    current.Append(c);
            }
            segments.Add(Uri.UnescapeDataString(current.ToString()));
            segments.RemoveAll(s => s.Length == 0);
            return segments;
        }

        private static string ReadBody(Stream body)
        {
            if (body == null)
                return "";
            using (var reader = new StreamReader(body, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        private Message Dispatch(List<string> segments, string body)
        {
            if (segments.Count == 0)
            {
                RequireMethod("GET");
                var w = new JsonWriter().Raw("{\"d\":{\"EntitySets\":[");
                bool first = true;
                foreach (PropertyInfo set in Sets().Where(s => config.GetRights(s.Name) != EntitySetRights.None))
                {
                    (first ? w : w.Raw(",")).String(set.Name);
                    first = false;
                }
                return Reply(HttpStatusCode.OK, w.Raw("]}}").ToString());
            }

            string name, key;
            SplitSegment(segments[0], out name, out key);
            PropertyInfo setProperty = Sets().FirstOrDefault(s => s.Name == name);
            if (setProperty == null)
            {
                // A first segment that is neither an entity set nor an operation gives 404. This
                // covers $metadata, $batch, $count and $links, which WCF Data Services serves.
                MethodInfo operation = service.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
                if (operation == null || key != null || segments.Count > 1
                    || (operation.GetCustomAttributes(typeof(WebGetAttribute), true).Length == 0 && operation.GetCustomAttributes(typeof(WebInvokeAttribute), true).Length == 0))
                    throw NotFound(segments[0]);
                return Operation(operation);
            }

            EntitySetRights rights = config.GetRights(name);
            if (rights == EntitySetRights.None)
                throw NotFound(segments[0]);
            EntityType type = EntityType.Get(setProperty.PropertyType.GetGenericArguments()[0]);
            var q = (IQueryable)setProperty.GetValue(dataSource, null);
            if (q == null)
                throw new DataServiceException(500, "The entity set '" + name + "' is null.");
            bool single = false;
            string collectionPath = name;
            string setOfCollection = name;
            if (key != null)
            {
                q = QueryBuilder.WhereKey(q, type, key);
                single = true;
            }

            // Navigation: Set(key)/Nav(key)/Nav...
            for (int i = 1; i < segments.Count; i++)
            {
                if (!single)
                    throw new DataServiceException(400, "Navigation needs a single entity before '" + segments[i] + "'.");
                if (!((IEnumerable)q).Cast<object>().Any())
                    throw NotFound(segments[i - 1]);
                SplitSegment(segments[i], out name, out key);
                PropertyInfo nav = type.Navigations.FirstOrDefault(p => p.Name == name);
                // Only navigation properties may follow an entity here. A path to a plain
                // property, such as Set(1)/Name or Set(1)/Name/$value, gives 404, whereas WCF Data
                // Services returns that property's value.
                if (nav == null)
                    throw NotFound(segments[i]);
                var parameter = Expression.Parameter(type.Type, "e");
                Type element = EntityType.CollectionElement(nav.PropertyType);
                string parentPath = collectionPath + KeyOf(segments[i - 1]);
                if (element != null)
                {
                    Type target = typeof(IEnumerable<>).MakeGenericType(element);
                    var lambda = Expression.Lambda(typeof(Func<,>).MakeGenericType(type.Type, target), Expression.Property(parameter, nav), parameter);
                    q = q.Provider.CreateQuery(Expression.Call(typeof(Queryable), "SelectMany", new[] { type.Type, element }, q.Expression, Expression.Quote(lambda)));
                    single = false;
                    type = EntityType.Get(element);
                }
                else
                {
                    var lambda = Expression.Lambda(Expression.Property(parameter, nav), parameter);
                    q = q.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Select", new[] { type.Type, nav.PropertyType }, q.Expression, Expression.Quote(lambda)));
                    type = EntityType.Get(nav.PropertyType);
                    if (key != null)
                        throw new DataServiceException(400, "No key may follow the single navigation '" + name + "'.");
                }
                collectionPath = parentPath + "/" + name;
                PropertyInfo ownSet = Sets().FirstOrDefault(s => s.PropertyType.GetGenericArguments()[0] == type.Type);
                setOfCollection = ownSet != null ? ownSet.Name : null;
                if (key != null)
                {
                    q = QueryBuilder.WhereKey(q, type, key);
                    single = true;
                }
                if (element == null)
                    single = true;
            }
            if (setOfCollection != null)
                rights = config.GetRights(setOfCollection);

            switch (method)
            {
                case "GET":
                    Require(rights, single ? EntitySetRights.ReadSingle : EntitySetRights.ReadMultiple);
                    if (single)
                    {
                        object entity = null;
                        foreach (object item in q)
                        {
                            entity = item;
                            break;
                        }
                        if (entity == null)
                            throw NotFound(segments[segments.Count - 1]);
                        var w = new JsonWriter().Raw("{\"d\":");
                        WriteEntry(w, entity, setOfCollection ?? collectionPath);
                        return Reply(HttpStatusCode.OK, w.Raw("}").ToString());
                    }
                    return Feed(ApplyOptions(q), setOfCollection ?? collectionPath);
                case "POST":
                    // WCF Data Services also accepts POST to a collection navigation such as
                    // Set(1)/Nav, where it creates the entity and links it to the parent. Here
                    // that request gives 405.
                    if (single || segments.Count > 1)
                        throw new DataServiceException(405, "POST is only supported on an entity set.");
                    Require(rights, EntitySetRights.WriteAppend);
                    return Update(body, type, updatable =>
                    {
                        object resource = updatable.CreateResource(setOfCollection, type.Type.FullName);
                        SetValues(updatable, resource, type, body);
                        updatable.SaveChanges();
                        object entity = updatable.ResolveResource(resource);
                        var w = new JsonWriter().Raw("{\"d\":");
                        WriteEntry(w, entity, setOfCollection);
                        Message reply = Reply(HttpStatusCode.Created, w.Raw("}").ToString());
                        ((HttpResponseMessageProperty)reply.Properties[HttpResponseMessageProperty.Name])
                            .Headers[HttpResponseHeader.Location] = baseUri + setOfCollection + type.KeyText(entity);
                        return reply;
                    });
                case "PUT":
                case "MERGE":
                case "DELETE":
                    // Updates reach only an entity addressed directly by set and key. WCF Data
                    // Services also takes them on an entity reached by navigation and on a single
                    // property, and both of those get 405 here.
                    if (!single || segments.Count > 1)
                        throw new DataServiceException(405, method + " is only supported on a single entity of a set.");
                    Require(rights, method == "PUT" ? EntitySetRights.WriteReplace
                        : method == "DELETE" ? EntitySetRights.WriteDelete : EntitySetRights.WriteMerge);
                    return Update(body, type, updatable =>
                    {
                        object resource = updatable.GetResource(q, type.Type.FullName);
                        if (resource == null)
                            throw NotFound(segments[0]);
                        if (method == "DELETE")
                            updatable.DeleteResource(resource);
                        else
                            SetValues(updatable, resource, type, body);
                        updatable.SaveChanges();
                        return Reply(HttpStatusCode.NoContent, null);
                    });
                default:
                    throw new DataServiceException(405, "The method " + method + " is not supported.");
            }
        }

        private IEnumerable<PropertyInfo> Sets()
        {
            return dataSourceType.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p =>
                p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(IQueryable<>)
                && EntityType.IsEntity(p.PropertyType.GetGenericArguments()[0]));
        }

        private static void SplitSegment(string segment, out string name, out string key)
        {
            int open = segment.IndexOf('(');
            key = null;
            name = segment;
            if (open < 0)
                return;
            if (!segment.EndsWith(")"))
                throw new DataServiceException(400, "Bad segment '" + segment + "'.");
            name = segment.Substring(0, open);
            key = segment.Substring(open + 1, segment.Length - open - 2);
        }

        private static string KeyOf(string segment)
        {
            int open = segment.IndexOf('(');
            return open < 0 ? "" : segment.Substring(open);
        }

        private static DataServiceException NotFound(string segment)
        {
            return new DataServiceException(404, "Resource not found for the segment '" + segment + "'.");
        }

        private void RequireMethod(string allowed)
        {
            if (method != allowed)
                throw new DataServiceException(405, "The method " + method + " is not allowed here.");
        }

        private static void Require(EntitySetRights granted, EntitySetRights needed)
        {
            if ((granted & needed) != needed)
                throw new DataServiceException(403, "Forbidden.");
        }

        /// <summary>$filter, $orderby, $skip, $top, in that order.</summary>
        private IQueryable ApplyOptions(IQueryable q)
        {
            if (query["$filter"] != null)
                q = QueryBuilder.Where(q, query["$filter"]);
            if (query["$orderby"] != null)
                q = QueryBuilder.OrderBy(q, query["$orderby"]);
            foreach (string option in new[] { "$skip", "$top" })
            {
                if (query[option] == null)
                    continue;
                int count;
                if (!int.TryParse(query[option], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out count))
                    throw new DataServiceException(400, "Incorrect format for " + option + " argument '" + query[option] + "'.");
                q = q.Provider.CreateQuery(Expression.Call(typeof(Queryable), option == "$skip" ? "Skip" : "Take",
                    new[] { q.ElementType }, q.Expression, Expression.Constant(count)));
            }
            return q;
        }

        /// <summary>A service operation: [WebGet] for GET, [WebInvoke] (POST) for POST.</summary>
        private Message Operation(MethodInfo operation)
        {
            var invoke = (WebInvokeAttribute)operation.GetCustomAttributes(typeof(WebInvokeAttribute), true).FirstOrDefault();
            RequireMethod(invoke == null ? "GET" : (invoke.Method ?? "POST").ToUpperInvariant());
            if ((config.GetOperationRights(operation.Name) & ServiceOperationRights.AllRead) == 0)
                throw new DataServiceException(403, "Forbidden.");
            var arguments = new List<object>();
            foreach (ParameterInfo parameter in operation.GetParameters())
            {
                string text = query[parameter.Name];
                if (text == null)
                    throw new DataServiceException(400, "Missing parameter '" + parameter.Name + "'.");
                object value;
                bool isLiteral;
                try
                {
                    value = new Lexer(text).Next(out isLiteral);
                }
                catch (DataServiceException)
                {
                    throw new DataServiceException(400, "Bad value for parameter '" + parameter.Name + "'.");
                }
                if (!isLiteral)
                    throw new DataServiceException(400, "Bad value for parameter '" + parameter.Name + "'.");
                arguments.Add(Literal.ConvertTo(value, parameter.ParameterType));
            }

            object result;
            try
            {
                result = operation.Invoke(service, arguments.ToArray());
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            if (operation.ReturnType == typeof(void) || result == null)
                return Reply(HttpStatusCode.NoContent, null);
            Type elementType = EntityType.CollectionElement(operation.ReturnType);
            PropertyInfo ownSet = Sets().FirstOrDefault(s => s.PropertyType.GetGenericArguments()[0] == elementType);
            // The result must be an IQueryable; any other return type fails this cast and becomes
            // a 500 through Process. WCF Data Services also returns IEnumerable results, single
            // entities and primitive values from service operations.
            return Feed(ApplyOptions((IQueryable)result), ownSet != null ? ownSet.Name : operation.Name);
        }

        private Message Update(string body, EntityType type, Func<IUpdatable, Message> action)
        {
            var updatable = dataSource as IUpdatable;
            if (updatable == null)
                throw new DataServiceException(405, "The data source does not support writes.");
            try
            {
                return action(updatable);
            }
            catch (Exception)
            {
                try
                {
                    updatable.ClearChanges();
                }
                catch (Exception)
                {
                }
                throw;
            }
        }

        /// <summary>SetValue for every property of the JSON body ({...} or {"d":{...}}).</summary>
        private static void SetValues(IUpdatable updatable, object resource, EntityType type, string body)
        {
            if (body.Trim().Length == 0)
                return;
            var properties = JsonReader.Parse(body) as List<KeyValuePair<string, object>>;
            if (properties == null)
                throw new DataServiceException(400, "The request body is not a JSON object.");
            if (properties.Count == 1 && properties[0].Key == "d" && properties[0].Value is List<KeyValuePair<string, object>>)
                properties = (List<KeyValuePair<string, object>>)properties[0].Value;
            foreach (var pair in properties)
            {
                if (pair.Key == "__metadata")
                    continue;
                PropertyInfo property = type.Find(pair.Key);
                if (property == null)
                    throw new DataServiceException(400, "The property '" + pair.Key + "' does not exist on type '" + type.Type.FullName + "'.");
                if (type.Navigations.Contains(property))
                    continue;
                updatable.SetValue(resource, pair.Key, Literal.ConvertTo(pair.Value, property.PropertyType));
            }
        }

        private Message Feed(IQueryable q, string collectionPath)
        {
            var w = new JsonWriter().Raw("{\"d\":{\"results\":[");
            bool first = true;
            foreach (object entity in q)
            {
                if (!first)
                    w.Raw(",");
                WriteEntry(w, entity, collectionPath);
                first = false;
            }
            return Reply(HttpStatusCode.OK, w.Raw("]}}").ToString());
        }

        private void WriteEntry(JsonWriter w, object entity, string collectionPath)
        {
            EntityType type = EntityType.Get(entity.GetType());
            string uri = baseUri + collectionPath + type.KeyText(entity);
            w.Raw("{\"__metadata\":{").Name("uri").String(uri).Raw(",").Name("type").String(type.Type.FullName).Raw("}");
            foreach (PropertyInfo property in type.Values)
                w.Raw(",").Name(property.Name).Value(property.GetValue(entity, null));
            foreach (PropertyInfo property in type.Navigations)
                w.Raw(",").Name(property.Name).Raw("{\"__deferred\":{").Name("uri").String(uri + "/" + property.Name).Raw("}}");
            w.Raw("}");
        }

        private static Message Error(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
                e = e.InnerException;
            var dse = e as DataServiceException;
            int status = dse != null ? dse.StatusCode : 500;
            string body = new JsonWriter().Raw("{\"error\":{\"code\":\"\",\"message\":{\"lang\":\"en-US\",\"value\":")
                .String(e.Message).Raw("}}}").ToString();
            return Reply((HttpStatusCode)status, body);
        }

        /// <summary>A reply whose body is &lt;Binary&gt;base64&lt;/Binary&gt;, as the host's encoder expects.</summary>
        private static Message Reply(HttpStatusCode status, string json)
        {
            byte[] bytes = json == null ? new byte[0] : Encoding.UTF8.GetBytes(json);
            Message message = Message.CreateMessage(MessageVersion.None, null, new BinaryBodyWriter(bytes));
            var http = new HttpResponseMessageProperty { StatusCode = status };
            http.Headers["DataServiceVersion"] = "2.0;";
            http.Headers[HttpResponseHeader.CacheControl] = "no-cache";
            if (json != null)
                http.Headers[HttpResponseHeader.ContentType] = JsonType;
            else
                http.SuppressEntityBody = true;
            message.Properties[HttpResponseMessageProperty.Name] = http;
            return message;
        }

        private class BinaryBodyWriter : BodyWriter
        {
            private readonly byte[] data;

            public BinaryBodyWriter(byte[] data) : base(true) { this.data = data; }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement("Binary");
                writer.WriteBase64(data, 0, data.Length);
                writer.WriteFullEndElement();
            }
        }
    }
}

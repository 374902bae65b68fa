// Stand-in for WCF Data Services' server classes (System.Data.Services): DataService<T>, its
// configuration, rights, exception, IUpdatable and the WCF contract every data service implements.
namespace System.Data.Services
{
    using System.Collections.Generic;
    using System.Data.Services.Common;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Web;

    /// <summary>The one WCF operation of a data service: every URI and verb comes here.</summary>
    [ServiceContract]
    public interface IRequestHandler
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "*", Method = "*")]
        Message ProcessRequestForMessage(Stream messageBody);
    }

    public abstract class DataService<T> : IRequestHandler
    {
        private T currentDataSource;

        /// <summary>The data source of the request being processed.</summary>
        protected T CurrentDataSource { get { return currentDataSource; } }

        /// <summary>Called once per request, inside the WCF operation.</summary>
        protected virtual T CreateDataSource()
        {
            return Activator.CreateInstance<T>();
        }

        public Message ProcessRequestForMessage(Stream messageBody)
        {
            var processor = new RequestProcessor(this, typeof(T), DataServiceConfiguration.For(GetType()), () =>
            {
                currentDataSource = CreateDataSource();
                if (currentDataSource == null)
                    throw new DataServiceException(500, "The data source is null.");
                return currentDataSource;
            });
            try
            {
                return processor.Process(messageBody);
            }
            finally
            {
                currentDataSource = default(T);
            }
        }
    }

    public class DataServiceBehavior
    {
        public DataServiceProtocolVersion MaxProtocolVersion { get; set; }
    }

    public class DataServiceConfiguration
    {
        private static readonly Dictionary<Type, DataServiceConfiguration> configurations =
            new Dictionary<Type, DataServiceConfiguration>();

        private readonly Dictionary<string, EntitySetRights> setRights = new Dictionary<string, EntitySetRights>();
        private readonly Dictionary<string, ServiceOperationRights> operationRights = new Dictionary<string, ServiceOperationRights>();
        private readonly DataServiceBehavior behavior = new DataServiceBehavior();

        public DataServiceBehavior DataServiceBehavior { get { return behavior; } }

        /// <summary>Sets the rights on one entity set, or on all of them with "*".</summary>
        public void SetEntitySetAccessRule(string name, EntitySetRights rights)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            setRights[name] = rights;
        }

        /// <summary>Sets the rights on one service operation, or on all of them with "*".</summary>
        public void SetServiceOperationAccessRule(string name, ServiceOperationRights rights)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            operationRights[name] = rights;
        }

        internal EntitySetRights GetRights(string set)
        {
            EntitySetRights rights;
            return setRights.TryGetValue(set, out rights) || setRights.TryGetValue("*", out rights) ? rights : EntitySetRights.None;
        }

        internal ServiceOperationRights GetOperationRights(string operation)
        {
            ServiceOperationRights rights;
            return operationRights.TryGetValue(operation, out rights) || operationRights.TryGetValue("*", out rights)
                ? rights : ServiceOperationRights.None;
        }

        /// <summary>The configuration of a service class: its static InitializeService, called once.</summary>
        internal static DataServiceConfiguration For(Type serviceType)
        {
            DataServiceConfiguration config;
            lock (configurations)
            {
                if (configurations.TryGetValue(serviceType, out config))
                    return config;
                config = new DataServiceConfiguration();
                MethodInfo initialize = serviceType.GetMethod("InitializeService", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy,
                    null, new[] { typeof(DataServiceConfiguration) }, null);
                try
                {
                    if (initialize != null)
                        initialize.Invoke(null, new object[] { config });
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
                configurations[serviceType] = config;
                return config;
            }
        }
    }

    [Flags]
    public enum EntitySetRights
    {
        None = 0,
        ReadSingle = 1,
        ReadMultiple = 2,
        WriteAppend = 4,
        WriteReplace = 8,
        WriteDelete = 16,
        WriteMerge = 32,
        AllRead = 3,
        AllWrite = 60,
        All = 63,
    }

    [Flags]
    public enum ServiceOperationRights
    {
        None = 0,
        AllRead = 3,
    }

    /// <summary>An error with the HTTP status code the client gets (500 when none is given).</summary>
    public class DataServiceException : InvalidOperationException
    {
        public DataServiceException(string message) : this(500, message) { }

        public DataServiceException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; private set; }
    }

    /// <summary>Write access to a data source: what POST, PUT, MERGE and DELETE are made of.</summary>
    public interface IUpdatable
    {
        object CreateResource(string containerName, string fullTypeName);

        object GetResource(IQueryable query, string fullTypeName);

        void SetValue(object targetResource, string propertyName, object propertyValue);

        void DeleteResource(object targetResource);

        void SaveChanges();

        object ResolveResource(object resource);

        void ClearChanges();
    }
}

/*
 * Publishes ZenonDataServiceParameters as a read-only OData V2 service, with a new service
 * instance per call.
 */
namespace Everywhere.Service.Service
{
	using System.Data.Services;
	using System.Data.Services.Common;
	using System.ServiceModel;
	using CDDataService;
	using Everywhere.Service.Parameters;

	[JSONPSupportBehavior]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ZenonDataParameterService : DataService<ZenonDataServiceParameters>
    {
        public ZenonDataParameterService()
        {
        }
        
		public static void InitializeService(DataServiceConfiguration config)
        {
			// Clients may read, but not change, every entity set, which here is the PublicKey set.
			config.SetEntitySetAccessRule("*", EntitySetRights.AllRead);
			config.DataServiceBehavior.MaxProtocolVersion = System.Data.Services.Common.DataServiceProtocolVersion.V2;
        }
	}
}

/*
 * Exposes a single PublicKey entity set that holds the encoded public key passed to Initialize.
 */
namespace Everywhere.Service.Parameters
{
    using System.Collections.Generic;
    using System.Linq;
    using Everywhere.Service.Service;
    using Everywhere.Service.Interop;
    using System.Data.Services;
    using System.Data.Services.Common;

    public class ZenonDataServiceParameters
    {
        private static List<PublicKey> publicKeyContainer;

        /// <summary>
        /// Initialize must run before the first query; it replaces the list, so afterwards the set
        /// holds exactly one key, with Id 0.
        /// </summary>
        public IQueryable<PublicKey> PublicKey { get { return publicKeyContainer.AsQueryable(); } }

		internal static void Initialize(string encodedPublicKey)
		{
			publicKeyContainer = new List<PublicKey>();
			publicKeyContainer.Add(new PublicKey(encodedPublicKey));
		}
    }

	[DataServiceKey("Id")]
	public class PublicKey
	{
		public int Id { get; set; }
		public string Data { get; set; }

		internal PublicKey(string data)
		{
			this.Id = 0;
			this.Data = data;
		}
	}
}

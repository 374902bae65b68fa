/*
 * Collects archives, each given as an id and a name.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Everywhere.Service.Interop
{
    internal interface IArchiveContainer
    {
        void Add(string id, string name);
    }
}

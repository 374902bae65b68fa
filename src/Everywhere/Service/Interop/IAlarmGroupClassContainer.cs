/*
 * Receives native alarm groups, each with a string of equipment group guids.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Everywhere.Service.Interop
{
    internal unsafe interface IAlarmGroupClassContainer
    {
        void Add(CGruppe* pcGroup, string equipmentGroupGuids);
    }
}

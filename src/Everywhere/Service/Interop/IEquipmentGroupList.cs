/*
 * An equipment tree node that accepts other nodes as child groups.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Everywhere.Service.Interop
{
    internal interface IEquipmentGroupList
    {
        void AddChildGroup(IEquipmentGroupList childGroup);
    }
}

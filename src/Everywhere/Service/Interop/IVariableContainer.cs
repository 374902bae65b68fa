/*
 * Receives runtime variables by pointer, each with a string of equipment group guids.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Everywhere.Service.Interop
{
    internal unsafe interface IVariableContainer
    {
        void Add(CVariableRT* pcVariable, string equipmentGroupGuids);
    }
}

/*
 * Builds equipment trees: AddModel returns the node for a native model, and AddGroup nests a
 * native group under a model and a parent node.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Everywhere.Service.Interop
{
    internal unsafe interface IEquipmentModelContainer
    {
        IEquipmentGroupList AddModel(CSystemModel* pcModel);

        IEquipmentGroupList AddGroup(IEquipmentGroupList model, IEquipmentGroupList parentGroup, CSystemModelGroup* pcGroup);
    }
}

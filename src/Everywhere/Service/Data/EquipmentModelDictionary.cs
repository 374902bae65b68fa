/*
 * Names the string-keyed dictionaries that map an id to an equipment model or an equipment group,
 * filled when project data loads.
 */
using System.Collections.Generic;

namespace Everywhere.Service.Data
{
    internal class EquipmentModelDictionary : Dictionary<string, ZenonEquipmentModel>
    {
        public EquipmentModelDictionary()
        {
        }
    }

    internal class EquipmentGroupDictionary : Dictionary<string, ZenonEquipmentGroup>
    {
        public EquipmentGroupDictionary()
        {
        }
    }
}

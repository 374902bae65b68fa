using System.Collections.Generic;
using Everywhere.Service.Interop;

namespace Everywhere.Service.Data
{
    /// <summary>
    /// Keys are the variable ids (ZenonVariable.Id).
    /// </summary>
    internal class VariableDictionary : Dictionary<int, ZenonVariable>
    {
        public unsafe void Add(CVariableRT* pcVariable, string equipmentGroupGuids)
        {
            ZenonVariable variable = new ZenonVariable(null, pcVariable);

            variable.equipmentGroupGuids = equipmentGroupGuids;
            Add(variable.Id, variable);
        }
    }

    /// <summary>
    /// Keys are the alarm group numbers.
    /// </summary>
    internal class AlarmGroupDictionary : Dictionary<int, ZenonAlarmGroup>
    {
        public unsafe void Add(CGruppe* pcGroup, string equipmentGroupGuids)
        {
            Add(pcGroup->Number, new ZenonAlarmGroup(new string(pcGroup->Name.Data), pcGroup->Number,
                new string(pcGroup->Description.Data), equipmentGroupGuids));
        }
    }

    /// <summary>
    /// Keys are the alarm class numbers.
    /// </summary>
    internal class AlarmClassDictionary : Dictionary<int, ZenonAlarmClass>
    {
        public unsafe void Add(CGruppe* pcGroup, string equipmentGroupGuids)
        {
            Add(pcGroup->Number, new ZenonAlarmClass(new string(pcGroup->Name.Data), pcGroup->Number,
                new string(pcGroup->Description.Data), equipmentGroupGuids));
        }
    }

    /// <summary>
    /// Keys are the archive ids.
    /// </summary>
    internal class ArchiveDictionary : Dictionary<string, ZenonArchive>
    {
    }
}

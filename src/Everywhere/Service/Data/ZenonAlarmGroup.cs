/*
 * Read-only alarm group entity keyed by Number, built with fixed values by its internal
 * constructor and shaped like ZenonAlarmClass.
 */
namespace Everywhere.Service.Data
{
    using Everywhere.Service.Interop;
    using System;
    using System.Data.Services.Common;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Number alone is the key, so two groups with the same Number count as one entity to clients.
    /// </summary>
    [DataServiceKey("Number")]
    public class ZenonAlarmGroup
    {
        #region Attributes
        private String name;
        private Int32 number;
        private String description;
        private String equipmentGroupGuids;
        #endregion

        #region Properties
        public String Name { get { return name; } }
        public Int32 Number { get { return number; } }
        public String Description { get { return description; } }
        public String EquipmentGroupGuids { get { return equipmentGroupGuids; } }
        #endregion

        #region Constructor
        internal ZenonAlarmGroup(String name, Int32 number, String description, String equipmentGroupGuids)
        {
            this.name = name;
            this.number = number;
            this.description = description;
            this.equipmentGroupGuids = equipmentGroupGuids;
        }
        #endregion

        #region NavigationProperty-Collections
        /// <summary>
        /// Returns the static model's AlarmGroups, reached through the session-specific model, as
        /// this type's entity set.
        /// </summary>
        internal static AlarmGroupDictionary GetCollection(ZenonDataModelSessionSpecific model)
        {
            return model.StaticModel.AlarmGroups;
        }
        #endregion
    }
}

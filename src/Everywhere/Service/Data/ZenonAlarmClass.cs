/*
 * Read-only alarm class entity keyed by Number; its internal constructor fixes its values, so
 * clients can read them but not change them.
 */
namespace Everywhere.Service.Data
{
    using Everywhere.Service.Interop;
    using System;
    using System.Data.Services.Common;
    using System.Diagnostics.CodeAnalysis;

    [DataServiceKey("Number")]
    public class ZenonAlarmClass
    {
        #region Attributes
        String name;
        Int32 number;
        String description;
        String equipmentGroupGuids;
        #endregion

        #region Properties
        public String Name { get { return name; } }
        public Int32 Number { get { return number; } }
        public String Description { get { return description; } }
        /// <summary>
        /// Returned as the one string given to the constructor; it is not split here.
        /// </summary>
        public String EquipmentGroupGuids { get { return equipmentGroupGuids; } }
        #endregion

        #region Constructor
        internal ZenonAlarmClass(String name, Int32 number, String description, String equipmentGroupGuids)
        {
            this.name = name;
            this.number = number;
            this.description = description;
            this.equipmentGroupGuids = equipmentGroupGuids;
        }
        #endregion

        #region NavigationProperty-Collections
        /// <summary>
        /// The entity set comes from the static model that the session-specific model refers to,
        /// not from anything held per session.
        /// </summary>
        internal static AlarmClassDictionary GetCollection(ZenonDataModelSessionSpecific model)
        {
            return model.StaticModel.AlarmClasses;
        }
        #endregion
    }
}

/*
 * Root of an equipment tree, keyed by Guid, that holds the groups added to it in a list; like
 * ZenonEquipmentGroup, it takes children through IEquipmentGroupList.
 */
namespace Everywhere.Service.Data
{
    using Everywhere.Service.Interop;
    using System;
    using System.Collections.Generic;
    using System.Data.Services.Common;
    using System.Diagnostics.CodeAnalysis;

    [DataServiceKey("Guid")]
    public class ZenonEquipmentModel : IEquipmentGroupList
    {
        #region Attributes
        String name;
        String guid;
        List<ZenonEquipmentGroup> equipmentGroupList;
        #endregion
        #region Properties
        public String Name { get { return name; } }
        public String Guid { get { return guid; } }
        /// <summary>
        /// Returns the list itself, not a copy; the constructor starts it empty.
        /// </summary>
        public List<ZenonEquipmentGroup> EquipmentGroups { get { return equipmentGroupList; } }
        #endregion


        #region Constructor/Destructor
        internal ZenonEquipmentModel(String guid, String name)
        {
            this.guid = guid;
            this.name = name;
            this.equipmentGroupList = new List<ZenonEquipmentGroup>();
        }


        internal virtual void AddChildGroup(IEquipmentGroupList childGroup)
        {
            // Casts to ZenonEquipmentGroup, so passing another ZenonEquipmentModel throws
            // InvalidCastException.
            equipmentGroupList.Add((ZenonEquipmentGroup)childGroup);
        }

        /// <summary>
        /// Explicit interface member that only forwards, so callers typed as IEquipmentGroupList
        /// reach the overridable internal method.
        /// </summary>
        void IEquipmentGroupList.AddChildGroup(IEquipmentGroupList childGroup)
        {
            this.AddChildGroup(childGroup);
        }
        #endregion


        #region NavigationProperty-Collections
        internal static EquipmentModelDictionary GetCollection(ZenonDataModelSessionSpecific model)
        {
            return model.StaticModel.EquipmentModels;
        }
        #endregion
    }
}

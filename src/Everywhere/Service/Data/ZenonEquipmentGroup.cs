/*
 * Node of an equipment tree: each group holds its name, guid, owning ZenonEquipmentModel, parent
 * group and a list of child groups. Children are added through IEquipmentGroupList, whose explicit
 * method forwards to the internal virtual AddChildGroup, so builders can treat models and groups
 * alike.
 */
namespace Everywhere.Service.Data
{
    using Everywhere.Service.Interop;
    using System;
    using System.Collections.Generic;
    using System.Data.Services.Common;
    using System.Diagnostics.CodeAnalysis;

    // Key specification has to be defined within class, it mustn't be inherited from underlying class
    [DataServiceKey("Guid")]
    public class ZenonEquipmentGroup : IEquipmentGroupList
    {
        #region Attributes
        String guid;
        String name;
        List<ZenonEquipmentGroup> childGroupList;
        ZenonEquipmentGroup parentGroup;
        ZenonEquipmentModel model;
        #endregion

        #region Properties
        public String Name { get { return name; } }
        public String Guid { get { return guid; } }
        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<ZenonEquipmentGroup> ChildGroups { get { return childGroupList; } }
        public ZenonEquipmentGroup ParentGroup { get { return parentGroup; } }
        public ZenonEquipmentModel Model { get { return model; } }
        #endregion


        #region Constructor/Destructor
        /// <summary>
        /// Only records parentGroup; the new group is not put into the parent's ChildGroups, so the
        /// parent needs a separate AddChildGroup call.
        /// </summary>
        internal ZenonEquipmentGroup(String guid, String name, ZenonEquipmentModel model, ZenonEquipmentGroup parentGroup)
        {
            this.guid = guid;
            this.name = name;
            this.model = model;
            this.parentGroup = parentGroup;
            this.childGroupList = new List<ZenonEquipmentGroup>();
        }


        internal virtual void AddChildGroup(IEquipmentGroupList childGroup)
        {
            // The cast throws InvalidCastException for any IEquipmentGroupList that is not a
            // ZenonEquipmentGroup, for example a ZenonEquipmentModel.
            childGroupList.Add((ZenonEquipmentGroup)childGroup);
        }

        void IEquipmentGroupList.AddChildGroup(IEquipmentGroupList childGroup)
        {
            this.AddChildGroup(childGroup);
        }
        #endregion


        #region NavigationProperty-Collections
        internal static EquipmentGroupDictionary GetCollection(ZenonDataModelSessionSpecific model)
        {
            return model.StaticModel.EquipmentGroups;
        }
        #endregion
    }
}

/*
 * Loads one runtime project's static data into containers that the native loader fills through
 * callback interfaces: variables, equipment models and groups, alarm groups, alarm classes and
 * archives. The containers are created once in the constructor and cleared and refilled by each
 * Reload. Code holding the dictionaries therefore sees the new contents without taking new
 * references. Alarms and events are not cached; each GetAlarms or GetEvents call fills a fresh
 * list from the native project for the given cookie.
 */
using System;
using System.Data.Services.Common;
using System.Data.Services;
using System.Data.Services.Client;

using Everywhere.Service.Service;
using Everywhere.Service.Interop;
using System.Collections.Generic;
using System.Linq;

namespace Everywhere.Service.Data
{
    internal class ZenonDataModelStatic : IDisposable
    {
        /// <summary>
        /// Replaced by Reload. This model's native calls and the session models' connection, write
        /// and acknowledge calls all go through this pointer.
        /// </summary>
        unsafe CProjektRT* m_pNativeProject;
        /// <summary>
        /// Read once in the constructor; Reload does not refresh it.
        /// </summary>
        private string projectName;

        private EquipmentModelContainer equipmentModel;
        private VariableContainer variables;
        private AlarmGroupContainer alarmGroups;
        private AlarmClassContainer alarmClasses;
        private ArchiveContainer archives;

        /// <summary>
        /// Fixed at construction; Reload keeps it.
        /// </summary>
        private bool enableWriteAccess;

        /// <summary>
        /// The containers must exist before Reload runs, because LoadProjectData clears and refills
        /// them.
        /// </summary>
        unsafe internal ZenonDataModelStatic(CProjektRT* pNativeProject, bool enableWriteAccess)
        {
            this.enableWriteAccess = enableWriteAccess;
            this.projectName = ZenonInterop.ProjectGetName(pNativeProject);

            variables = new VariableContainer();
            equipmentModel = new EquipmentModelContainer();
            alarmGroups = new AlarmGroupContainer();
            alarmClasses = new AlarmClassContainer();
            archives = new ArchiveContainer(this);

            Reload(pNativeProject);
        }

        /// <summary>
        /// Clears each container before its native call so that a reload does not mix old and new
        /// entries. The equipment container is not itself a dictionary, so its two inner
        /// dictionaries are cleared separately.
        /// </summary>
        unsafe private void LoadProjectData()
        {
            variables.Clear();
            ZenonInterop.VariablesGet(m_pNativeProject, variables);

            equipmentModel.EquipmentModels.Clear();
            equipmentModel.EquipmentGroups.Clear();
            ZenonInterop.EquipmentModelGet(m_pNativeProject, equipmentModel);

            alarmGroups.Clear();
            ZenonInterop.AlarmGroupsGet(m_pNativeProject, alarmGroups);

            alarmClasses.Clear();
            ZenonInterop.AlarmClassesGet(m_pNativeProject, alarmClasses);

            archives.Clear();
            ZenonInterop.ArchivesGet(m_pNativeProject, archives);
        }

        /// <summary>
        /// Has no members of its own; it gives the native loader the IVariableContainer view of the
        /// dictionary that Variables exposes.
        /// </summary>
        private class VariableContainer : VariableDictionary, IVariableContainer
        {
        }

        private unsafe class EquipmentModelContainer : IEquipmentModelContainer
        {
            internal EquipmentModelDictionary EquipmentModels;
            internal EquipmentGroupDictionary EquipmentGroups;

            internal EquipmentModelContainer()
            {
                EquipmentModels = new EquipmentModelDictionary();
                EquipmentGroups = new EquipmentGroupDictionary();
            }

            /// <summary>
            /// Keys the model by the string read from the native MKS field, and Dictionary.Add
            /// throws ArgumentException if two models share that id. The new model is returned as
            /// an IEquipmentGroupList.
            /// </summary>
            unsafe internal virtual IEquipmentGroupList AddModel(CSystemModel* pcModel)
            {
                String id = new string(CSystemModelGroupList.MKS((CSystemModelGroupList*)pcModel).Data);
                ZenonEquipmentModel model = new ZenonEquipmentModel(id, new string(CSystemModelGroupList.GetName((CSystemModelGroupList*)pcModel).Data)); 
                EquipmentModels.Add(id, model);

                return model;
            }

            /// <summary>
            /// Explicit interface entry point; it forwards to the virtual method so that a subclass
            /// override is used.
            /// </summary>
            unsafe IEquipmentGroupList IEquipmentModelContainer.AddModel(CSystemModel* pcModel)
            {
                return this.AddModel(pcModel);
            }

            /// <summary>
            /// model and parentGroup are cast to the concrete types, so they must be objects this
            /// container returned; parentGroup may also be null, since casting null succeeds. A
            /// duplicate id throws as in AddModel.
            /// </summary>
            unsafe internal virtual IEquipmentGroupList AddGroup(IEquipmentGroupList model, 
                IEquipmentGroupList parentGroup, CSystemModelGroup* pcGroup)
            {
                String id = new string(CSystemModelGroupList.MKS((CSystemModelGroupList*)pcGroup).Data);
                ZenonEquipmentGroup group = new ZenonEquipmentGroup(id, new string(
                       CSystemModelGroupList.GetName((CSystemModelGroupList*)pcGroup).Data), (ZenonEquipmentModel)model, (ZenonEquipmentGroup)parentGroup);
                EquipmentGroups.Add(id, group);

                return group;
            }

            unsafe IEquipmentGroupList IEquipmentModelContainer.AddGroup(IEquipmentGroupList model,
                IEquipmentGroupList parentGroup, CSystemModelGroup* pcGroup)
            {
                return this.AddGroup(model, parentGroup, pcGroup);
            }
        }

        private class AlarmGroupContainer : AlarmGroupDictionary, IAlarmGroupClassContainer
        {
        }

        private class AlarmClassContainer : AlarmClassDictionary, IAlarmGroupClassContainer
        {
        }

        private class ArchiveContainer : ArchiveDictionary, IArchiveContainer
        {
            ZenonDataModelStatic model;

            internal ArchiveContainer(ZenonDataModelStatic model)
            {
                this.model = model;
            }

            /// <summary>
            /// Passes the owning model into each ZenonArchive.
            /// </summary>
            internal virtual void AddArchive(String id, String name)
            {
                Add(id, new ZenonArchive(model, id, name));
            }

            void IArchiveContainer.Add(String id, String name)
            {
                AddArchive(id, name);
            }
        }

        /// <summary>
        /// Built for a single GetAlarms call and discarded with it; each alarm gets the model and
        /// the cookie that the native loader passes in.
        /// </summary>
        private class AlarmContainer : List<ZenonAlarm>, IAlarmContainer
        {
            private ZenonDataModelStatic model;

            public AlarmContainer(ZenonDataModelStatic model)
            {
                this.model = model;
            }

            unsafe virtual public void Add(CAlarm* pcAlarm, int cookie)
            {
                Add(new ZenonAlarm(model, pcAlarm, cookie));
            }
        }

        private class EventContainer : List<ZenonEvent>, IEventContainer
        {
            private ZenonDataModelStatic model;

            public EventContainer(ZenonDataModelStatic model)
            {
                this.model = model;
            }

            unsafe virtual public void Add(CEintrag* pcEintrag, int cookie)
            {
                Add(new ZenonEvent(model, pcEintrag, cookie));
            }
        }

        /// <summary>
        /// Swaps the native pointer and refills every container from it; the project name and write
        /// flag stay as they were.
        /// </summary>
        unsafe internal void Reload(CProjektRT* pNativeProject)
        {
            this.m_pNativeProject = pNativeProject;

            LoadProjectData();
        }

        unsafe internal CProjektRT* NativeProjectPtr
        {
            get
            {
                return this.m_pNativeProject;
            }
        }


        internal Boolean IsWriteAccessEnabled
        {
            get
            {
                return enableWriteAccess;
            }
        }

        internal String ProjectName
        {
            get
            {
                return projectName;
            }
        }

        internal VariableDictionary Variables
        {
            get
            {
                return variables;
            }
        }

        /// <summary>
        /// Both equipment properties return the container's inner dictionaries, which
        /// LoadProjectData clears in place.
        /// </summary>
        internal EquipmentModelDictionary EquipmentModels
        {
            get
            {
                return equipmentModel.EquipmentModels;
            }
        }

        internal EquipmentGroupDictionary EquipmentGroups
        {
            get
            {
                return equipmentModel.EquipmentGroups;
            }
        }

        internal AlarmGroupDictionary AlarmGroups
        {
            get
            {
                return alarmGroups;
            }
        }

        internal AlarmClassDictionary AlarmClasses
        {
            get
            {
                return alarmClasses;
            }
        }

        internal ArchiveDictionary Archives
        {
            get
            {
                return archives;
            }
        }

        /// <summary>
        /// The cookie goes to the native loader. The list is built anew on each call and returned
        /// as an in-memory queryable.
        /// </summary>
        unsafe internal IQueryable<ZenonAlarm> GetAlarms(int cookie)
        {
            AlarmContainer alarms = new AlarmContainer(this);
            ZenonInterop.AlarmsGet(m_pNativeProject, cookie, alarms);

            return alarms.AsQueryable<ZenonAlarm>();
        }

        /// <summary>
        /// Same pattern as GetAlarms, applied to events.
        /// </summary>
        unsafe internal IQueryable<ZenonEvent> GetEvents(int cookie)
        {
            EventContainer events = new EventContainer(this);
            ZenonInterop.EventsGet(m_pNativeProject, cookie, events);

            return events.AsQueryable<ZenonEvent>();
        }

        #region Dispose pattern
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool tryManaged)
        {
            if (tryManaged)
            {
                DisposeManaged();
            }
            else
            {
                DisposeUnmanaged();
            }
        }
        private void DisposeManaged()
        {
            DisposeUnmanaged();
        }
        private void DisposeUnmanaged()
        {
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}

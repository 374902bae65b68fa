/*
 * Forwards the service's calls to HostRuntime, which holds the projects and their variables,
 * groups, archives, alarms, events and connections. Each method that takes a project pointer first
 * maps it to its RtProject with HostRuntime.Find; when there is none it gives an empty result,
 * false or null. Runtime lists are read under HostRuntime.Sync. Static lists are copied by
 * Snapshot so the containers are filled after the lock is released, while archive values, alarms
 * and events reach their containers with the lock held. AlarmAcknowledge writes a new cookie from
 * NextCookie into the alarm, the field AlarmsGet compares with a client's cookie.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ATL;
using RuntimeStandIn;

namespace Everywhere.Service.Interop
{
    /// <summary>
    /// The service's thin layer over the host runtime. Native handles returned here are borrowed
    /// from the runtime's objects: read them, never Release them.
    /// </summary>
    internal static unsafe class ZenonInterop
    {
        public static void CreateInstance()
        {
            // Only logs; it sets up no state.
            HostRuntime.Log(LogLevel.Debug, "Everywhere interop created.");
        }

        #region Log
        public static void LogMessage(LogLevel level, string message)
        {
            HostRuntime.Log(level, message);
        }

        public static void LogMessage(LogLevel level, string message, string requestBody, string responseBody)
        {
            // The level is checked once, so a disabled level logs neither the message nor the
            // bodies. Null or empty bodies are left out, and each body goes on its own line.
            if (!IsLogLevelEnabled(level))
            {
                return;
            }
            HostRuntime.Log(level, message);
            if (!string.IsNullOrEmpty(requestBody))
            {
                HostRuntime.Log(level, "Request body: " + requestBody);
            }
            if (!string.IsNullOrEmpty(responseBody))
            {
                HostRuntime.Log(level, "Response body: " + responseBody);
            }
        }

        public static bool IsLogLevelEnabled(LogLevel level)
        {
            // Levels and mask are bit flags: a level is enabled when it shares any bit with
            // LogMask. A mask of 6 therefore enables levels 2 and 4 but not 1.
            return ((int)level & HostRuntime.LogMask) != 0;
        }

        public static bool IsInMainThread()
        {
            return HostRuntime.IsMainThread;
        }
        #endregion Log

        #region Projects
        public static int ProjectCount()
        {
            // The count can change once the lock is released, so an index taken from it may
            // already be out of range; ProjectGet then gives null.
            lock (HostRuntime.Sync)
            {
                return HostRuntime.Projects.Count;
            }
        }

        public static CProjektRT* ProjectGet(int index)
        {
            lock (HostRuntime.Sync)
            {
                return index >= 0 && index < HostRuntime.Projects.Count ? HostRuntime.Projects[index].P : null;
            }
        }

        public static string ProjectGetName(CProjektRT* project)
        {
            RtProject p = HostRuntime.Find(project);
            // The pointer is only read once Find has matched it to a known project; an unknown
            // pointer gives null.
            return p == null ? null : Module1.Str(project->Name);
        }

        public static CProjektRT* ProjectGetByName(string name)
        {
            RtProject p = HostRuntime.Find(name);
            return p == null ? null : p.P;
        }

        public static bool UserCheckPassword(CProjektRT* project, string userId, ushort* password)
        {
            RtProject p = HostRuntime.Find(project);
            string pw;
            // A missing project, user id or password gives false. The password is read as a
            // zero-terminated 16-bit string and must equal the stored one character for character.
            if (p == null || userId == null || password == null)
            {
                return false;
            }
            lock (HostRuntime.Sync)
            {
                return p.Users.TryGetValue(userId, out pw) && pw == new string((char*)password);
            }
        }
        #endregion Projects

        #region Static project data
        public static void VariablesGet(CProjektRT* project, IVariableContainer container)
        {
            // Snapshot copies the list, so Add runs outside the lock, receiving each variable's
            // pointer and its Groups string.
            foreach (RtVariable v in Snapshot(project, p => p.Variables))
            {
                container.Add(v.P, v.Groups);
            }
        }

        public static NativeHandle VariableGetIdentification(CVariableRT* variable)
        {
            // There is no project lookup and no lock: the caller's variable pointer is read as
            // given.
            return variable->m_pcVariable->Identification;
        }

        public static void VariableGetRange(CVariableRT* variable, out double minimum, out double maximum)
        {
            minimum = variable->m_pcVariable->Minimum;
            maximum = variable->m_pcVariable->Maximum;
        }

        public static void EquipmentModelGet(CProjektRT* project, IEquipmentModelContainer container)
        {
            foreach (RtGroup model in Snapshot(project, p => p.Models))
            {
                IEquipmentGroupList m = container.AddModel((CSystemModel*)model.P);
                // Each model is added first, then its whole group tree below it.
                AddGroups(container, m, null, model);
            }
        }

        /// <summary>
        /// Walks the tree depth first. A child is registered and attached to its parent, or to the
        /// model when parent is null, and then its own children follow. For model M with group A
        /// holding B, A is attached to M and B to A.
        /// </summary>
        static void AddGroups(IEquipmentModelContainer container, IEquipmentGroupList model, IEquipmentGroupList parent, RtGroup node)
        {
            foreach (RtGroup child in node.Children)
            {
                IEquipmentGroupList g = container.AddGroup(model, parent, (CSystemModelGroup*)child.P);
                (parent ?? model).AddChildGroup(g);
                AddGroups(container, model, g, child);
            }
        }

        public static void AlarmGroupsGet(CProjektRT* project, IAlarmGroupClassContainer container)
        {
            // Each key is the native group pointer, and each value is the equipment group string
            // for it.
            foreach (KeyValuePair<IntPtr, string> g in Snapshot(project, p => p.AlarmGroups))
            {
                container.Add((CGruppe*)g.Key, g.Value);
            }
        }

        public static void AlarmClassesGet(CProjektRT* project, IAlarmGroupClassContainer container)
        {
            // Uses the same container interface as for alarm groups; only the runtime list read
            // differs.
            foreach (KeyValuePair<IntPtr, string> g in Snapshot(project, p => p.AlarmClasses))
            {
                container.Add((CGruppe*)g.Key, g.Value);
            }
        }

        public static void ArchivesGet(CProjektRT* project, IArchiveContainer container)
        {
            foreach (RtArchive a in Snapshot(project, p => p.Archives))
            {
                // Only id and name are passed; the values are read later through ArchiveValuesGet.
                container.Add(a.Id, a.Name);
            }
        }

        public static void ArchiveValuesGet(CProjektRT* project, string archiveId, long from, long to, IArchiveValueContainer container)
        {
            RtProject p = HostRuntime.Find(project);
            RtArchive a;
            RtVariable variable;
            if (p == null)
            {
                return;
            }
            lock (HostRuntime.Sync)
            {
                // With duplicate ids, the first archive with this id is used; an unknown id adds
                // nothing.
                a = p.Archives.FirstOrDefault(x => x.Id == archiveId);
                if (a == null)
                {
                    return;
                }
                foreach (RtArchiveValue v in a.Values)
                {
                    // Both ends are included, and Add runs while the lock is held. For timestamps
                    // 5, 9 and 12 and a range of 6 to 12, the values at 9 and 12 are added.
                    if (from <= v.Timestamp && v.Timestamp <= to)
                    {
                        variable = p.Variable(v.VariableId);
                        // A value whose variable the project does not know gets an empty name and
                        // HostRuntime.TypeString.
                        container.Add(v.VariableId, variable == null ? "" : variable.Name, v.Timestamp, v.Status,
                            v.Value, variable == null ? HostRuntime.TypeString : variable.Type);
                    }
                }
            }
        }

        /// <summary>A copy of one of the project's lists, taken under the runtime's lock.</summary>
        static List<T> Snapshot<T>(CProjektRT* project, Func<RtProject, List<T>> list)
        {
            RtProject p = HostRuntime.Find(project);
            // An unknown project gives an empty list. The copy holds the same items, so only
            // additions to or removals from the runtime list after the lock is released are
            // missing from it.
            if (p == null)
            {
                return new List<T>();
            }
            lock (HostRuntime.Sync)
            {
                return new List<T>(list(p));
            }
        }
        #endregion Static project data

        #region Alarms and events
        /// <summary>
        /// Cookie 0 gives all; otherwise the entries changed after the cookie (wrap-safe). The
        /// container copies each entry under the runtime's lock, before an acknowledge can free
        /// its strings.
        /// </summary>
        public static void AlarmsGet(CProjektRT* project, int cookie, IAlarmContainer container)
        {
            RtProject p = HostRuntime.Find(project);
            if (p == null)
            {
                return;
            }
            lock (HostRuntime.Sync)
            {
                foreach (IntPtr a in p.Alarms)
                {
                    // In the default unchecked context the int difference wraps, so the test holds
                    // across overflow. For a client cookie of int.MaxValue, an entry cookie of
                    // int.MinValue gives a difference of 1 and counts as newer. An entry whose
                    // cookie equals the client's is left out.
                    if (cookie == 0 || ((CAlarm*)a)->Cookie - cookie > 0)
                    {
                        container.Add((CAlarm*)a, p.Counter);
                    }
                }
            }
        }

        public static void EventsGet(CProjektRT* project, int cookie, IEventContainer container)
        {
            RtProject p = HostRuntime.Find(project);
            if (p == null)
            {
                return;
            }
            lock (HostRuntime.Sync)
            {
                foreach (IntPtr e in p.Events)
                {
                    // Events are selected by their cookie in the same way as alarms.
                    if (cookie == 0 || ((CEintrag*)e)->Cookie - cookie > 0)
                    {
                        container.Add((CEintrag*)e, p.Counter);
                    }
                }
            }
        }

        public static bool AlarmAcknowledge(CProjektRT* project, uint id, uint timeReceivedSeconds, bool acknowledge,
            string comment, string user, string computerName)
        {
            RtProject p = HostRuntime.Find(project);
            if (p == null)
            {
                return false;
            }
            lock (HostRuntime.Sync)
            {
                foreach (IntPtr x in p.Alarms)
                {
                    CAlarm* a = (CAlarm*)x;
                    // An alarm is matched by id and by TimeReceived divided by 1000 and truncated;
                    // a TimeReceived of 1234567 matches 1234. Only the first match is changed.
                    if ((uint)a->Id != id || (uint)(a->TimeReceived / 1000) != timeReceivedSeconds)
                    {
                        continue;
                    }
                    // acknowledge false leaves the acknowledge time, user and computer as they
                    // were, and a null comment keeps the stored one.
                    if (acknowledge)
                    {
                        *Module1.At<long>(a, CAlarm.oAcknowledged) = HostRuntime.Now;
                        Module1.Set(Module1.H(a, CAlarm.oUser), user);
                        Module1.Set(Module1.H(a, CAlarm.oComputer), computerName);
                    }
                    if (comment != null)
                    {
                        Module1.Set(Module1.H(a, CAlarm.oComment), comment);
                    }
                    *Module1.At<int>(a, CAlarm.oCookie) = p.NextCookie();
                    return true;
                }
            }
            return false;
        }
        #endregion Alarms and events

        #region Values and connections
        public static bool PokeValue(CVariableRT* variable, string value, string user)
        {
            // There is no project lookup or lock here. A refused write is still logged with "
            // refused" appended, and reported by the return value.
            bool ok = HostRuntime.SetValue(variable, value);
            HostRuntime.Log(LogLevel.Debug, "Write " + Module1.Str(variable->m_pcVariable->Identification) + " = " + value + " by " + user + (ok ? "" : " refused"));
            return ok;
        }

        public static CVerbindung* ProjectAddVerbindung(CProjektRT* project, string name, IntPtr callbackParam)
        {
            RtProject p = HostRuntime.Find(project);
            RtConnection c;
            if (p == null)
            {
                return null;
            }
            lock (HostRuntime.Sync)
            {
                // Gets or creates by name: a second call with a known name returns the existing
                // connection and ignores its callbackParam.
                if (!p.Connections.TryGetValue(name, out c))
                {
                    // The connection's memory comes from the project's Alloc, and
                    // ProjectRemoveVerbindung frees it with FreeNow.
                    c = new RtConnection { Name = name, P = (CVerbindung*)p.Alloc(sizeof(CVerbindung), CVerbindung.Handles) };
                    *Module1.At<IntPtr>(c.P, CVerbindung.oParam) = callbackParam;
                    p.Connections.Add(name, c);
                }
                return c.P;
            }
        }

        public static void ProjectRemoveVerbindung(CProjektRT* project, string name)
        {
            RtProject p = HostRuntime.Find(project);
            RtConnection c;
            if (p == null)
            {
                return;
            }
            lock (HostRuntime.Sync)
            {
                if (p.Connections.TryGetValue(name, out c))
                {
                    // The name is removed from the map before the memory is freed; an unknown name
                    // changes nothing.
                    p.Connections.Remove(name);
                    p.FreeNow(c.P);
                }
            }
        }

        public static void VerbindungAddVariable(CVerbindung* connection, CVariableRT* variable)
        {
            string value;
            long time, status;
            IntPtr param;
            RtConnection c;
            lock (HostRuntime.Sync)
            {
                // A connection pointer with no owner is ignored.
                if (HostRuntime.Owner(connection, out c) == null)
                {
                    return;
                }
                c.Variables.Add((IntPtr)variable);
                value = Module1.Str(variable->Value);
                time = variable->Timestamp;
                status = variable->Status;
                param = connection->CallbackParam;
            }
            // Notify runs after the lock is released, with the value, timestamp and status copied
            // while it was held, so the new subscriber gets the current value at once.
            HostRuntime.Notify(param, variable, value, time, status);
        }

        public static void VerbindungRemoveVariable(CVerbindung* connection, CVariableRT* variable)
        {
            RtConnection c;
            lock (HostRuntime.Sync)
            {
                // A connection pointer with no owner is ignored.
                if (HostRuntime.Owner(connection, out c) != null)
                {
                    c.Variables.Remove((IntPtr)variable);
                }
            }
        }
        #endregion Values and connections
    }
}

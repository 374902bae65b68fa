/*
 * Keeps one session's subscriptions to runtime variables and the stamps that tell which values
 * changed. AddOnlineVariable registers a variable on a native connection that is created on first
 * use and named from the session id. The runtime then calls OnVariableValueChanged, which stores
 * the value and stamps it with the next update cookie. UpdatedOnlineVariables returns copies of
 * the entries stamped after a given cookie, using wrapping int arithmetic. Reload rebinds the
 * subscriptions to a new static model, and Dispose removes the connection and frees the handle.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using System.Data.Services;

using Everywhere.Service.Service;
using Everywhere.Service.Interop;

namespace Everywhere.Service.Data
{
    public class ZenonDataModelSessionSpecific : IDisposable
    {
        ZenonDataServiceSession session;

        OnlineVariableDictionary onlineVariables;

        ZenonDataModelStatic staticModel;

        /// <summary>
        /// Normal GCHandle on this object. Its IntPtr is given to the native connection as the
        /// callback parameter, and it keeps the object alive until DisposeManaged frees it.
        /// </summary>
        GCHandle gchParam;

        /// <summary>
        /// Null until the first subscription; set back to null by Reload and by DisposeManaged.
        /// </summary>
        unsafe CVerbindung* m_pNativeVerbindung;

        /// <summary>
        /// Counter stamped onto changed entries. Zero is reserved, because UpdatedOnlineVariables
        /// treats a cookie of 0 as a request for every entry.
        /// </summary>
        int updateCookie;

        /// <summary>
        /// Advances the counter, which wraps past int.MaxValue in the default unchecked context. At
        /// each quarter point of the int range it raises stored stamps older than a floor about a
        /// quarter ring back. This stops old stamps from drifting far enough behind to flip the
        /// sign of the differences in UpdatedOnlineVariables. For example, on reaching 1073741823
        /// (int.MaxValue / 2), every stamp older than 1 becomes 1. Its one caller,
        /// OnVariableValueChanged, already holds the lock.
        /// </summary>
        private int IncrementUpdateCookie()
        {
            updateCookie++;

            // When the counter wraps to 0 it moves on to 1, so 0 stays reserved, and stamps older
            // than int.MinValue / 2 are pulled up to that value.
            if (updateCookie == 0)
            {
                updateCookie = 1;

                IncrementStoredUpdateCookies(int.MinValue / 2);
            }
            else if (updateCookie == (int.MaxValue / 2))
            {
                IncrementStoredUpdateCookies(1);
            }
            else if (updateCookie == int.MaxValue)
            {
                IncrementStoredUpdateCookies(int.MaxValue / 2);
            }
            else if (updateCookie == (int.MinValue / 2))
            {
                IncrementStoredUpdateCookies(int.MaxValue);
            }

            return updateCookie;
        }

        /// <summary>
        /// Opens no native connection; that waits for the first AddOnlineVariable. The counter
        /// starts at -10, so the first change is stamped -9.
        /// </summary>
        internal ZenonDataModelSessionSpecific(ZenonDataServiceSession session, ZenonDataModelStatic model)
        {
            this.session = session;

            this.updateCookie = -10;

            staticModel = model;

            onlineVariables = new OnlineVariableDictionary();

            gchParam = GCHandle.Alloc(this);
        }

        #region Dispose pattern
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        unsafe protected virtual void Dispose(bool tryManaged)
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
        /// <summary>
        /// Removes the connection by the same "EVERYWHERE_V:" + sessionId name that AddToVerbindung
        /// created it under, so the two strings must stay identical. Free clears the handle, so
        /// IsAllocated makes a second Dispose skip it.
        /// </summary>
        unsafe void DisposeManaged()
        {
            if (m_pNativeVerbindung != null)
            {
                String verbindungName = "EVERYWHERE_V:" + session.sessionId;

                ZenonInterop.ProjectRemoveVerbindung(staticModel.NativeProjectPtr, verbindungName);

                m_pNativeVerbindung = null;
            }

            if (gchParam.IsAllocated)
            {
                gchParam.Free();
            }

            DisposeUnmanaged();
        }
        void DisposeUnmanaged()
        {
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        internal ZenonDataModelStatic StaticModel
        {
            get { return staticModel; }
        }

        internal int UpdateCookie
        {
            get
            {
                return updateCookie;
            }
        }

        /// <summary>
        /// Raises every stored stamp that is older than minCookie, compared by wrapping difference,
        /// to minCookie. It takes no lock itself.
        /// </summary>
        internal void IncrementStoredUpdateCookies(int minCookie)
        {
            foreach (ZenonOnlineVariable o in onlineVariables.Values)
            {
                if ((o.cookie - minCookie) < 0)
                {
                    o.cookie = minCookie;
                }
            }
        }

        /// <summary>
        /// Returns copies of the entries whose stamp is newer than cookie by wrapping difference,
        /// or of every entry when cookie is 0; each copy carries the current counter as its cookie.
        /// For example, with cookie 5, an entry stamped 7 gives 7 - 5 = 2 and is returned, while
        /// one stamped 5 is not. Entries that never changed keep stamp 0, so a cookie of -9 returns
        /// them.
        /// </summary>
        internal List<ZenonOnlineVariable> UpdatedOnlineVariables(int cookie)
        {
            List<ZenonOnlineVariable> callbackVariables = new List<ZenonOnlineVariable>();

            lock (this)
            {
                foreach (ZenonOnlineVariable o in onlineVariables.Values)
                {
                    if ((o.cookie - cookie) > 0 || (cookie == 0))
                    {
                        ZenonOnlineVariable copy = new ZenonOnlineVariable(o);

                        copy.cookie = updateCookie;

                        callbackVariables.Add(copy);
                    }
                }
            }

            return callbackVariables;
        }

        /// <summary>
        /// Subscribes a variable: it joins the session's runtime connection, made on first use,
        /// and the runtime reports its value through OnVariableValueChanged.
        /// </summary>
        unsafe internal void AddOnlineVariable(ZenonVariable var)
        {
            session.Validate();

            AddToVerbindung(var);
        }

        /// <summary>
        /// A duplicate id returns before the connection is touched, so each variable is registered
        /// once. The dictionary entry is added under the lock, and the native add runs after the
        /// lock is released. A new entry has a null value and stamp 0 until the runtime reports a
        /// change.
        /// </summary>
        unsafe private void AddToVerbindung(ZenonVariable var)
        {
            lock (this)
            {
                if (onlineVariables.ContainsKey(var.Id))
                {
                    return;
                }

                // Created lazily, once per native project; because Reload nulls the pointer, the
                // next add opens a connection on the new project.
                if (m_pNativeVerbindung == null)
                {
                    m_pNativeVerbindung = ZenonInterop.ProjectAddVerbindung(staticModel.NativeProjectPtr,
                        "EVERYWHERE_V:" + session.sessionId, GCHandle.ToIntPtr(gchParam));
                }

                onlineVariables.Add(var.Id, new ZenonOnlineVariable(var));
            }

            ZenonInterop.VerbindungAddVariable(m_pNativeVerbindung, var.NativeVariablePtr);
        }

        /// <summary>
        /// Called by the runtime, through gchParam, when a variable of the session's connection
        /// changes; the entry is stamped so that UpdatedOnlineVariables reports it.
        /// </summary>
        unsafe internal void OnVariableValueChanged(CVariableRT* pcVariable, String value, long timestamp, long status)
        {
            lock (this)
            {
                ZenonOnlineVariable o;

                // Changes for ids that are no longer subscribed are ignored.
                if (onlineVariables.TryGetValue(pcVariable->AID, out o))
                {
                    o.value = value;
                    o.timestamp = timestamp;
                    o.status = status;
                    o.cookie = IncrementUpdateCookie();
                }
            }
        }

        /// <summary>
        /// Binds the subscriptions to the reloaded variables of the same id and to a connection of
        /// the reloaded project; those whose variable is gone are dropped.
        /// </summary>
        unsafe internal void Reload(ZenonDataModelStatic model)
        {
            OnlineVariableDictionary subscribed;

            lock (this)
            {
                staticModel = model;
                // The old connection went with the old native project.
                m_pNativeVerbindung = null;
                // The snapshot copies only the pairs; the old entries and their values and stamps
                // are dropped, and AddToVerbindung builds fresh ones, so rebound variables start
                // again with a null value and stamp 0.
                subscribed = new OnlineVariableDictionary(onlineVariables);
                onlineVariables.Clear();
            }

            foreach (int id in subscribed.Keys)
            {
                ZenonVariable var;

                if (model.Variables.TryGetValue(id, out var))
                {
                    // Each call takes the lock again and opens the new connection on first use.
                    AddToVerbindung(var);
                }
            }
        }

        /// <summary>
        /// Looks the entry up by the id of var's variable. The native removal and the log happen
        /// only when an entry was actually removed, so a repeated call does nothing.
        /// </summary>
        unsafe internal void RemoveOnlineVariable(ZenonOnlineVariable var)
        {
            bool removed;

            lock (this)
            {
                removed = onlineVariables.Remove(var.variable.Id);
            }

            if (removed)
            {
                ZenonInterop.VerbindungRemoveVariable(m_pNativeVerbindung, var.variable.NativeVariablePtr);

                IDisposable d = var as IDisposable;
                if (d != null)
                {
                    d.Dispose();
                }

                if (ZenonInterop.IsLogLevelEnabled(LogLevel.Success))
                {
                    ZenonInterop.LogMessage(LogLevel.Success, 
                        "Online variable '"
                        + var.variable.Id
                        + "' removed. Project='"
                        + staticModel.ProjectName
                        + "', User='"
                        + session.userId
                        + "', DeviceId='"
                        + session.deviceId
                        + "' ("
                        + session.sessionId
                        + ")");
                }
            }
        }

        /// <summary>
        /// Writes through the native variable as the session's user. A false result is logged when
        /// the Failed level is on and then raises a DataServiceException; a success is logged at
        /// the Success level.
        /// </summary>
        unsafe internal void SetVariableValue(ZenonVariable var, String value)
        {
            session.Validate();

            if (!ZenonInterop.PokeValue(var.NativeVariablePtr, value, session.userId))
            {
                if (ZenonInterop.IsLogLevelEnabled(LogLevel.Failed))
                {
                    ZenonInterop.LogMessage(LogLevel.Failed,
                        "Variable '"
                        + var.Name
                        + "' value '"
                        + value
                        + " 'could not be written. Project='"
                        + staticModel.ProjectName
                        + "', User='"
                        + session.userId
                        + "', DeviceId='"
                        + session.deviceId
                        + "' ("
                        + session.sessionId
                        + ")");
                }

                throw new DataServiceException("Error writing variable.");
            }
            else
            {
                if (ZenonInterop.IsLogLevelEnabled(LogLevel.Success))
                {
                    ZenonInterop.LogMessage(LogLevel.Success,
                        "Variable '"
                        + var.Name
                        + "' value '"
                        + value
                        + "' written. Project='"
                        + staticModel.ProjectName
                        + "', User='"
                        + session.userId
                        + "', DeviceId='"
                        + session.deviceId
                        + "' ("
                        + session.sessionId
                        + ")");
                }
            }
        }

        /// <summary>
        /// One native call both acknowledges, when acknowledge is true, and sets a comment, when
        /// comment is non-null. On failure the log names each requested part before a
        /// DataServiceException is thrown. The time passed is TimeReceived divided by 1000 and cast
        /// to uint, so 5000 becomes 5.
        /// </summary>
        unsafe internal void AcknowledgeAlarm(ZenonAlarm alarm, bool acknowledge, String comment)
        {
            session.Validate();

            if (!ZenonInterop.AlarmAcknowledge(staticModel.NativeProjectPtr,
                                               (uint)alarm.Id,
                                               (uint)(alarm.TimeReceived / 1000),
                                               acknowledge,
                                               comment,
                                               session.userId,
                                               "Everywhere"))
            {
                if (ZenonInterop.IsLogLevelEnabled(LogLevel.Failed))
                {
                    if (acknowledge)
                    {
                        ZenonInterop.LogMessage(LogLevel.Failed,
                            "Acknowledging alarm failed ("
                            + alarm.Variable.Name
                            + ", "
                            + alarm.Id
                            + ", "
                            + alarm.TimeReceived
                            + "). Project='"
                            + staticModel.ProjectName
                            + "', User='"
                            + session.userId
                            + "', DeviceId='"
                            + session.deviceId
                            + "' ("
                            + session.sessionId
                            + ")");
                    }

                    if (comment != null)
                    {
                        ZenonInterop.LogMessage(LogLevel.Failed,
                            "Setting alarm comment failed ("
                            + alarm.Variable.Name
                            + ", "
                            + alarm.Id
                            + ", "
                            + alarm.TimeReceived
                            + "). Project='"
                            + staticModel.ProjectName
                            + "', User='"
                            + session.userId
                            + "', DeviceId='"
                            + session.deviceId
                            + "' ("
                            + session.sessionId
                            + ")");
                    }
                }

                throw new DataServiceException("Acknowledging alarm / setting alarm comment failed.");
            }
            else
            {
                if (ZenonInterop.IsLogLevelEnabled(LogLevel.Success))
                {
                    if (acknowledge)
                    {
                        ZenonInterop.LogMessage(LogLevel.Success,
                            "Alarm ("
                            + alarm.Variable.Name
                            + ", "
                            + alarm.Id
                            + ", "
                            + alarm.TimeReceived
                            + ") acknowledged. Project='"
                            + staticModel.ProjectName
                            + "', User='"
                            + session.userId
                            + "', DeviceId='"
                            + session.deviceId
                            + "' ("
                            + session.sessionId
                            + ")");
                    }

                    if (comment != null)
                    {
                        ZenonInterop.LogMessage(LogLevel.Success,
                            "Set comment '"
                            + comment
                            + "'for alarm ("
                            + alarm.Variable.Name
                            + ", "
                            + alarm.Id
                            + ", "
                            + alarm.TimeReceived
                            + "). Project='"
                            + staticModel.ProjectName
                            + "', User='"
                            + session.userId
                            + "', DeviceId='"
                            + session.deviceId
                            + "' ("
                            + session.sessionId
                            + ")");

                    }
                }
            }
        }

        internal ZenonDataServiceSession Session
        {
            get
            {
                return session;
            }
        }

        /// <summary>
        /// The live dictionary, not a copy; the online-variable provider locks on this model while
        /// it reads it.
        /// </summary>
        internal OnlineVariableDictionary OnlineVariableMap
        {
            get
            {
                return onlineVariables;
            }
        }

        /// <summary>
        /// Reads through staticModel, so after Reload it returns the new model's variables.
        /// </summary>
        internal VariableDictionary VariableMap
        {
            get
            {
                return staticModel.Variables;
            }
        }
    }

    /// <summary>
    /// The copy constructor copies the key/value pairs only; the ZenonOnlineVariable objects are
    /// shared, not cloned.
    /// </summary>
    class OnlineVariableDictionary : Dictionary<int, ZenonOnlineVariable>
    {
        public OnlineVariableDictionary()
        {
        }

        public OnlineVariableDictionary(OnlineVariableDictionary src)
            : base(src)
        {
        }
    }
}

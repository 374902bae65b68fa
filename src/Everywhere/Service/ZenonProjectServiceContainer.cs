/*
 * One project's data service. It builds the project's static data model from the native project,
 * opens a host for ZenonDataService under serviceName/projectName with a credential validator
 * bound to itself, and keeps the sessions that validator creates. Sessions sit in a SessionMap
 * guarded by the container's own monitor. Reload pushes a new native project into the static model
 * and then into each session's model. ZenonServiceContainer drives the removal of expired sessions
 * in two steps: first check, then remove.
 */
namespace Everywhere.Service
{
    using CDDataService.Host;
    using Everywhere.Service.Data;
    using Everywhere.Service.Interop;
    using Everywhere.Service.Service;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Security.Cryptography;

    public class ZenonProjectServiceContainer : IDisposable
    {
        #region Attributes
        // Host for data service
        private ServiceHost host;
        private ZenonDataModelStatic model;
        private SessionMap sessions = new SessionMap();
        #endregion Attributes

        #region Properties
        internal String ProjectName { get { return model.ProjectName; } }
        #endregion Properties

        #region Constructor/Destructor
        internal unsafe ZenonProjectServiceContainer(
            string serviceName,
            ushort portHttps,
            RSACryptoServiceProvider privateKeyProvider,
            String projectName,
            CProjektRT* pcNativeProject,
            Boolean bEnableWriteAccess)
        {
            // Assigned before the host is created, so requests reaching the validator find the
            // model in place.
            model = new ZenonDataModelStatic(pcNativeProject, bEnableWriteAccess);

            // Create Host
            host = new ServiceHost(typeof(ZenonDataService), portHttps, serviceName + "/" + projectName,
                new ZenonCredentialValidator(this, privateKeyProvider));
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(Boolean disposing)
        {
            // Order matters: the host goes first so requests stop, then the sessions, and the
            // static model last because the sessions were built from it.
            if (disposing)
            {
                // Host and all services will be closed and destroyed
                if (host != null)
                {
                    host.Dispose();
                    host = null;
                }

                foreach (var session in sessions.Values)
                {
                    session.Dispose();
                }

                sessions.Clear();

                if (model != null)
                {
                    model.Dispose();
                    model = null;
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion Constructor/Destructor

        #region PublicMethods
        unsafe internal void Reload(CProjektRT* pcNativeProject)
        {
            // Reloads the static model first and then each session's model from it, so no session
            // reloads from the old static data.
            model.Reload(pcNativeProject);
            foreach (var serviceSession in sessions.Values) // should never throw an exception !!!
            {
                serviceSession.model.Reload(model);
            }
        }

        unsafe internal ZenonDataServiceSession CreateSession(String sessionid, ushort* szPassword)
        {
            ZenonDataServiceSession serviceSession = null;
            // We are not really using concurrent dictionary which provides locks and atomic types.
            // Because we add items very hardly seldom it is not necessary.
            // We protect this nevertheless
            lock (this)
            {
                // Add throws ArgumentException if a session with the same id is already in the
                // map.
                serviceSession = new ZenonDataServiceSession(sessionid, szPassword, this.model);
                sessions.Add(serviceSession.sessionId, serviceSession);
            }
            return serviceSession;
        }

        internal ZenonDataServiceSession GetSession(String sessionid)
        {
            // We are not really using concurrent dictionary which provides locks and atomic types.
            // Because we add items very hardly seldom it is not necessary.
            // We protect this nevertheless
            lock (this)
            {
                ZenonDataServiceSession serviceSession;
                // An unknown id yields null, which Validate takes as the cue to create a session.
                if (sessions.TryGetValue(sessionid, out serviceSession))
                {
                    return serviceSession;
                }
                return null;
            }
        }

        /// <summary>
        /// Synchronized locks on this, the same monitor as lock(this) here and
        /// ZenonServiceContainer's lock(projectService), so it cannot run during CreateSession or
        /// GetSession. It stops at the first expired session; e.g. with three sessions where the
        /// second has expired, it returns true after two checks.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal Boolean CheckForExpiredSessions()
        {
            foreach (var session in sessions.Values)
            {
                if (session.Expired)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Takes no lock itself; its only shown caller holds lock(projectService) and the write
        /// lock. Expired sessions are first collected and then removed, because removing from the
        /// dictionary while enumerating Values throws InvalidOperationException.
        /// </summary>
        internal void RemoveExpiredSessions()
        {
            var deleteList = new List<ZenonDataServiceSession>();
            foreach (var session in sessions.Values)
            {
                if (session.Expired)
                {
                    deleteList.Add(session);
                }
            }

            foreach (var session in deleteList)
            {
                sessions.Remove(session.sessionId);
                session.Dispose();
            }
        }
        #endregion PublicMethods

    }
}

/*
 * Process-wide owner of the data services. CreateInstance makes the one instance, which finds a
 * certificate with a private key, hands its public key to ZenonDataServiceParameters, and opens
 * the parameter service and one ZenonProjectServiceContainer per runtime project; FreeInstance
 * disposes it. A ReaderWriterLockSlim keeps data requests, which hold read locks, apart from
 * project reloads and expired-session removal, which take the write lock. A reload spans two
 * calls: OnPreProjectReload takes the write lock, and OnPostProjectReload reloads the project and
 * releases the lock. GetDataModel maps a request's host and session id to that session's model.
 */
namespace Everywhere.Service
{
    using CDDataService.Host;
    using Everywhere.Service.Data;
    using Everywhere.Service.Interop;
    using Everywhere.Service.Service;
    using System;
    using System.Collections.Generic;
    using System.Data.Services;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IdentityModel.Selectors;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Everywhere.Service.Parameters;
    using System.ServiceModel;
    using System.Threading;
    using System.Windows.Forms;


    public partial class ZenonServiceContainer : IDisposable
    {
        #region Attributes
        // singleton instance
        private static ZenonServiceContainer staticInstance = null;

        // We hold services in Dictionary !!! Because we only add items very hardly seldom synchronizing is not critical
        private Dictionary<String, ZenonProjectServiceContainer> projectServices = new Dictionary<string, ZenonProjectServiceContainer>();
        /// <summary>
        /// Readers are data requests; writers are project reloads and the removal of expired
        /// sessions. It is created with default settings, so a thread holding the read lock cannot
        /// also take the write lock.
        /// </summary>
        private ReaderWriterLockSlim dataModelLock = new ReaderWriterLockSlim();

        // Host for parameter service
        private CDDataService.Host.ServiceHost parameterServiceHost;
        // Cryptography object
        private RSACryptoServiceProvider privateKeyProvider;


        /// <summary>
        /// Takes the read lock on construction; Release exits it once, and later calls do nothing,
        /// so disposing after an explicit Release does not exit twice.
        /// </summary>
        private class DataModelReadLock : IDisposable
        {
            private Boolean locked;
            private ReaderWriterLockSlim @lock;

            public DataModelReadLock(ReaderWriterLockSlim dataModelLock)
            {
                this.@lock = dataModelLock;
                dataModelLock.EnterReadLock();
                locked = true;
            }

            public void Release()
            {
                if (locked)
                {
                    @lock.ExitReadLock();
                    locked = false;
                }
            }

            protected virtual void Dispose(Boolean disposing)
            {
                if (disposing)
                {
                    this.Release();
                }
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        #endregion Attributes

        #region Constructor/Destructor

        /// <summary>
        /// Only a call made while no instance exists builds one; later calls are ignored, whatever
        /// their arguments.
        /// </summary>
        public static void CreateInstance(String serviceName, ushort portHttps, String certificateName, Boolean bEnableWriteAccess)
        {
            if (staticInstance == null)
            {
                // If the constructor throws, staticInstance stays null and the exception reaches
                // the caller.
                staticInstance = new ZenonServiceContainer(serviceName, portHttps, certificateName, bEnableWriteAccess);
            }
        }

        public static void FreeInstance()
        {
            // hope this is never called while ConfigurationService::StartServices is running
            if (staticInstance != null)
            {
                staticInstance.Dispose();
                staticInstance = null;
            }
        }

        /// <summary>
        /// Opens the public-key service and one data service for each project of the runtime. On
        /// failure whatever was opened is closed again before the exception goes on.
        /// </summary>
        private unsafe ZenonServiceContainer(String serviceName, ushort portHttps, String certificateName, Boolean bEnableWriteAccess)
        {
            try
            {
                X509Certificate2 certificate = FindCertificate(certificateName);

                // The cast throws InvalidCastException if the certificate's key is not an
                // RSACryptoServiceProvider.
                privateKeyProvider = (RSACryptoServiceProvider)certificate.PrivateKey;
                // The Base64 public key handed to ZenonDataServiceParameters pairs with
                // privateKeyProvider, which each validator uses to decrypt passwords.
                ZenonDataServiceParameters.Initialize(Convert.ToBase64String(certificate.GetPublicKey()));

                // The parameter service gets no credential validator, unlike the project hosts.
                parameterServiceHost = new CDDataService.Host.ServiceHost(typeof(ZenonDataParameterService), portHttps, serviceName, null);

                for (int i = 0; i < ZenonInterop.ProjectCount(); i++)
                {
                    CProjektRT* pcProject = ZenonInterop.ProjectGet(i);
                    String projectName = ZenonInterop.ProjectGetName(pcProject);

                    // Dictionary.Add throws on a duplicate project name, which sends the
                    // constructor into the catch.
                    projectServices.Add(projectName, new ZenonProjectServiceContainer(serviceName, portHttps,
                        privateKeyProvider, projectName, pcProject, bEnableWriteAccess));
                }
            }
            catch
            {
                // Dispose copes with a partly built state: it loops over whichever projects were
                // added and skips null hosts and keys.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The certificate with a private key whose subject name is certificateName, from the
        /// store "My" of the user or else of the machine.
        /// </summary>
        private static X509Certificate2 FindCertificate(String certificateName)
        {
            // The current user's store is searched before the machine's; the first match with a
            // private key wins.
            foreach (StoreLocation location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                X509Store store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    // With validOnly set to false, the search also returns certificates that fail
                    // chain or time validation.
                    foreach (X509Certificate2 certificate in store.Certificates.Find(X509FindType.FindBySubjectName, certificateName, false))
                    {
                        if (certificate.HasPrivateKey)
                        {
                            return certificate;
                        }
                    }
                }
                finally
                {
                    store.Close();
                }
            }
            // Reached when neither store holds a matching certificate with a private key.
            throw new Exception("Certificate '" + certificateName + "' not found.");
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(Boolean disposing)
        {
            // Project containers go first because their validators use privateKeyProvider, which
            // is disposed last.
            if (disposing)
            {
                foreach (var service in projectServices.Values)
                {
                    service.Dispose();
                }

                projectServices.Clear();

                if (parameterServiceHost != null)
                {
                    parameterServiceHost.Dispose();
                    parameterServiceHost = null;
                }

                if (privateKeyProvider != null)
                {
                    privateKeyProvider.Dispose();
                    privateKeyProvider = null;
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
        public static ZenonServiceContainer GetInstance()
        {
            return staticInstance;
        }

        /// <summary>
        /// Returns while still holding the write lock; OnPostProjectReload must follow on the same
        /// thread, because a ReaderWriterLockSlim write lock belongs to the thread that took it.
        /// </summary>
        public void OnPreProjectReload(String projectName)
        {
            Debug.Assert(ZenonInterop.IsInMainThread(), "OnPreReload is expected to be executed from main thread only !!!");
            EnterDataModelWriteLock();
        }

        /// <summary>
        /// Waits until every open read has ended, pumping messages meanwhile.
        /// </summary>
        private void EnterDataModelWriteLock()
        {
            // Tries for 100 ms at a time and pumps the message queue between attempts, so the main
            // thread keeps handling messages while readers finish.
            while (!dataModelLock.TryEnterWriteLock(100))
            {
                Application.DoEvents();
            }
        }


        /// <summary>
        /// Reloads the project's container from the runtime's new project, and always releases
        /// the lock that OnPreProjectReload took.
        /// </summary>
        public unsafe void OnPostProjectReload(String projectName)
        {
            try
            {
                ZenonProjectServiceContainer projectService;

                // An unknown project name reloads nothing, but the finally block still releases
                // the write lock.
                if (projectServices.TryGetValue(projectName, out projectService))
                {
                    // This is the same monitor the project container locks in CreateSession,
                    // GetSession and CheckForExpiredSessions, so sign-in waits during the reload.
                    lock (projectService)
                    {
                        projectService.Reload(ZenonInterop.ProjectGetByName(projectName));
                    }
                }
            }
            finally
            {
                // IsWriteLockHeld is true only for the thread holding the lock, so if
                // OnPreProjectReload was not called on this thread, nothing is exited.
                if (dataModelLock.IsWriteLockHeld)
                {
                    dataModelLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Removes the expired sessions of each project that has some, once the open requests
        /// have ended. New data requests wait for the read lock meanwhile; sign-in waits only while
        /// the sessions are removed under the project container's lock.
        /// </summary>
        public void RemoveExpiredSessions()
        {
            foreach (var projectService in projectServices.Values)
            {
                // This check runs without the write lock, so readers are blocked only when there
                // is something to remove.
                if (projectService.CheckForExpiredSessions())
                {
                    EnterDataModelWriteLock();

                    try
                    {
                        lock (projectService)
                        {
                            projectService.RemoveExpiredSessions();
                        }
                    }
                    finally
                    {
                        // The write lock is exited per project, so data requests can run between
                        // the removals of different projects.
                        dataModelLock.ExitWriteLock();
                    }
                }
            }
        }

        /// <summary>
        /// Each call must be matched by ExitDataModelReadLock on the same thread; a reload or
        /// removal waits for the write lock until it is.
        /// </summary>
        public void EnterDataModelReadLock()
        {
            dataModelLock.EnterReadLock();
        }

        public void ExitDataModelReadLock()
        {
            dataModelLock.ExitReadLock();
        }

        public ZenonDataModelSessionSpecific GetDataModel(ServiceHostBase host, String sessionId)
        {
            // The host's custom validator is the ZenonCredentialValidator built for its project,
            // which leads to the project container holding the session.
            ZenonCredentialValidator credentialValidator = (ZenonCredentialValidator)host.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator;
            // A session removed since the request's sign-in is refused as an expired one.
            ZenonDataServiceSession session = credentialValidator.ProjectServiceContainer.GetSession(sessionId);
            if (session == null)
            {
                // Reported to the client with HTTP status 401.
                throw new DataServiceException(401, "Session has expired.");
            }
            return session.model;
        }
        #endregion PublicMethods
    }
}

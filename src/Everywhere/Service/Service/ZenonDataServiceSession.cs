namespace Everywhere.Service.Service
{
    using System;
    using System.IdentityModel.Tokens;
    using System.Data.Services;
    using Everywhere.Service.Data;
    using Everywhere.Service.Interop;

    /// <summary>
    /// One signed-in client: the session id is the Basic user name "user@device". Once it is
    /// invalidated or idle past TimeoutSeconds it is expired, and the host's next
    /// RemoveExpiredSessions removes it.
    /// </summary>
    internal class ZenonDataServiceSession : IDisposable
    {
        internal static int TimeoutSeconds = 600;

        internal String sessionId;
        internal String deviceId;
        internal String userId;
        internal ZenonDataModelSessionSpecific model;

        private DateTime lastAccess;
        private bool invalidated;

        /// <summary>
        /// The id is split at its last '@'; the password is checked before the session model is
        /// made, so a refused sign-in leaves nothing behind.
        /// </summary>
        internal unsafe ZenonDataServiceSession(string sessionid, ushort* szPassword, ZenonDataModelStatic model)
        {
            int at = sessionid.LastIndexOf('@');

            this.sessionId = sessionid;
            this.userId = at < 0 ? sessionid : sessionid.Substring(0, at);
            this.deviceId = at < 0 ? "" : sessionid.Substring(at + 1);

            if (!ZenonInterop.UserCheckPassword(model.NativeProjectPtr, userId, szPassword))
            {
                throw new SecurityTokenException("Unknown user or wrong password.");
            }

            this.model = new ZenonDataModelSessionSpecific(this, model);
            Touch();
        }

        internal bool Expired
        {
            get { return invalidated || (DateTime.UtcNow - lastAccess).TotalSeconds > TimeoutSeconds; }
        }

        internal unsafe bool CheckPassword(ushort* szPassword)
        {
            return ZenonInterop.UserCheckPassword(model.StaticModel.NativeProjectPtr, userId, szPassword);
        }

        /// <summary>
        /// Called for each accepted request; an invalidated session stays expired.
        /// </summary>
        internal void Touch()
        {
            lastAccess = DateTime.UtcNow;
        }

        internal void Invalidate()
        {
            invalidated = true;
        }

        /// <summary>
        /// Refuses a write on an expired session.
        /// </summary>
        internal void Validate()
        {
            if (Expired)
            {
                throw new DataServiceException(401, "Session has expired.");
            }
        }

        public void Dispose()
        {
            model.Dispose();
        }
    }
}

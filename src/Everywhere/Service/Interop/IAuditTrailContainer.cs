/*
 * Receives audit trail records as CLogRec pointers, each with a cookie.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Everywhere.Service.Interop
{
    internal unsafe interface IAuditTrailContainer
    {
        void Add(CLogRec* pcLogRec, int cookieCurrent);
    }
}

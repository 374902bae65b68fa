/*
 * Receives alarms as native CAlarm pointers, each with a cookie.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Everywhere.Service.Interop
{
    internal unsafe interface IAlarmContainer
    {
        void Add(CAlarm* pcAlarm, int cookieCurrent);
    }
}

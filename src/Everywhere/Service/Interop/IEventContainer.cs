/*
 * Receives events as native CEintrag pointers, each with a cookie.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Everywhere.Service.Interop
{
    internal unsafe interface IEventContainer
    {
        void Add(CEintrag* pcEvent, int cookieCurrent);
    }
}

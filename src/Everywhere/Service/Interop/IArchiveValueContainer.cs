/*
 * Collects archive values: variable id and name, timestamp, status, value text and type.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Everywhere.Service.Interop
{
    internal interface IArchiveValueContainer
    {
        void Add(int variableId, string variableName, long timestamp, long status, string value, int Type);
    }
}

/*
 * Collects archive values in a list and tags each one with the archive identification given at
 * construction, so the six-argument Add takes only the value's own fields. It wraps them in a
 * ZenonArchiveValue unchanged.
 */
using System.Collections.Generic;
using Everywhere.Service.Interop;

namespace Everywhere.Service.Data.Provider
{
    internal class ArchiveValueContainer : List<ZenonArchiveValue>, IArchiveValueContainer
    {
        string archiveIdentification;

        public ArchiveValueContainer(string archiveIdentification)
        {
            this.archiveIdentification = archiveIdentification;
        }

        virtual public void Add(
            int variableId,
            string variableName,
            long timestamp,
            long status, 
            string value, 
            int type)
        {
            Add(new ZenonArchiveValue(archiveIdentification, variableId, variableName, timestamp, status, value, type));
        }
    }
}

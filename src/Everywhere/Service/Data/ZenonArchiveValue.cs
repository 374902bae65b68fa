/*
 * Holds one recorded archive value as a read-only entity: the internal constructor sets all seven
 * fields once, and the public properties only read them. DataServiceKey makes archive id, variable
 * id and timestamp together the key a client addresses one value by. Within one archive, values of
 * one variable are therefore told apart by timestamp alone.
 */
namespace Everywhere.Service.Data
{
    using System;
    using System.Data.Services.Common;

    /// <summary>
    /// One recorded value of an archive; timestamps are milliseconds since 1970 (UTC).
    /// </summary>
    [DataServiceKey("ArchiveIdentification", "VariableId", "Timestamp")]
    public class ZenonArchiveValue
    {
        #region Attributes
        private String archiveIdentification;
        private int variableId;
        private String variableName;
        private long timestamp;
        private long status;
        private String value;
        private int type;
        #endregion Attributes

        #region Properties
        public String ArchiveIdentification { get { return archiveIdentification; } }
        public int VariableId { get { return variableId; } }
        public String VariableName { get { return variableName; } }
        public long Timestamp { get { return timestamp; } }
        public long Status { get { return status; } }
        /// <summary>
        /// Value is held as a string whatever the variable's Type.
        /// </summary>
        public String Value { get { return value; } }
        public int Type { get { return type; } }
        #endregion Properties

        internal ZenonArchiveValue(String archiveIdentification, int variableId, String variableName, long timestamp, long status, String value, int type)
        {
            this.archiveIdentification = archiveIdentification;
            this.variableId = variableId;
            this.variableName = variableName;
            this.timestamp = timestamp;
            this.status = status;
            this.value = value;
            this.type = type;
        }
    }
}

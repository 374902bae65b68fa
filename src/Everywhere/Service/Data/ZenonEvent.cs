/*
 * Read-only entity for one event entry copied out of a native CEintrag. Numbers and times are
 * taken as they are, text buffers become managed strings, and the variable, alarm group and alarm
 * class numbers become the static model's objects. Unlike ZenonAlarm, it carries no cleared,
 * acknowledged or reactivation data.
 */
namespace Everywhere.Service.Data
{
    using Everywhere.Service.Interop;
    using System;
    using System.Data.Services.Common;
    using System.Diagnostics.CodeAnalysis;
    
    /// <summary>
    /// Id with TimeReceived is the key, as for ZenonAlarm.
    /// </summary>
    [DataServiceKey("Id", "TimeReceived")]
    public class ZenonEvent
    {
        #region Attributes
        private int id;
        /// <summary>
        /// The cookie comes from the caller, not from the entry.
        /// </summary>
        private int cookie;
        private long timeReceived;
        private ZenonVariable variable;
        private double value;
        private String text;
        private long variableStatus;
        private String userId;
        private String comment;
        private String computerName;
        private ZenonAlarmGroup alarmGroup;
        private ZenonAlarmClass alarmClass;
        #endregion Attributes

        #region Constructor
        /// <summary>
        /// The pointer is read only during construction and is not kept.
        /// </summary>
        internal unsafe ZenonEvent(ZenonDataModelStatic model, CEintrag* pcEintrag, int cookie)
        {
            this.id = pcEintrag->Id;
            this.cookie = cookie;
            this.timeReceived = pcEintrag->TimeReceived;
            // TryGetValue leaves the field null when the model has no entry for the number, so
            // Variable, AlarmGroup and AlarmClass can be null.
            model.Variables.TryGetValue(pcEintrag->VariableId, out this.variable);
            this.value = pcEintrag->Value;
            this.text = new String(pcEintrag->Text.Data);
            this.variableStatus = pcEintrag->VariableStatus;
            this.userId = new String(pcEintrag->UserId.Data);
            this.comment = new String(pcEintrag->Comment.Data);
            this.computerName = new String(pcEintrag->ComputerName.Data);
            model.AlarmGroups.TryGetValue(pcEintrag->AlarmGroup, out this.alarmGroup);
            model.AlarmClasses.TryGetValue(pcEintrag->AlarmClass, out this.alarmClass);
        }
        #endregion Constructor

        #region Properties

        public int Id { get { return id; } }

        public int Cookie { get { return cookie; } }

        public ZenonVariable Variable { get { return variable; } }

        public String Text { get { return text; } }

        public String Comment { get { return comment; } }

        public String ComputerName { get { return computerName; } }

        public long TimeReceived { get { return timeReceived; } }

        public String UserId { get { return userId; } }

        public ZenonAlarmGroup AlarmGroup { get { return alarmGroup; } }

        public ZenonAlarmClass AlarmClass { get { return alarmClass; } }

        public Double Value { get { return value; } }

        public long VariableStatus { get { return variableStatus; } }

        #endregion Properties

    }

}

/*
 * Read-only entity for one alarm entry. The constructor copies every value out of a native CAlarm,
 * turns its text buffers into managed strings, and turns its variable, alarm group and alarm class
 * numbers into objects of the static model. Nothing keeps the native pointer, so the entity still
 * holds its values after the runtime's alarm changes or goes away. The properties only return the
 * copied fields, except Acknowledged, which is derived from the acknowledge time.
 */
namespace Everywhere.Service.Data
{
    using Everywhere.Service.Interop;
    using System;
    using System.Data.Services.Common;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Id and TimeReceived together form the entity key, so two entries with equal Id but different
    /// receive times are separate entities.
    /// </summary>
    [DataServiceKey("Id", "TimeReceived")]
    public class ZenonAlarm
    {
        #region Attributes
        /// <summary>
        /// Every field here is private with no setter, so values are only ever filled in by the
        /// constructor from the runtime's alarm, never by clients.
        /// </summary>
        private int                 id;
        /// <summary>
        /// Supplied by the caller, not read from the native alarm.
        /// </summary>
        private int                 cookie;
        private long                alarmStatus;
        private long                timeReceived;
        private long                timeCleared;
        private long                timeAcknowledged;
        private ZenonVariable       variable;
        private double              value;
        private String              text;
        private long                variableStatus;
        private String              userId;
        private String              comment;
        private String              computerName;
        private ZenonAlarmGroup     alarmGroup;
        private ZenonAlarmClass     alarmClass;
        private long                reactivateTime;
        private int                 reactivateNumber;
        private long                reactivateStatus;
        private Boolean             deleted;
        #endregion Attributes


        #region Constructor
        /// <summary>
        /// Copies the runtime's alarm; variable, group and class are the static model's objects of
        /// the numbers the alarm holds (null when the model has none).
        /// </summary>
        internal unsafe ZenonAlarm(ZenonDataModelStatic model, CAlarm* pcAlarm, int cookie)
        {
            this.id = pcAlarm->Id;
            this.cookie = cookie;
            this.alarmStatus = pcAlarm->AlarmStatus;
            this.timeReceived = pcAlarm->TimeReceived;
            this.timeCleared = pcAlarm->TimeCleared;
            this.timeAcknowledged = pcAlarm->TimeAcknowledged;
            model.Variables.TryGetValue(pcAlarm->VariableId, out this.variable);
            this.value = pcAlarm->Value;
            // Each text buffer is copied into a new managed string here, so later changes to the
            // native alarm do not show in the entity.
            this.text = new String(pcAlarm->Text.Data);
            this.variableStatus = pcAlarm->VariableStatus;
            this.userId = new String(pcAlarm->UserId.Data);
            this.comment = new String(pcAlarm->Comment.Data);
            this.computerName = new String(pcAlarm->ComputerName.Data);
            // Group and class are looked up in the model's dictionaries, so alarms naming the same
            // number share one ZenonAlarmGroup or ZenonAlarmClass object.
            model.AlarmGroups.TryGetValue(pcAlarm->AlarmGroup, out this.alarmGroup);
            model.AlarmClasses.TryGetValue(pcAlarm->AlarmClass, out this.alarmClass);
            this.reactivateTime = pcAlarm->ReactivateTime;
            this.reactivateNumber = pcAlarm->ReactivateNumber;
            this.reactivateStatus = pcAlarm->ReactivateStatus;
            this.deleted = pcAlarm->Deleted;
        }
        #endregion Constructor

        #region Properties

        public int Id { get { return id; } }

        /// <summary>
        /// Returns the caller-supplied cookie, which is not part of the entity key.
        /// </summary>
        public int Cookie { get { return cookie; } }

        public long AlarmStatus { get { return alarmStatus; } }

        public ZenonVariable Variable { get { return variable; } }

        public String Text { get { return text; } }

        public String Comment { get { return comment; } }

        public String ComputerName { get { return computerName; } }

        public long TimeReceived { get { return timeReceived; } }

        public long TimeCleared { get { return timeCleared; } }

        public long TimeAcknowledged { get { return timeAcknowledged; } }

        public long ReactivateTime { get { return reactivateTime; } }

        public long ReactivateStatus { get { return reactivateStatus; } }

        public int ReactivateNumber { get { return reactivateNumber; } }

        public String UserId { get { return userId; } }

        public ZenonAlarmGroup AlarmGroup { get { return alarmGroup; } }

        public ZenonAlarmClass AlarmClass { get { return alarmClass; } }

        public Double Value { get { return value; } }

        public long VariableStatus { get { return variableStatus; } }

        /// <summary>
        /// Derived: a TimeAcknowledged of 0 reads as not acknowledged and any other value as
        /// acknowledged; e.g. 0 gives false and 5 gives true.
        /// </summary>
        public Boolean Acknowledged { get { return (timeAcknowledged != 0); } }

        /// <summary>
        /// Read-only flag; only the constructor sets it from the runtime's alarm, so clients can only
        /// observe it.
        /// </summary>
        public Boolean Deleted { get { return deleted; }}

        #endregion Properties

    }

}

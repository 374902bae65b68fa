/*
 * Describes a runtime variable and one session's live view of it. ZenonVariable copies the name,
 * identification, resource label, unit and range out of the native variable once, at construction,
 * and keeps the native pointer for subscribing and writing. ZenonOnlineVariable pairs a
 * ZenonVariable with the last value, timestamp, status and update cookie. Both types are keyed by
 * the variable's Id.
 */
using System;
using System.Data.Services.Common;

using Everywhere.Service.Service;
using Everywhere.Service.Interop;
using ATL;

namespace Everywhere.Service.Data
{
    [DataServiceKey("Id")]
    public class ZenonVariable
    {
        /// <summary>
        /// Points into the native project; the session model uses it for subscriptions and writes,
        /// and nothing here frees it.
        /// </summary>
        unsafe CVariableRT* m_pNativeVar;

        int id;
        String name;
        String identification;
        String resourcesLabel;
        String unit;
        /// <summary>
        /// Not set by the constructor; it stays null until other code assigns it.
        /// </summary>
        internal String equipmentGroupGuids;
        double maximumValue;
        double minimumValue;

        unsafe internal CVariableRT* NativeVariablePtr
        {
            get
            {
                return m_pNativeVar;
            }
        }

        unsafe internal ZenonVariable(ZenonDataModelStatic model, CVariableRT* pcVariable)
        {
            // The native AID becomes the key that the online-variable dictionary and
            // OnVariableValueChanged look up.
            id = pcVariable->AID;

            name = new String(pcVariable->m_pcVariable->Get_Name());

            identification = new String(ZenonInterop.VariableGetIdentification(pcVariable).Data);

            resourcesLabel = new String(pcVariable->m_pcVariable->PointerPoi()->GetResourceLabel().Data);

            unit = new String(pcVariable->GetUnitSymbol().Data);

            ZenonInterop.VariableGetRange(pcVariable, out minimumValue, out maximumValue);

            this.m_pNativeVar = pcVariable;
        }

        /// <summary>
        /// Returns the static model's live dictionary through the session model, not a copy.
        /// </summary>
        internal static VariableDictionary GetCollection(ZenonDataModelSessionSpecific model)
        {
            return model.VariableMap;
        }

        public int Id
        {
            get
            {
                return id;
            }
        }

        public String Name
        {
            get
            {
                return name;
            }
        }

        public String Identification
        {
            get
            {
                return identification;
            }
        }

        public String ResourcesLabel
        {
            get
            {
                return resourcesLabel;
            }
        }

        public String Unit
        {
            get
            {
                return unit;
            }
        }

        public double MaximumValue
        {
            get
            {
                return maximumValue;
            }
        }

        public double MinimumValue
        {
            get
            {
                return minimumValue;
            }
        }

        public String EquipmentGroupGuids
        {
            get
            {
                return equipmentGroupGuids;
            }
        }
    }

    [DataServiceKey("Id")]
    public class ZenonOnlineVariable
    {
        internal String value;
        internal long timestamp;
        internal long status;
        /// <summary>
        /// Stamp taken from the session's update counter. It is 0 until the first change and is
        /// compared by wrapping difference in UpdatedOnlineVariables.
        /// </summary>
        internal int cookie;
        internal ZenonVariable variable;

        /// <summary>
        /// Copies the value fields and shares the same ZenonVariable. The copies made by the
        /// session model and the provider then get their cookie overwritten with the current
        /// counter.
        /// </summary>
        public ZenonOnlineVariable(ZenonOnlineVariable variable)
        {
            this.variable = variable.variable;

            this.value = variable.Value;
            this.timestamp = variable.Timestamp;
            this.status = variable.Status;
            this.cookie = variable.cookie;
        }

        /// <summary>
        /// Leaves value null and timestamp, status and cookie at 0.
        /// </summary>
        public ZenonOnlineVariable(ZenonVariable variable)
        {
            this.variable = variable;
        }

        public ZenonVariable Variable
        {
            get
            {
                return variable;
            }
        }

        /// <summary>
        /// Uses the wrapped variable's key, so the data service key matches across both types.
        /// </summary>
        public int Id
        {
            get
            {
                return variable.Id;
            }
        }

        public int Cookie
        {
            get
            {
                return cookie;
            }
        }

        public String Value
        {
            get
            {
                return value;
            }
        }

        public long Timestamp
        {
            get
            {
                return timestamp;
            }
        }

        public long Status
        {
            get
            {
                return status;
            }
        }
    }
}

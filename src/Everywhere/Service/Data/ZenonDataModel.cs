/*
 * Serves one request's data and changes for a signed-in session. Each entity set builds a new
 * query provider over the session-specific model, so a query reads current data when it runs;
 * alarms and events come from the static model. The IUpdatable members record at most one change
 * of each kind in fields while the request is parsed. SaveChanges then carries them out on the
 * session model, and ClearChanges empties the fields. A second change of the same kind within one
 * request replaces the first, because each kind has a single slot.
 */
namespace Everywhere.Service.Data
{
    using System;
    using System.Data.Services;
    using System.Linq;
    using Everywhere.Service.Data.Provider;

    /// <summary>
    /// The data source of one request: the entity sets of the caller's session, its service
    /// operations, and the writes a client may make (IUpdatable).
    /// </summary>
    public class ZenonDataModel : IUpdatable
    {
        ZenonDataModelSessionSpecific model;

        // The changes of this request, carried out by SaveChanges.
        ZenonOnlineVariable addedOnlineVariable;
        ZenonOnlineVariable removedOnlineVariable;
        ZenonOnlineVariable writtenOnlineVariable;
        String writtenValue;
        ZenonAlarm updatedAlarm;
        /// <summary>
        /// Acknowledged and Comment are kept apart. A request that sets only Comment passes
        /// acknowledge false, and one that sets only Acknowledged passes a null comment.
        /// </summary>
        bool acknowledge;
        String comment;

        internal ZenonDataModel(ZenonDataModelSessionSpecific model)
        {
            this.model = model;
        }

        #region Entity sets
        /// <summary>
        /// Each access makes a new provider, so nothing is cached between queries.
        /// </summary>
        public IQueryable<ZenonVariable> Variables { get { return new VariableQueryProvider(model).CreateQuery(); } }
        public IQueryable<ZenonOnlineVariable> OnlineVariables { get { return new ZenonOnlineVariableProvider(model).CreateQuery(); } }
        public IQueryable<ZenonEquipmentModel> EquipmentModels { get { return new EquipmentModelQueryProvider(model).CreateQuery(); } }
        public IQueryable<ZenonEquipmentGroup> EquipmentGroups { get { return new EquipmentGroupQueryProvider(model).CreateQuery(); } }
        public IQueryable<ZenonAlarmGroup> AlarmGroups { get { return new AlarmGroupQueryProvider(model).CreateQuery(); } }
        public IQueryable<ZenonAlarmClass> AlarmClasses { get { return new AlarmClassQueryProvider(model).CreateQuery(); } }
        public IQueryable<ZenonArchive> Archives { get { return new ArchiveQueryProvider(model).CreateQuery(); } }
        /// <summary>
        /// Cookie 0 is used here, where UpdatedAlarms and UpdatedEvents pass the client's cookie.
        /// ZenonInterop.AlarmsGet and EventsGet treat 0 as all entries.
        /// </summary>
        public IQueryable<ZenonAlarm> Alarms { get { return model.StaticModel.GetAlarms(0); } }
        public IQueryable<ZenonEvent> Events { get { return model.StaticModel.GetEvents(0); } }
        #endregion

        #region Service operations
        internal void Invalidate()
        {
            // Sets the session's invalidated flag, which keeps Expired true even after a later
            // Touch.
            model.Session.Invalidate();
        }

        internal IQueryable<ZenonOnlineVariable> UpdatedOnlineVariables(int cookie)
        {
            return model.UpdatedOnlineVariables(cookie).AsQueryable();
        }

        internal IQueryable<ZenonAlarm> UpdatedAlarms(int cookie)
        {
            return model.StaticModel.GetAlarms(cookie);
        }

        internal IQueryable<ZenonEvent> UpdatedEvents(int cookie)
        {
            return model.StaticModel.GetEvents(cookie);
        }
        #endregion

        #region IUpdatable
        /// <summary>
        /// Only online variables can be created: a subscription, whose Id SetValue gives.
        /// </summary>
        public object CreateResource(string containerName, string fullTypeName)
        {
            // The set name is compared exactly; any other set gets 405, whatever the type.
            if (containerName != "OnlineVariables")
            {
                throw new DataServiceException(405, "Entities cannot be added to '" + containerName + "'.");
            }
            // The placeholder has no variable until SetValue receives its Id.
            addedOnlineVariable = new ZenonOnlineVariable((ZenonVariable)null);
            return addedOnlineVariable;
        }

        public object GetResource(IQueryable query, string fullTypeName)
        {
            // Only the first result of the query is used; an empty result gives 404.
            object resource = query.Cast<object>().FirstOrDefault();

            if (resource == null)
            {
                throw new DataServiceException(404, "Resource not found.");
            }
            return resource;
        }

        /// <summary>
        /// Value writes and alarm updates are refused unless the service has write access.
        /// </summary>
        public void SetValue(object targetResource, string propertyName, object propertyValue)
        {
            ZenonOnlineVariable onlineVariable = targetResource as ZenonOnlineVariable;
            ZenonAlarm alarm = targetResource as ZenonAlarm;

            // Only the Id of the resource made by CreateResource picks a variable. Convert.ToInt32
            // turns the key into a variable id and throws for text that is not a number.
            // TryGetValue writes the found variable straight into the placeholder's field, or null
            // on a miss before the 404.
            if (onlineVariable == addedOnlineVariable && onlineVariable != null && propertyName == "Id")
            {
                if (!model.VariableMap.TryGetValue(Convert.ToInt32(propertyValue), out onlineVariable.variable))
                {
                    throw new DataServiceException(404, "Variable '" + propertyValue + "' not found.");
                }
                return;
            }

            // Id on any other subscription is ignored before the write-access check is reached, so
            // it never gives 403.
            if (onlineVariable != null && propertyName == "Id")
            {
                return;
            }

            // Every other property needs write access, and this check comes before the property is
            // matched. With writes off, an unknown property therefore gets 403 rather than 400.
            if (!model.StaticModel.IsWriteAccessEnabled)
            {
                throw new DataServiceException(403, "Write access is not enabled.");
            }

            if (onlineVariable != null && propertyName == "Value")
            {
                writtenOnlineVariable = onlineVariable;
                // InvariantCulture keeps a number such as 1.5 as "1.5", whatever the server's
                // culture.
                writtenValue = Convert.ToString(propertyValue, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (alarm != null && propertyName == "Acknowledged")
            {
                updatedAlarm = alarm;
                acknowledge = (bool)propertyValue;
            }
            else if (alarm != null && propertyName == "Comment")
            {
                updatedAlarm = alarm;
                comment = (String)propertyValue;
            }
            else
            {
                throw new DataServiceException(400, "Property '" + propertyName + "' cannot be written.");
            }
        }

        public void DeleteResource(object targetResource)
        {
            // Stored before the check, so for any other resource the slot stays null and
            // SaveChanges deletes nothing.
            removedOnlineVariable = targetResource as ZenonOnlineVariable;

            if (removedOnlineVariable == null)
            {
                throw new DataServiceException(405, "Only online variables can be deleted.");
            }
        }

        /// <summary>
        /// Runs the recorded changes in a fixed order: add, remove, write, alarm. Each runs only
        /// when its slot is set, and a throw leaves the later ones undone.
        /// </summary>
        public void SaveChanges()
        {
            if (addedOnlineVariable != null)
            {
                model.AddOnlineVariable(addedOnlineVariable.variable);
            }
            if (removedOnlineVariable != null)
            {
                model.RemoveOnlineVariable(removedOnlineVariable);
            }
            if (writtenOnlineVariable != null)
            {
                model.SetVariableValue(writtenOnlineVariable.variable, writtenValue);
            }
            if (updatedAlarm != null)
            {
                model.AcknowledgeAlarm(updatedAlarm, acknowledge, comment);
            }
        }

        /// <summary>
        /// An added subscription resolves to a copy of the session's entry, stamped with the
        /// current cookie.
        /// </summary>
        public object ResolveResource(object resource)
        {
            ZenonOnlineVariable onlineVariable = null;

            // Only the resource CreateResource returned is swapped; any other comes back as given.
            if (resource != null && resource == addedOnlineVariable)
            {
                // The map entry and the cookie are read together under a lock on the session model
                // object.
                lock (model)
                {
                    onlineVariable = new ZenonOnlineVariable(model.OnlineVariableMap[addedOnlineVariable.Id]);
                    onlineVariable.cookie = model.UpdateCookie;
                }
                return onlineVariable;
            }
            return resource;
        }

        public void ClearChanges()
        {
            // Empties every slot and sets acknowledge back to false, so a later SaveChanges
            // carries out none of these changes.
            addedOnlineVariable = null;
            removedOnlineVariable = null;
            writtenOnlineVariable = null;
            updatedAlarm = null;
            comment = null;
            writtenValue = null;
            acknowledge = false;
        }
        #endregion
    }
}

/*
 * Answers online-variable queries for one session model by copying its subscribed entries into an
 * in-memory queryable. GetData first strips every Id-equals-value equality from the query's binary
 * expressions and remembers the id; the remaining expressions go to the current operation context.
 * With an id it copies at most one entry, otherwise all of them. Each copy is stamped with the
 * model's current update cookie while the model is locked.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data.Services;
using System.Data.Services.Common;

using Everywhere.Service.Service;
using Everywhere.Service.Interop;
using CDDataService;
using CDDataService.Data;

namespace Everywhere.Service.Data.Provider
{
    class ZenonOnlineVariableProvider : BinaryExpressionFinderQueryProvider<ZenonOnlineVariable>
    {
        ZenonDataModelSessionSpecific model;

        int variableId;

        /// <summary>
        /// Reset at the start of each GetData, because the field outlives a single query.
        /// </summary>
        bool keyExpressionFound;

        /// <summary>
        /// Predicate for RemoveAll, where true drops the expression. Each match overwrites
        /// variableId, so with two Id equalities the later one decides.
        /// </summary>
        private bool CheckExpression(BinaryExpression expression)
        {
            if (expression.NodeType == ExpressionType.Equal)
            {
                if (ExpressionTreeHelpers.GetValueFromBinaryExpression<int>(
                     expression, typeof(ZenonOnlineVariable), "Id", ref variableId))
                {
                    keyExpressionFound = true;
                    return true;
                }
            }

            return false;
        }

        static private void AddCopyToList(ZenonDataModelSessionSpecific model,
                                        List<ZenonOnlineVariable> list,
                                        ZenonOnlineVariable obj)
        {
            ZenonOnlineVariable copy = new ZenonOnlineVariable(obj);
            // The copy's Cookie then equals the counter value that UpdatedOnlineVariables compares
            // later stamps against.
            copy.cookie = model.UpdateCookie;

            list.Add(copy);
        }

        protected override IQueryable GetData(List<BinaryExpression> expressions)
        {
            List<ZenonOnlineVariable> list = new List<ZenonOnlineVariable>();

            keyExpressionFound = false;

            expressions.RemoveAll(CheckExpression);

            OperationContextExtension<ZenonOperationContext>.Current.QueryBinaryExpressions = expressions;

            if (keyExpressionFound)
            {
                ZenonOnlineVariable var = null;

                if (model.OnlineVariableMap.TryGetValue(variableId, out var))
                {
                    lock (model)
                    {
                        AddCopyToList(model, list, var);
                    }
                }
            }
            else
            {
                lock (model)
                {
                    foreach (var onlineVariable in model.OnlineVariableMap.Values)
                    {
                        AddCopyToList(model, list, onlineVariable);
                    }
                }
            }

            return list.AsQueryable<ZenonOnlineVariable>();
        }

        public ZenonOnlineVariableProvider(ZenonDataModelSessionSpecific model)
        {
            this.model = model;
        }
    }
}

/*
 * Reads one archive's values from the runtime for a Timestamp range narrowed by the running
 * request's comparisons. GetValueList takes the current ZenonOperationContext and reads each
 * comparison whose constant is compared with ZenonArchiveValue.Timestamp. It mirrors the operator
 * when Timestamp stands on the right, and tightens an inclusive from–to range. It then hands that
 * range and a new ArchiveValueContainer to ZenonInterop.ArchiveValuesGet, which fills the
 * container, and returns the container.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using CDDataService;
using CDDataService.Data;
using Everywhere.Service.Interop;
using Everywhere.Service.Service;

namespace Everywhere.Service.Data.Provider
{
    /// <summary>
    /// Reads the values of one archive from the runtime, asking only for the time range that the
    /// running query's comparisons on Timestamp allow.
    /// </summary>
    internal class ZenonArchiveValueProvider
    {
        ZenonDataModelStatic model;
        string id;

        internal ZenonArchiveValueProvider(ZenonDataModelStatic model, string id)
        {
            this.model = model;
            this.id = id;
        }

        internal unsafe List<ZenonArchiveValue> GetValueList()
        {
            // Both ends are inclusive. With no usable comparison the range spans every long, so
            // every value of the archive is asked for.
            long from = long.MinValue;
            long to = long.MaxValue;
            long value = 0;
            // A null context or a null comparison list leaves the full range.
            ZenonOperationContext context = OperationContextExtension<ZenonOperationContext>.Current;

            if (context != null && context.QueryBinaryExpressions != null)
            {
                foreach (BinaryExpression expression in context.QueryBinaryExpressions)
                {
                    if (!ExpressionTreeHelpers.GetValueFromBinaryExpression<long>(expression, typeof(ZenonArchiveValue), "Timestamp", ref value))
                    {
                        // Comparisons the helper does not match to Timestamp leave the range as it
                        // is.
                        continue;
                    }

                    // "5 lt Timestamp" bounds like "Timestamp gt 5".
                    ExpressionType type = expression.NodeType;
                    if (!ExpressionTreeHelpers.IsMember(expression.Left, typeof(ZenonArchiveValue), "Timestamp"))
                    {
                        switch (type)
                        {
                            case ExpressionType.LessThan:
                                type = ExpressionType.GreaterThan;
                                break;
                            case ExpressionType.LessThanOrEqual:
                                type = ExpressionType.GreaterThanOrEqual;
                                break;
                            case ExpressionType.GreaterThan:
                                type = ExpressionType.LessThan;
                                break;
                            case ExpressionType.GreaterThanOrEqual:
                                type = ExpressionType.LessThanOrEqual;
                                break;
                        }
                    }

                    // Each bound only narrows, so several comparisons intersect. Timestamp ge 10
                    // and Timestamp lt 20 give from 10 and to 19, and Equal 7 sets both ends to 7.
                    // NotEqual matches neither branch and does not narrow. Contradicting bounds
                    // leave from above to, and ArchiveValuesGet then adds nothing.
                    if (type == ExpressionType.Equal || type == ExpressionType.GreaterThanOrEqual || type == ExpressionType.GreaterThan)
                    {
                        from = Math.Max(from, type == ExpressionType.GreaterThan ? value + 1 : value);
                    }
                    if (type == ExpressionType.Equal || type == ExpressionType.LessThanOrEqual || type == ExpressionType.LessThan)
                    {
                        to = Math.Min(to, type == ExpressionType.LessThan ? value - 1 : value);
                    }
                }
            }

            ArchiveValueContainer values = new ArchiveValueContainer(id);
            ZenonInterop.ArchiveValuesGet(model.NativeProjectPtr, id, from, to, values);
            return values;
        }
    }
}

namespace Everywhere.Service.Service
{
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using Everywhere.Service.Data;

    /// <summary>
    /// Per-request state: the comparisons of the running query that its provider did not use as
    /// a key.
    /// </summary>
    internal class ZenonOperationContext
    {
        internal List<BinaryExpression> QueryBinaryExpressions { get; set; }

        internal ZenonOperationContext(ZenonDataModel model)
        {
        }
    }
}

namespace Everywhere.Service.Service
{
    using System.Collections.Generic;
    using System.Linq.Expressions;
    using Everywhere.Service.Data;

    /// <summary>
    /// Per-request state: the request's data model, and the comparisons of the running query that
    /// its provider did not use as a key.
    /// </summary>
    internal class ZenonOperationContext
    {
        internal ZenonDataModel Model;

        internal List<BinaryExpression> QueryBinaryExpressions { get; set; }

        internal ZenonOperationContext(ZenonDataModel model)
        {
            this.Model = model;
        }
    }
}

// Stand-in for the maker's hosting library (CDDataService): a query provider that hands the
// comparisons of a query to GetData, so a provider may narrow by a key it recognises, and then runs
// the whole query with LINQ to Objects over what GetData returned.
namespace CDDataService.Data
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;

    public abstract class BinaryExpressionFinderQueryProvider<T> : IQueryProvider
    {
        /// <summary>
        /// Returns the items the query runs over; expressions are the comparisons that every result
        /// must satisfy, and those that later projections of the query hold.
        /// </summary>
        protected abstract IQueryable GetData(List<BinaryExpression> expressions);

        /// <summary>
        /// The root query of this provider, handed out as an entity set.
        /// </summary>
        public IQueryable<T> CreateQuery()
        {
            return new FinderQuery<T>(this, null);
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new FinderQuery<TElement>(this, expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            Type elementType = expression.Type.GetInterfaces().Concat(new[] { expression.Type })
                .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0];
            return (IQueryable)Activator.CreateInstance(typeof(FinderQuery<>).MakeGenericType(elementType), this, expression);
        }

        public TResult Execute<TResult>(Expression expression)
        {
            return (TResult)Execute(expression);
        }

        public object Execute(Expression expression)
        {
            List<BinaryExpression> comparisons = new List<BinaryExpression>();
            Gather(expression, comparisons);

            IQueryable data = GetData(comparisons);
            Expression rewritten = new RootReplacer(Expression.Constant(data, typeof(IQueryable<T>))).Visit(expression);

            if (typeof(IQueryable).IsAssignableFrom(expression.Type))
            {
                return data.Provider.CreateQuery(rewritten);
            }
            return data.Provider.Execute(rewritten);
        }

        /// <summary>
        /// Walks the chain of query operators from the root out and tells whether it projects. The
        /// comparisons of a Where after a projection describe the projected items, so one on items
        /// of type T there (a child of the same type) is left out: GetData must not take it for a
        /// key of its own items.
        /// </summary>
        private static bool Gather(Expression expression, List<BinaryExpression> comparisons)
        {
            MethodCallExpression call = expression as MethodCallExpression;

            if (call == null || call.Method.DeclaringType != typeof(Queryable))
            {
                return false;
            }

            bool projected = Gather(call.Arguments[0], comparisons);

            if (call.Method.Name == "Where")
            {
                LambdaExpression predicate = (LambdaExpression)StripQuote(call.Arguments[1]);

                if (!projected || predicate.Parameters[0].Type != typeof(T))
                {
                    GatherConjunction(predicate.Body, comparisons);
                }
            }

            return projected || call.Method.Name == "Select" || call.Method.Name == "SelectMany";
        }

        private static void GatherConjunction(Expression body, List<BinaryExpression> comparisons)
        {
            switch (body.NodeType)
            {
                case ExpressionType.AndAlso:
                    GatherConjunction(((BinaryExpression)body).Left, comparisons);
                    GatherConjunction(((BinaryExpression)body).Right, comparisons);
                    break;
                case ExpressionType.Equal:
                case ExpressionType.NotEqual:
                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                    comparisons.Add((BinaryExpression)body);
                    break;
            }
        }

        private static Expression StripQuote(Expression expression)
        {
            return expression.NodeType == ExpressionType.Quote ? ((UnaryExpression)expression).Operand : expression;
        }

        /// <summary>
        /// Puts the items from GetData where the query names the root of this provider.
        /// </summary>
        private class RootReplacer : ExpressionVisitor
        {
            private Expression data;

            public RootReplacer(Expression data)
            {
                this.data = data;
            }

            protected override Expression VisitConstant(ConstantExpression node)
            {
                return node.Value is FinderQuery<T> ? data : node;
            }
        }
    }

    /// <summary>
    /// A query of such a provider; running it asks the provider.
    /// </summary>
    internal class FinderQuery<TElement> : IOrderedQueryable<TElement>
    {
        private IQueryProvider provider;
        private Expression expression;

        public FinderQuery(IQueryProvider provider, Expression expression)
        {
            this.provider = provider;
            this.expression = expression ?? Expression.Constant(this);
        }

        public Type ElementType { get { return typeof(TElement); } }
        public Expression Expression { get { return expression; } }
        public IQueryProvider Provider { get { return provider; } }

        public IEnumerator<TElement> GetEnumerator()
        {
            return ((IEnumerable<TElement>)provider.Execute(expression)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

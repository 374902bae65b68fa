// Stand-in for the maker's hosting library (CDDataService): reads the constant that a comparison
// holds against one member of one type.
namespace CDDataService.Data
{
    using System;
    using System.Linq.Expressions;

    public static class ExpressionTreeHelpers
    {
        /// <summary>
        /// True when one side of the comparison is the member memberName of type (through a
        /// conversion or not) and the other a constant; value then holds the constant.
        /// </summary>
        public static bool GetValueFromBinaryExpression<T>(BinaryExpression expression, Type type, string memberName, ref T value)
        {
            ConstantExpression constant = null;

            if (IsMember(expression.Left, type, memberName))
            {
                constant = StripConvert(expression.Right) as ConstantExpression;
            }
            else if (IsMember(expression.Right, type, memberName))
            {
                constant = StripConvert(expression.Left) as ConstantExpression;
            }

            if (constant == null || constant.Value == null)
            {
                return false;
            }

            value = (T)Convert.ChangeType(constant.Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// True when expression, without conversions, reads memberName of an object of type.
        /// </summary>
        public static bool IsMember(Expression expression, Type type, string memberName)
        {
            MemberExpression member = StripConvert(expression) as MemberExpression;

            return member != null && member.Member.Name == memberName && member.Expression != null
                && (member.Expression.Type == type || member.Member.DeclaringType == type);
        }

        private static Expression StripConvert(Expression expression)
        {
            while (expression.NodeType == ExpressionType.Convert || expression.NodeType == ExpressionType.ConvertChecked)
            {
                expression = ((UnaryExpression)expression).Operand;
            }
            return expression;
        }
    }
}

// Stand-in for WCF Data Services' URI parser and LINQ query builder: entity type metadata, OData
// V2 literals, keys, $filter and $orderby as expression trees over the data source's IQueryable.
namespace System.Data.Services
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data.Services.Common;
    using System.Globalization;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Text;

    /// <summary>What the framework knows of an entity type: key, value and navigation properties.</summary>
    internal class EntityType
    {
        private static readonly ConcurrentDictionary<Type, EntityType> types = new ConcurrentDictionary<Type, EntityType>();

        public Type Type;
        public PropertyInfo[] Keys;
        public PropertyInfo[] Values;
        public PropertyInfo[] Navigations;

        public static bool IsEntity(Type type)
        {
            return type.GetCustomAttributes(typeof(DataServiceKeyAttribute), true).Length > 0;
        }

        public static EntityType Get(Type type)
        {
            return types.GetOrAdd(type, t =>
            {
                var key = (DataServiceKeyAttribute)t.GetCustomAttributes(typeof(DataServiceKeyAttribute), true)[0];
                PropertyInfo[] all = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToArray();
                return new EntityType
                {
                    Type = t,
                    Keys = key.KeyNames.Select(n => all.First(p => p.Name == n)).ToArray(),
                    Values = all.Where(p => IsPrimitive(p.PropertyType)).ToArray(),
                    Navigations = all.Where(p => IsEntity(p.PropertyType) || CollectionElement(p.PropertyType) != null).ToArray(),
                };
            });
        }

        public PropertyInfo Find(string name)
        {
            return Values.Concat(Navigations).FirstOrDefault(p => p.Name == name);
        }

        /// <summary>
        /// Only CLR primitive types and string count as values here, so DateTime, decimal and Guid
        /// properties are neither values nor navigations in this stub. WCF Data Services exposes
        /// them as primitive properties.
        /// </summary>
        public static bool IsPrimitive(Type type)
        {
            return type.IsPrimitive || type == typeof(string);
        }

        /// <summary>X for IEnumerable&lt;X&gt;, List&lt;X&gt; and the like with X an entity type, else null.</summary>
        public static Type CollectionElement(Type type)
        {
            if (type == typeof(string))
                return null;
            Type enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable != null && IsEntity(enumerable.GetGenericArguments()[0]) ? enumerable.GetGenericArguments()[0] : null;
        }

        /// <summary>The key as it stands in a URI: (5), ('A1'), (Id=3,TimeReceived=17L).</summary>
        public string KeyText(object entity)
        {
            if (Keys.Length == 1)
                return "(" + Literal.Format(Keys[0].GetValue(entity, null)) + ")";
            return "(" + string.Join(",", Keys.Select(k => k.Name + "=" + Literal.Format(k.GetValue(entity, null)))) + ")";
        }
    }

    /// <summary>OData V2 literals: 5, 5L, 1.5, 1.5d, 'text', true, null.</summary>
    internal static class Literal
    {
        public static string Format(object value)
        {
            if (value is string)
                return "'" + Uri.EscapeDataString(((string)value).Replace("'", "''")) + "'";
            if (value is long)
                return ((long)value).ToString(CultureInfo.InvariantCulture) + "L";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Converts a parsed value to the given CLR type; throws a 400 when it cannot.</summary>
        public static object ConvertTo(object value, Type type)
        {
            if (value == null)
            {
                if (type.IsValueType && Nullable.GetUnderlyingType(type) == null)
                    throw new DataServiceException(400, "null is not a value of type " + type.Name + ".");
                return null;
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsInstanceOfType(value))
                return value;
            try
            {
                if (target == typeof(string))
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                if (target == typeof(bool) && value is string)
                    return bool.Parse((string)value);
                if (value is double && target != typeof(double)
                    && Math.Floor((double)value) != (double)value)
                    throw new FormatException();
                return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (!(e is DataServiceException))
            {
                throw new DataServiceException(400, "'" + value + "' is not a value of type " + target.Name + ".");
            }
        }
    }

    /// <summary>Tokens of keys, $filter and $orderby.</summary>
    internal class Lexer
    {
        private readonly string text;
        private int pos;

        public Lexer(string text) { this.text = text ?? ""; }

        public static DataServiceException Syntax(string what)
        {
            return new DataServiceException(400, "Syntax error in '" + what + "'.");
        }

        /// <summary>
        /// The next token: a symbol ( ) , =, a Word, a literal as a boxed value (DBNull for null);
        /// null at the end.
        /// </summary>
        public object Next(out bool isLiteral)
        {
            isLiteral = false;
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
            if (pos >= text.Length)
                return null;
            char c = text[pos];
            if ("(),=".IndexOf(c) >= 0)
            {
                pos++;
                return c.ToString();
            }
            if (c == '\'')
            {
                isLiteral = true;
                return ReadQuoted();
            }
            // This stub knows only the L and D suffixes and plain int, long and double numbers.
            // OData V2 in WCF Data Services also has M (decimal) and F (single) suffixes, and
            // typed literals such as datetime'…' and guid'…'. Here those typed literals lex as a
            // Word followed by a quoted string.
            if (char.IsDigit(c) || c == '-' || c == '.')
            {
                isLiteral = true;
                int start = pos++;
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '.'
                    || ((text[pos] == '-' || text[pos] == '+') && (text[pos - 1] == 'E' || text[pos - 1] == 'e'))))
                    pos++;
                return ParseNumber(text.Substring(start, pos - start));
            }
            if (char.IsLetter(c) || c == '_' || c == '$')
            {
                int start = pos;
                while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '/' || text[pos] == '.' || text[pos] == '$'))
                    pos++;
                string word = text.Substring(start, pos - start);
                if (word == "true" || word == "false")
                {
                    isLiteral = true;
                    return word == "true";
                }
                if (word == "null")
                {
                    isLiteral = true;
                    return DBNull.Value;
                }
                return new Word(word);
            }
            throw Syntax(text);
        }

        private string ReadQuoted()
        {
            var sb = new StringBuilder();
            pos++;
            while (pos < text.Length)
            {
                if (text[pos] == '\'')
                {
                    if (pos + 1 < text.Length && text[pos + 1] == '\'')
                    {
                        sb.Append('\'');
                        pos += 2;
                        continue;
                    }
                    pos++;
                    return sb.ToString();
                }
                sb.Append(text[pos++]);
            }
            throw Syntax(text);
        }

        private object ParseNumber(string s)
        {
            char suffix = char.ToUpperInvariant(s[s.Length - 1]);
            string body = char.IsLetter(suffix) ? s.Substring(0, s.Length - 1) : s;
            var inv = CultureInfo.InvariantCulture;
            int i;
            long l;
            double d;
            if (suffix == 'L' && long.TryParse(body, NumberStyles.AllowLeadingSign, inv, out l))
                return l;
            if (suffix == 'D' && double.TryParse(body, NumberStyles.Float, inv, out d))
                return d;
            if (body == s)
            {
                if (int.TryParse(s, NumberStyles.AllowLeadingSign, inv, out i))
                    return i;
                if (long.TryParse(s, NumberStyles.AllowLeadingSign, inv, out l))
                    return l;
                if (double.TryParse(s, NumberStyles.Float, inv, out d))
                    return d;
            }
            throw Syntax(text);
        }
    }

    /// <summary>A name or property path token.</summary>
    internal class Word
    {
        public readonly string Text;

        public Word(string text) { Text = text; }

        public override string ToString() { return Text; }
    }

    /// <summary>Builds key, filter and ordering expressions over an entity parameter.</summary>
    internal class QueryBuilder
    {
        /// <summary>
        /// Numeric promotion in this stub covers only int, long and double. Any other pair of
        /// differing operand types, such as byte against int or decimal against double, ends in the
        /// "Operand types do not match" 400. WCF Data Services also promotes byte, short, single
        /// and decimal.
        /// </summary>
        private static readonly Type[] numericRank = { typeof(int), typeof(long), typeof(double) };

        private readonly Lexer lexer;
        private readonly string source;
        private readonly ParameterExpression parameter;
        private object token;
        private bool literal;

        private QueryBuilder(string text, ParameterExpression parameter)
        {
            lexer = new Lexer(text);
            source = text;
            this.parameter = parameter;
            Advance();
        }

        private void Advance() { token = lexer.Next(out literal); }

        private bool IsSymbol(string symbol) { return !literal && token is string && (string)token == symbol; }

        private bool IsWord(string word) { return !literal && token is Word && ((Word)token).Text == word; }

        private void Expect(string symbol)
        {
            if (!IsSymbol(symbol))
                throw Lexer.Syntax(source);
            Advance();
        }

        private static IQueryable Call(string method, IQueryable query, LambdaExpression lambda, params Type[] types)
        {
            return query.Provider.CreateQuery(Expression.Call(typeof(Queryable), method, types,
                query.Expression, Expression.Quote(lambda)));
        }

        /// <summary>query.Where(e => e.K1 == v1 &amp;&amp; ...) for a key text such as 5 or Id=3,T=4L.</summary>
        public static IQueryable WhereKey(IQueryable query, EntityType type, string keyText)
        {
            var p = Expression.Parameter(type.Type, "e");
            var b = new QueryBuilder(keyText, p);
            var values = new Dictionary<string, object>();
            while (b.token != null || values.Count == 0)
            {
                string name = null;
                if (!b.literal && b.token is Word)
                {
                    name = ((Word)b.token).Text;
                    b.Advance();
                    b.Expect("=");
                }
                if (!b.literal)
                    throw Lexer.Syntax(keyText);
                name = name ?? (type.Keys.Length == 1 ? type.Keys[0].Name : null);
                if (name == null || values.ContainsKey(name) || !type.Keys.Any(k => k.Name == name))
                    throw new DataServiceException(400, "Bad key '" + keyText + "'.");
                values[name] = b.token is DBNull ? null : b.token;
                b.Advance();
                if (b.token != null)
                    b.Expect(",");
            }
            if (values.Count != type.Keys.Length)
                throw new DataServiceException(400, "Bad key '" + keyText + "'.");
            Expression body = null;
            foreach (PropertyInfo key in type.Keys)
            {
                Expression member = Expression.Property(p, key);
                Expression equal = Expression.Equal(member, Expression.Constant(Literal.ConvertTo(values[key.Name], key.PropertyType), key.PropertyType));
                body = body == null ? equal : Expression.AndAlso(body, equal);
            }
            return Call("Where", query, Expression.Lambda(body, p), type.Type);
        }

        public static IQueryable Where(IQueryable query, string filter)
        {
            var p = Expression.Parameter(query.ElementType, "e");
            var b = new QueryBuilder(filter, p);
            Expression body = b.ParseOr();
            if (b.token != null)
                throw Lexer.Syntax(filter);
            if (body.Type == typeof(bool?))
                body = Expression.Equal(body, Expression.Constant(true, typeof(bool?)));
            if (body.Type != typeof(bool))
                throw new DataServiceException(400, "The $filter '" + filter + "' is not a condition.");
            return Call("Where", query, Expression.Lambda(body, p), query.ElementType);
        }

        /// <summary>$orderby: a desc, b/c asc.</summary>
        public static IQueryable OrderBy(IQueryable query, string orderby)
        {
            var p = Expression.Parameter(query.ElementType, "e");
            var b = new QueryBuilder(orderby, p);
            bool first = true;
            do
            {
                if (!first)
                    b.Advance();
                if (b.literal || !(b.token is Word))
                    throw Lexer.Syntax(orderby);
                Expression key = b.Path(((Word)b.token).Text);
                b.Advance();
                bool descending = b.IsWord("desc");
                if (descending || b.IsWord("asc"))
                    b.Advance();
                string method = (first ? "OrderBy" : "ThenBy") + (descending ? "Descending" : "");
                query = Call(method, query, Expression.Lambda(key, p), query.ElementType, key.Type);
                first = false;
            }
            while (b.IsSymbol(","));
            if (b.token != null)
                throw Lexer.Syntax(orderby);
            return query;
        }

        /// <summary>A property path such as Name or Variable/Name; a null step gives null.</summary>
        private Expression Path(string path)
        {
            Expression e = parameter;
            Expression guard = null;
            foreach (string name in path.Split('/'))
            {
                PropertyInfo property = e.Type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property == null || name.Length == 0)
                    throw new DataServiceException(400, "No property '" + name + "' on type '" + e.Type.Name + "'.");
                if (e != parameter && !e.Type.IsValueType)
                    guard = guard == null ? Expression.Equal(e, Expression.Constant(null)) : Expression.OrElse(guard, Expression.Equal(e, Expression.Constant(null)));
                e = Expression.Property(e, property);
            }
            if (guard == null)
                return e;
            Type type = e.Type.IsValueType && Nullable.GetUnderlyingType(e.Type) == null ? typeof(Nullable<>).MakeGenericType(e.Type) : e.Type;
            return Expression.Condition(guard, Expression.Constant(null, type), e.Type == type ? e : Expression.Convert(e, type));
        }

        /// <summary>
        /// The $filter grammar of this stub has or, and, not, parentheses and the six comparisons
        /// over paths and literals only. WCF Data Services also supports the arithmetic operators
        /// add, sub, mul, div and mod, and functions such as substringof, startswith, endswith and
        /// length. A filter that uses them gives a 400 syntax error here.
        /// </summary>
        private Expression ParseOr()
        {
            Expression left = ParseAnd();
            while (IsWord("or"))
            {
                Advance();
                left = Expression.OrElse(Bool(left), Bool(ParseAnd()));
            }
            return left;
        }

        private Expression ParseAnd()
        {
            Expression left = ParseComparison();
            while (IsWord("and"))
            {
                Advance();
                left = Expression.AndAlso(Bool(left), Bool(ParseComparison()));
            }
            return left;
        }

        private Expression Bool(Expression e)
        {
            if (e.Type == typeof(bool?))
                return Expression.Equal(e, Expression.Constant(true, typeof(bool?)));
            if (e.Type != typeof(bool))
                throw new DataServiceException(400, "Operand is not a condition in '" + source + "'.");
            return e;
        }

        private Expression ParseComparison()
        {
            Expression left = ParseUnary();
            string[] ops = { "eq", "ne", "gt", "ge", "lt", "le" };
            string op = ops.FirstOrDefault(IsWord);
            if (op == null)
                return left;
            Advance();
            return Compare(op, left, ParseUnary());
        }

        private Expression ParseUnary()
        {
            if (IsWord("not"))
            {
                Advance();
                return Expression.Not(Bool(ParseUnary()));
            }
            if (IsSymbol("("))
            {
                Advance();
                Expression inner = ParseOr();
                Expect(")");
                return inner;
            }
            if (token == null || (!literal && !(token is Word)))
                throw Lexer.Syntax(source);
            Expression result = literal ? (Expression)Expression.Constant(token is DBNull ? null : token) : Path(((Word)token).Text);
            Advance();
            return result;
        }

        private static int Rank(Type type)
        {
            return Array.IndexOf(numericRank, Nullable.GetUnderlyingType(type) ?? type);
        }

        private static Type Lift(Type type)
        {
            return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? typeof(Nullable<>).MakeGenericType(type) : type;
        }

        /// <summary>left op right, with a literal converted to the member's type (member op constant).</summary>
        private Expression Compare(string op, Expression left, Expression right)
        {
            var lc = left as ConstantExpression;
            var rc = right as ConstantExpression;
            if (lc != null && rc == null)
                lc = (ConstantExpression)(left = Adapt(lc, right, ref right));
            else if (rc != null)
                rc = (ConstantExpression)(right = Adapt(rc, left, ref left));
            if (left.Type != right.Type)
            {
                int lr = Rank(left.Type), rr = Rank(right.Type);
                if (lr < 0 || rr < 0)
                    throw new DataServiceException(400, "Operand types do not match in '" + source + "'.");
                bool nullable = Nullable.GetUnderlyingType(left.Type) != null || Nullable.GetUnderlyingType(right.Type) != null;
                Type target = lr > rr ? Nullable.GetUnderlyingType(left.Type) ?? left.Type : Nullable.GetUnderlyingType(right.Type) ?? right.Type;
                target = nullable ? Lift(target) : target;
                left = left.Type == target ? left : Expression.Convert(left, target);
                right = right.Type == target ? right : Expression.Convert(right, target);
            }
            if (left.Type == typeof(string) && op != "eq" && op != "ne")
            {
                left = Expression.Call(typeof(string).GetMethod("CompareOrdinal", new[] { typeof(string), typeof(string) }), left, right);
                right = Expression.Constant(0);
            }
            try
            {
                switch (op)
                {
                    case "eq": return Expression.Equal(left, right);
                    case "ne": return Expression.NotEqual(left, right);
                    case "gt": return Expression.GreaterThan(left, right);
                    case "ge": return Expression.GreaterThanOrEqual(left, right);
                    case "lt": return Expression.LessThan(left, right);
                    default: return Expression.LessThanOrEqual(left, right);
                }
            }
            catch (InvalidOperationException)
            {
                throw new DataServiceException(400, "Operator '" + op + "' does not apply to " + left.Type.Name + " in '" + source + "'.");
            }
        }

        /// <summary>
        /// A literal made to match the other operand: converted to its type when that loses nothing,
        /// else the other operand is widened (a Convert around the member).
        /// </summary>
        private Expression Adapt(ConstantExpression constant, Expression other, ref Expression otherRef)
        {
            Type otherType = other.Type;
            if (constant.Value == null)
            {
                if (!otherType.IsValueType || Nullable.GetUnderlyingType(otherType) != null)
                    return Expression.Constant(null, otherType);
                otherRef = Expression.Convert(other, Lift(otherType));
                return Expression.Constant(null, otherRef.Type);
            }
            Type valueType = constant.Type;
            Type otherBase = Nullable.GetUnderlyingType(otherType) ?? otherType;
            if (valueType == otherBase)
                return Expression.Constant(constant.Value, otherType);
            int vr = Rank(valueType), or = Rank(otherBase);
            if (vr >= 0 && or >= 0)
            {
                if (vr <= or || IsExact(constant.Value, otherBase))
                    return Expression.Constant(Convert.ChangeType(constant.Value, otherBase, CultureInfo.InvariantCulture), otherType);
                otherRef = Expression.Convert(other, otherType == otherBase ? valueType : Lift(valueType));
                return Expression.Constant(constant.Value, otherRef.Type);
            }
            throw new DataServiceException(400, "Operand types do not match in '" + source + "'.");
        }

        /// <summary>True when the value converts to the type and back unchanged (5L to int).</summary>
        private static bool IsExact(object value, Type type)
        {
            try
            {
                object converted = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                return Convert.ToDecimal(converted, CultureInfo.InvariantCulture) == Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

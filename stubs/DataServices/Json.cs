// Stand-in for WCF Data Services' JSON (verbose OData V2) serializer and reader: a small writer
// for feeds, entries and errors, and a small reader for request bodies.
namespace System.Data.Services
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    internal class JsonWriter
    {
        private readonly StringBuilder sb = new StringBuilder();

        public override string ToString() { return sb.ToString(); }

        public JsonWriter Raw(string text)
        {
            sb.Append(text);
            return this;
        }

        public JsonWriter Name(string name)
        {
            String(name);
            sb.Append(':');
            return this;
        }

        public JsonWriter String(string text)
        {
            sb.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029')
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return this;
        }

        /// <summary>A primitive value as V2 writes it: Int64 as a string.</summary>
        public JsonWriter Value(object value)
        {
            if (value == null)
                return Raw("null");
            // Only Boolean, Int32, Int64, Double and String get their own form here, and every
            // other type goes through Convert.ToString as a JSON string. WCF Data Services'
            // verbose JSON writes a DateTime as "\/Date(ticks)\/" instead.
            switch (Type.GetTypeCode(value.GetType()))
            {
                case TypeCode.Boolean:
                    return Raw((bool)value ? "true" : "false");
                case TypeCode.Int32:
                    return Raw(Convert.ToString(value, CultureInfo.InvariantCulture));
                case TypeCode.Int64:
                    return String(Convert.ToString(value, CultureInfo.InvariantCulture));
                case TypeCode.Double:
                    double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    if (double.IsNaN(d))
                        return String("NaN");
                    if (double.IsInfinity(d))
                        return String(d > 0 ? "INF" : "-INF");
                    return Raw(d.ToString("R", CultureInfo.InvariantCulture));
                case TypeCode.String:
                    return String((string)value);
            }
            return String(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Reads JSON into dictionaries (in order), strings, longs, doubles, bools, nulls.</summary>
    internal class JsonReader
    {
        private readonly string text;
        private int pos;

        private JsonReader(string text) { this.text = text; }

        public static object Parse(string text)
        {
            var reader = new JsonReader(text);
            object value = reader.ReadValue();
            reader.SkipSpace();
            if (reader.pos != text.Length)
                throw reader.Error();
            return value;
        }

        private Exception Error()
        {
            return new DataServiceException(400, "Invalid JSON in the request body at position " + pos + ".");
        }

        private void SkipSpace()
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                pos++;
        }

        private char Peek()
        {
            SkipSpace();
            if (pos >= text.Length)
                throw Error();
            return text[pos];
        }

        private void Expect(char c)
        {
            if (Peek() != c)
                throw Error();
            pos++;
        }

        /// <summary>
        /// This stub reads objects, strings, numbers, true, false and null, but not JSON arrays: a
        /// '[' ends in the 400 error. The WCF Data Services JSON reader accepts arrays in request
        /// bodies.
        /// </summary>
        private object ReadValue()
        {
            char c = Peek();
            if (c == '{')
            {
                pos++;
                var obj = new List<KeyValuePair<string, object>>();
                if (Peek() == '}')
                {
                    pos++;
                    return obj;
                }
                while (true)
                {
                    string name = ReadString();
                    Expect(':');
                    obj.Add(new KeyValuePair<string, object>(name, ReadValue()));
                    if (Peek() == ',')
                    {
                        pos++;
                        continue;
                    }
                    Expect('}');
                    return obj;
                }
            }
            if (c == '"')
                return ReadString();
            foreach (var word in new[] { "true", "false", "null" })
            {
                if (string.CompareOrdinal(text, pos, word, 0, word.Length) == 0)
                {
                    pos += word.Length;
                    return word == "null" ? null : (object)(word == "true");
                }
            }
            int start = pos;
            while (pos < text.Length && "+-0123456789.eE".IndexOf(text[pos]) >= 0)
                pos++;
            string number = text.Substring(start, pos - start);
            long l;
            double d;
            if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                return l;
            if (number.Length > 0 && double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d;
            throw Error();
        }

        private string ReadString()
        {
            Expect('"');
            var sb = new StringBuilder();
            while (pos < text.Length)
            {
                char c = text[pos++];
                if (c == '"')
                    return sb.ToString();
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (pos >= text.Length)
                    break;
                c = text[pos++];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (pos + 4 > text.Length)
                            throw Error();
                        sb.Append((char)int.Parse(text.Substring(pos, 4), NumberStyles.HexNumber));
                        pos += 4;
                        break;
                    default: sb.Append(c); break;
                }
            }
            throw Error();
        }
    }
}

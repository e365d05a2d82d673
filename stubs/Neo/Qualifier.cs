// Stand-in for the Neo object-relational mapper: a qualifier, the AND of conditions on column values, each
// condition true when the column compares as asked with any of its values. Parsed from the qualifier strings
// the code writes ("ProviderUid = {0} AND Inactive = 0", "CompletedByUid = NULL", 'quoted' literals) or
// built by DynamicQualifier.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Neo.Core
{
    public class Qualifier
    {
        private static readonly Regex Token = new Regex(
            @"\G\s*(?:\{(?<arg>\d+)\}|'(?<str>(?:[^']|'')*)'|(?<op>!=|=)|(?<num>\d+)|(?<word>[A-Za-z_][\w.]*))");

        internal readonly List<Condition> Conditions = new List<Condition>();

        internal class Condition
        {
            public string Path;
            public string Operator;
            public object[] Values;
        }

        public static Qualifier Parse(string format, object[] args)
        {
            args = args ?? new object[] { null };
            var tokens = new List<Match>();
            int position = 0;
            for (Match m = Token.Match(format); m.Success && m.Length > 0; m = Token.Match(format, position))
            {
                tokens.Add(m);
                position = m.Index + m.Length;
            }
            if (format.Substring(position).Trim().Length > 0)
            {
                throw new ArgumentException("Cannot parse qualifier: " + format);
            }
            var qualifier = new Qualifier();
            for (int i = 0; i < tokens.Count; i += 4)
            {
                if (i + 2 >= tokens.Count || !tokens[i].Groups["word"].Success || !tokens[i + 1].Groups["op"].Success)
                {
                    throw new ArgumentException("Cannot parse qualifier: " + format);
                }
                if (i + 3 < tokens.Count && !tokens[i + 3].Groups["word"].Value.Equals("AND", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Only AND joins conditions: " + format);
                }
                Match value = tokens[i + 2];
                object operand;
                if (value.Groups["arg"].Success)
                {
                    operand = args[int.Parse(value.Groups["arg"].Value)];
                }
                else if (value.Groups["str"].Success)
                {
                    operand = value.Groups["str"].Value.Replace("''", "'");
                }
                else if (value.Groups["num"].Success)
                {
                    operand = int.Parse(value.Groups["num"].Value);
                }
                else if (value.Groups["word"].Value.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                {
                    operand = null;
                }
                else
                {
                    throw new ArgumentException("Cannot parse qualifier value: " + format);
                }
                qualifier.Add(tokens[i].Groups["word"].Value, tokens[i + 1].Groups["op"].Value, new[] { operand });
            }
            return qualifier;
        }

        internal void Add(string path, string op, object[] values)
        {
            Conditions.Add(new Condition { Path = path, Operator = op, Values = values });
        }

        public bool Matches(EntityObject entity)
        {
            return Conditions.All(c => c.Values.Any(v => Holds(entity.GetPathValue(c.Path), c.Operator, v)));
        }

        private static bool Holds(object column, string op, object value)
        {
            if (column == null || value == null)
            {
                bool bothNull = column == null && value == null;
                return op == "=" ? bothNull : op == "!=" && !bothNull;
            }
            int order = Compare(column, value);
            switch (op)
            {
                case "=": return order == 0;
                case "!=": return order != 0;
                case "<=": return order <= 0;
                default: return order >= 0;
            }
        }

        /// <summary>Compares a column value with a value of the qualifier, converting the one to the other's kind.</summary>
        internal static int Compare(object a, object b)
        {
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }
            if (a is Guid || b is Guid)
            {
                return ToGuid(a).CompareTo(ToGuid(b));
            }
            if (a is bool || b is bool)
            {
                return ToBool(a).CompareTo(ToBool(b));
            }
            if (a is DateTime || b is DateTime)
            {
                return Convert.ToDateTime(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDateTime(b, CultureInfo.InvariantCulture));
            }
            if (IsNumber(a) && IsNumber(b))
            {
                return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
            }
            return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsNumber(object value)
        {
            return value is int || value is long || value is short || value is byte || value is decimal || value is double || value is float || value.GetType().IsEnum;
        }

        private static Guid ToGuid(object value)
        {
            return value is Guid ? (Guid)value : new Guid(value.ToString());
        }

        private static bool ToBool(object value)
        {
            string text = value.ToString();
            return value is bool ? (bool)value : text != "0" && !text.Equals("false", StringComparison.OrdinalIgnoreCase);
        }
    }
}

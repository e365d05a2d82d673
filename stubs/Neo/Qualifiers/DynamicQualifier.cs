// Stand-in for the Neo object-relational mapper: builds a qualifier in code, an AND of conditions that may
// follow relation paths such as Visit.PatientUid.
using System.Linq;

namespace Neo.Core.Qualifiers
{
    public class DynamicQualifier
    {
        private readonly Qualifier qualifier = new Qualifier();

        public enum ComparisonType
        {
            Equal,
            GreaterThanOrEqual,
            LessThanOrEqual,
            Equals = Equal,
            GreaterThanOrEquals = GreaterThanOrEqual
        }

        public Qualifier Qualifer
        {
            get { return qualifier; }
        }

        public void AppendCondition(string propertyPath, ComparisonType comparison, object value)
        {
            qualifier.Add(propertyPath, Operator(comparison), new[] { value });
        }

        /// <summary>One condition that holds when the path compares as asked with any of the values.</summary>
        public void AppendMultipleOrCondition<T>(string propertyPath, ComparisonType comparison, T[] values)
        {
            qualifier.Add(propertyPath, Operator(comparison), values.Cast<object>().ToArray());
        }

        private static string Operator(ComparisonType comparison)
        {
            switch (comparison)
            {
                case ComparisonType.Equal: return "=";
                case ComparisonType.GreaterThanOrEqual: return ">=";
                default: return "<=";
            }
        }
    }
}

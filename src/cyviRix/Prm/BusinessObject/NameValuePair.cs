/*
 * Maps a name/value row. Its factory answers the LoadEPCSGoldUnknownNDC query in code, and every
 * other query name passes to the base factory.
 */
using System;
using System.Linq;
using Neo.Core;
using Neo.Core.Qualifiers;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A name and value returned by a stored query.
    /// </summary>
    public class NameValuePair : EntityObject
    {
        public NameValuePair() : base("NameValuePair", "NameValuePairUid")
        {
        }

        public string Name
        {
            get { return GetValue<string>("Name"); }
            set { SetValue("Name", value); }
        }

        public string Value
        {
            get { return GetValue<string>("Value"); }
            set { SetValue("Value", value); }
        }
    }

    public class NameValuePairFactory : ObjectFactory<NameValuePair>
    {
        public NameValuePairFactory(ObjectContext context) : base(context)
        {
        }

        /// <summary>
        /// LoadEPCSGoldUnknownNDC (@medid): the distinct NDCs recorded on prescription lines of that drug, each as
        /// Name and Value.
        /// </summary>
        public override IEntityObjectList<NameValuePair> FetchEntityList(string queryName, params object[] args)
        {
            if (queryName != "LoadEPCSGoldUnknownNDC")
            {
                return base.FetchEntityList(queryName, args);
            }
            DynamicQualifier dq = new DynamicQualifier();
            // args is a flat list of parameter names and values, and the value is taken from the
            // element after "@medid". For example, args {"@medid", 1234} gives 1234. If "@medid"
            // is absent, IndexOf returns -1 and args[0] is used.
            dq.AppendCondition("FDB_MEDID", DynamicQualifier.ComparisonType.Equal, args[Array.IndexOf(args, "@medid") + 1]);
            // Blank or null NDCs are dropped and duplicates collapse, so lines with NDC "A", "A"
            // and "" give one pair. Both Name and Value carry the NDC.
            var ndcs = new FetchSpecification<MedicationSIG>(Context) { Qualifier = dq.Qualifer }.GetObjects()
                .Select(s => s.NDC).Where(n => !string.IsNullOrEmpty(n)).Distinct();
            return new EntityObjectList<NameValuePair>(ndcs.Select(n => new NameValuePair { Name = n, Value = n }));
        }
    }
}

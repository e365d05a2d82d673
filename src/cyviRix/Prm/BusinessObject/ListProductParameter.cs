/*
 * Entity object for a named parameter whose value may sit in separate typed columns: string, XML,
 * bool and Guid. An inactive flag sits beside them. ListProductParameterFactory is its typed
 * factory over an ObjectContext.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A product parameter, found by its fixed uid or its name.
    /// </summary>
    public class ListProductParameter : EntityObject
    {
        public ListProductParameter() : base("ListProductParameter", "ListProductParameterUid")
        {
        }

        public string ParameterName
        {
            get { return GetValue<string>("ParameterName"); }
            set { SetValue("ParameterName", value); }
        }

        /// <summary>
        /// Each value type has its own column; reading StringValue does not see what was stored in
        /// GuidValue or BoolValue.
        /// </summary>
        public string StringValue
        {
            get { return GetValue<string>("StringValue"); }
            set { SetValue("StringValue", value); }
        }

        public string XMLValue
        {
            get { return GetValue<string>("XMLValue"); }
            set { SetValue("XMLValue", value); }
        }

        public bool BoolValue
        {
            get { return GetValue<bool>("BoolValue"); }
            set { SetValue("BoolValue", value); }
        }

        public Guid GuidValue
        {
            get { return GetValue<Guid>("GuidValue"); }
            set { SetValue("GuidValue", value); }
        }

        public bool Inactive
        {
            get { return GetValue<bool>("Inactive"); }
            set { SetValue("Inactive", value); }
        }

        /// <summary>
        /// BoolValueNull and BoolValue read and write the same "BoolValue" column, so setting
        /// either one changes the other. This one is typed bool?, so it can carry null.
        /// </summary>
        public bool? BoolValueNull
        {
            get { return GetValue<bool?>("BoolValue"); }
            set { SetValue("BoolValue", value); }
        }
    }

    public class ListProductParameterFactory : ObjectFactory<ListProductParameter>
    {
        public ListProductParameterFactory(ObjectContext context) : base(context)
        {
        }
    }
}

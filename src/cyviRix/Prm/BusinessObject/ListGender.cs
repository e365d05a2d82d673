using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A gender of the lookup list, with its ANSI code (M, F, U).
    /// </summary>
    public class ListGender : EntityObject
    {
        public ListGender() : base("ListGender", "ListGenderUid")
        {
        }

        public Guid ListGenderUid
        {
            get { return GetValue<Guid>("ListGenderUid"); }
            set { SetValue("ListGenderUid", value); }
        }

        public string ANSICode
        {
            get { return GetValue<string>("ANSICode"); }
            set { SetValue("ANSICode", value); }
        }
    }
}

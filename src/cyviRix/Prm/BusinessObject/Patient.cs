using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A patient; its key is the uid of the person.
    /// </summary>
    public class Patient : EntityObject
    {
        public Patient() : base("Patient", "PersonUid")
        {
        }

        public Guid PersonUid
        {
            get { return GetValue<Guid>("PersonUid"); }
            set { SetValue("PersonUid", value); }
        }

        public Person Person
        {
            get { return GetRelated<Person>(PersonUid); }
        }
    }
}

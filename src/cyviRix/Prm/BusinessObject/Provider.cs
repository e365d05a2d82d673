/*
 * Maps a prescriber row with its e-prescribing switch and DEA value. Person reads back the person
 * whose uid is this row's key, and the factory adds nothing to ObjectFactory.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A prescriber; its key is the uid of the person.
    /// </summary>
    public class Provider : EntityObject
    {
        /// <summary>
        /// The second base argument names PersonUid as the key column, so a provider row and its
        /// person share one key and each person has at most one provider row.
        /// </summary>
        public Provider() : base("Provider", "PersonUid")
        {
        }

        public Guid PersonUid
        {
            get { return GetValue<Guid>("PersonUid"); }
            set { SetValue("PersonUid", value); }
        }

        public bool IsePrescribingEnabled
        {
            get { return GetValue<bool>("IsePrescribingEnabled"); }
            set { SetValue("IsePrescribingEnabled", value); }
        }

        public string DEA
        {
            get { return GetValue<string>("DEA"); }
            set { SetValue("DEA", value); }
        }

        public Person Person
        {
            get { return GetRelated<Person>(PersonUid); }
        }
    }

    public class ProviderFactory : ObjectFactory<Provider>
    {
        public ProviderFactory(ObjectContext context) : base(context)
        {
        }
    }
}

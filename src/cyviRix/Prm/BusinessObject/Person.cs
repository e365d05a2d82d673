/*
 * Maps a Person row with name parts, a birthdate, and the uids of a gender and an address. Gender
 * and Address1 load related rows by those uids. ProviderPerson and UserPRMPerson take the first
 * child row keyed by PersonUid. FullName and FullDisplayName build display text from the name
 * columns.
 */
using System;
using System.Linq;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// The demographics of a person, patient or provider.
    /// </summary>
    public class Person : EntityObject
    {
        public Person() : base("Person", "PersonUid")
        {
        }

        public Guid PersonUid
        {
            get { return GetValue<Guid>("PersonUid"); }
            set { SetValue("PersonUid", value); }
        }

        public string LastName
        {
            get { return GetValue<string>("LastName"); }
            set { SetValue("LastName", value); }
        }

        public string FirstName
        {
            get { return GetValue<string>("FirstName"); }
            set { SetValue("FirstName", value); }
        }

        public string MiddleName
        {
            get { return GetValue<string>("MiddleName"); }
            set { SetValue("MiddleName", value); }
        }

        public string Suffix
        {
            get { return GetValue<string>("Suffix"); }
            set { SetValue("Suffix", value); }
        }

        public string Prefix
        {
            get { return GetValue<string>("Prefix"); }
            set { SetValue("Prefix", value); }
        }

        public DateTime Birthdate
        {
            get { return GetValue<DateTime>("Birthdate"); }
            set { SetValue("Birthdate", value); }
        }

        public Guid GenderUid
        {
            get { return GetValue<Guid>("GenderUid"); }
            set { SetValue("GenderUid", value); }
        }

        public Guid Address1Uid
        {
            get { return GetValue<Guid>("Address1Uid"); }
            set { SetValue("Address1Uid", value); }
        }

        public ListGender Gender
        {
            get { return GetRelated<ListGender>(GenderUid); }
        }

        public Address Address1
        {
            get { return GetRelated<Address>(Address1Uid); }
        }

        /// <summary>
        /// Null or empty parts are dropped before joining. For example, FirstName "Ann" with
        /// LastName null gives "Ann", not "Ann ".
        /// </summary>
        public string FullName
        {
            get { return string.Join(" ", new[] { FirstName, LastName }.Where(n => !string.IsNullOrEmpty(n))); }
        }

        /// <summary>
        /// LastName is always followed by a comma, even when it is empty. LastName "Lee", FirstName
        /// "Ann" and MiddleName null give "Lee, Ann", and a last name alone gives "Lee, ".
        /// </summary>
        public string FullDisplayName
        {
            get { return LastName + ", " + string.Join(" ", new[] { FirstName, MiddleName }.Where(n => !string.IsNullOrEmpty(n))); }
        }

        /// <summary>
        /// Takes the first Provider whose PersonUid matches, or null when there is none.
        /// UserPRMPerson below works the same way for UserPRM rows.
        /// </summary>
        public Provider ProviderPerson
        {
            get { return GetChildren<Provider>("PersonUid", PersonUid).FirstOrDefault(); }
        }

        public UserPRM UserPRMPerson
        {
            get { return GetChildren<UserPRM>("PersonUid", PersonUid).FirstOrDefault(); }
        }
    }
}

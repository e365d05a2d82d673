/*
 * Maps a PRM login account onto EntityObject values keyed by PersonUid, and reaches the owning
 * Person through GetRelated with that same uid. The factory only ties the type to an
 * ObjectContext.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A PRM login account; its key is the uid of the person it belongs to.
    /// </summary>
    public class UserPRM : EntityObject
    {
        public UserPRM() : base("UserPRM", "PersonUid")
        {
        }

        public Guid PersonUid
        {
            get { return GetValue<Guid>("PersonUid"); }
            set { SetValue("PersonUid", value); }
        }

        public string Login
        {
            get { return GetValue<string>("Login"); }
            set { SetValue("Login", value); }
        }

        public string SID
        {
            get { return GetValue<string>("SID"); }
            set { SetValue("SID", value); }
        }

        /// <summary>
        /// Has no setter, so the linked person changes only when PersonUid is set, and PersonUid
        /// also serves as this account's key.
        /// </summary>
        public Person Person
        {
            get { return GetRelated<Person>(PersonUid); }
        }
    }

    public class UserPRMFactory : ObjectFactory<UserPRM>
    {
        public UserPRMFactory(ObjectContext context) : base(context)
        {
        }
    }
}

/*
 * Maps one membership row linking a user group uid to a person uid. A person in several groups has
 * one row per group.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// The membership of a person in a user group.
    /// </summary>
    public class RelListUserGroupPerson : EntityObject
    {
        public RelListUserGroupPerson() : base("RelListUserGroupPerson", "RelListUserGroupPersonUid")
        {
        }

        public Guid ListUserGroupUid
        {
            get { return GetValue<Guid>("ListUserGroupUid"); }
            set { SetValue("ListUserGroupUid", value); }
        }

        public Guid PersonUid
        {
            get { return GetValue<Guid>("PersonUid"); }
            set { SetValue("PersonUid", value); }
        }
    }
}

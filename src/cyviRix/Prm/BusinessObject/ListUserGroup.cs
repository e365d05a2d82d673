/*
 * Entity object for a user group. HasUserInGroup tests membership through the
 * RelListUserGroupPerson link children, and ListUserGroupFactory is its typed factory.
 */
using System;
using System.Linq;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A user group, such as the clinical administrators.
    /// </summary>
    public class ListUserGroup : EntityObject
    {
        public ListUserGroup() : base("ListUserGroup", "ListUserGroupUid")
        {
        }

        public Guid ListUserGroupUid
        {
            get { return GetValue<Guid>("ListUserGroupUid"); }
            set { SetValue("ListUserGroupUid", value); }
        }

        public bool HasUserInGroup(Guid personUid)
        {
            // The group's link rows are loaded by ListUserGroupUid, then searched for the given
            // PersonUid. A group with no links gives false.
            return GetChildren<RelListUserGroupPerson>("ListUserGroupUid", ListUserGroupUid).Any(m => m.PersonUid == personUid);
        }
    }

    public class ListUserGroupFactory : ObjectFactory<ListUserGroup>
    {
        public ListUserGroupFactory(ObjectContext context) : base(context)
        {
        }
    }
}

/*
 * Maps a MessageUser row that pairs a message uid with a user uid, one row per recipient. Both
 * uids are read and written by column name.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A recipient of an inbox message.
    /// </summary>
    public class MessageUser : EntityObject
    {
        public MessageUser() : base("MessageUser", "MessageUserUid")
        {
        }

        public Guid MessageUid
        {
            get { return GetValue<Guid>("MessageUid"); }
            set { SetValue("MessageUid", value); }
        }

        public Guid UserUid
        {
            get { return GetValue<Guid>("UserUid"); }
            set { SetValue("UserUid", value); }
        }
    }
}

/*
 * Entity object for a postal address. Each property reads and writes the value stored under the
 * column name written as its string literal, through the base GetValue and SetValue. The line,
 * city, state and zip fields may each be null.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A postal address.
    /// </summary>
    public class Address : EntityObject
    {
        /// <summary>
        /// The base receives the entity name and its key column name; the key is exposed as
        /// AddressUid below.
        /// </summary>
        public Address() : base("Address", "AddressUid")
        {
        }

        public Guid AddressUid
        {
            get { return GetValue<Guid>("AddressUid"); }
            set { SetValue("AddressUid", value); }
        }

        /// <summary>
        /// The column names are plain strings, so a typo or rename here silently points the
        /// property at a different stored value.
        /// </summary>
        public string Address1
        {
            get { return GetValue<string>("Address1"); }
            set { SetValue("Address1", value); }
        }

        public string Address2
        {
            get { return GetValue<string>("Address2"); }
            set { SetValue("Address2", value); }
        }

        public string City
        {
            get { return GetValue<string>("City"); }
            set { SetValue("City", value); }
        }

        public string State
        {
            get { return GetValue<string>("State"); }
            set { SetValue("State", value); }
        }

        public string Zip
        {
            get { return GetValue<string>("Zip"); }
            set { SetValue("Zip", value); }
        }
    }
}

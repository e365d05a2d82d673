/*
 * Maps the practice settings row, with its name and main address uid. It comes with a factory that
 * adds nothing to the base ObjectFactory.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// The practice's settings.
    /// </summary>
    public class PracticeSettings : EntityObject
    {
        public PracticeSettings() : base("PracticeSettings", "PracticeSettingsUid")
        {
        }

        public string Name
        {
            get { return GetValue<string>("Name"); }
            set { SetValue("Name", value); }
        }

        public Guid MainAddressUid
        {
            get { return GetValue<Guid>("MainAddressUid"); }
            set { SetValue("MainAddressUid", value); }
        }

        /// <summary>
        /// Resolves MainAddressUid to its Address row through GetRelated.
        /// </summary>
        public Address MainAddress
        {
            get { return GetRelated<Address>(MainAddressUid); }
        }
    }

    public class PracticeSettingsFactory : ObjectFactory<PracticeSettings>
    {
        public PracticeSettingsFactory(ObjectContext context) : base(context)
        {
        }
    }
}

/*
 * Entity object for an integration partner, with test-mode and inactive flags.
 * ListIntegrationPartnerFactory is its typed factory over an ObjectContext.
 */
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// An integration partner such as the e-prescribing network.
    /// </summary>
    public class ListIntegrationPartner : EntityObject
    {
        public ListIntegrationPartner() : base("ListIntegrationPartner", "ListIntegrationPartnerUid")
        {
        }

        /// <summary>
        /// Both flags are independent. A partner may be inactive and in test mode at the same time;
        /// nothing here combines them.
        /// </summary>
        public bool TestMode
        {
            get { return GetValue<bool>("TestMode"); }
            set { SetValue("TestMode", value); }
        }

        public bool Inactive
        {
            get { return GetValue<bool>("Inactive"); }
            set { SetValue("Inactive", value); }
        }
    }

    public class ListIntegrationPartnerFactory : ObjectFactory<ListIntegrationPartner>
    {
        public ListIntegrationPartnerFactory(ObjectContext context) : base(context)
        {
        }
    }
}

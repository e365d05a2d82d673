/*
 * Maps a provider's EPCS row, keyed by ProviderUid. It holds the authentication user name, copies
 * of name and DEA, signature XML and an Inactive flag. Provider resolves the key back to its
 * Provider row, and the factory adds nothing to ObjectFactory.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A provider's EPCS record: the enable, vouch, amend and EPCS Gold signature XML.
    /// </summary>
    public class ProviderEPCS : EntityObject
    {
        /// <summary>
        /// The key column is ProviderUid, so there is one EPCS row per provider and it shares that
        /// provider's key.
        /// </summary>
        public ProviderEPCS() : base("ProviderEPCS", "ProviderUid")
        {
        }

        public Guid ProviderUid
        {
            get { return GetValue<Guid>("ProviderUid"); }
            set { SetValue("ProviderUid", value); }
        }

        public string AuthenticationUserName
        {
            get { return GetValue<string>("AuthenticationUserName"); }
            set { SetValue("AuthenticationUserName", value); }
        }

        /// <summary>
        /// LastName, FirstName and DEA live in this row beside those on Person and Provider, so the
        /// values can differ from them.
        /// </summary>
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

        public string DEA
        {
            get { return GetValue<string>("DEA"); }
            set { SetValue("DEA", value); }
        }

        /// <summary>
        /// The signature is stored as a raw XML string, which this class neither parses nor checks.
        /// </summary>
        public string DigitalSignatureXML
        {
            get { return GetValue<string>("DigitalSignatureXML"); }
            set { SetValue("DigitalSignatureXML", value); }
        }

        public bool Inactive
        {
            get { return GetValue<bool>("Inactive"); }
            set { SetValue("Inactive", value); }
        }

        public Provider Provider
        {
            get { return GetRelated<Provider>(ProviderUid); }
        }
    }

    public class ProviderEPCSFactory : ObjectFactory<ProviderEPCS>
    {
        public ProviderEPCSFactory(ObjectContext context) : base(context)
        {
        }
    }
}

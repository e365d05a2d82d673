using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A provider's directory entry at a service site: identifiers, address and e-prescribing flags.
    /// </summary>
    public class ProviderDirectory : EntityObject
    {
        public ProviderDirectory() : base("ProviderDirectory", "ProviderDirectoryUid")
        {
        }

        public Guid ProviderDirectoryUid
        {
            get { return GetValue<Guid>("ProviderDirectoryUid"); }
            set { SetValue("ProviderDirectoryUid", value); }
        }

        public Guid ProviderUid
        {
            get { return GetValue<Guid>("ProviderUid"); }
            set { SetValue("ProviderUid", value); }
        }

        public Guid ServiceSiteUid
        {
            get { return GetValue<Guid>("ServiceSiteUid"); }
            set { SetValue("ServiceSiteUid", value); }
        }

        public string NPI
        {
            get { return GetValue<string>("NPI"); }
            set { SetValue("NPI", value); }
        }

        public string DEANumber
        {
            get { return GetValue<string>("DEANumber"); }
            set { SetValue("DEANumber", value); }
        }

        public string SPI
        {
            get { return GetValue<string>("SPI"); }
            set { SetValue("SPI", value); }
        }

        public string FirstName
        {
            get { return GetValue<string>("FirstName"); }
            set { SetValue("FirstName", value); }
        }

        public string LastName
        {
            get { return GetValue<string>("LastName"); }
            set { SetValue("LastName", value); }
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

        public string SocialSecurity
        {
            get { return GetValue<string>("SocialSecurity"); }
            set { SetValue("SocialSecurity", value); }
        }

        public Guid AddressUid
        {
            get { return GetValue<Guid>("AddressUid"); }
            set { SetValue("AddressUid", value); }
        }

        public bool Inactive
        {
            get { return GetValue<bool>("Inactive"); }
            set { SetValue("Inactive", value); }
        }

        public bool IsEPCSEnabled
        {
            get { return GetValue<bool>("IsEPCSEnabled"); }
            set { SetValue("IsEPCSEnabled", value); }
        }

        public bool IsNewRxEnabled
        {
            get { return GetValue<bool>("IsNewRxEnabled"); }
            set { SetValue("IsNewRxEnabled", value); }
        }

        public Provider Provider
        {
            get { return GetRelated<Provider>(ProviderUid); }
        }

        public Address Address
        {
            get { return GetRelated<Address>(AddressUid); }
        }

        public string SocialSecurityStripDashes
        {
            get { return SocialSecurity == null ? null : new string(SocialSecurity.Where(char.IsDigit).ToArray()); }
        }

        /// <summary>
        /// The NPI of this entry is enrolled at the EPCS vendor with an active DEA grant, as recorded in
        /// the provider's EPCS record.
        /// </summary>
        public bool IsEPCSGoldEnabled
        {
            get { return IsEnrolled() && GoldNPI().Elements("DEA").Any(d => d.Value == "ACTIVE"); }
        }

        /// <summary>
        /// The DEA number of this entry has an active grant under its enrolled NPI.
        /// </summary>
        public bool IsEPCSGoldDEAEnabled
        {
            get { return IsEnrolled() && GoldNPI().Elements("DEA").Any(d => (string)d.Attribute("value") == DEANumber && d.Value == "ACTIVE"); }
        }

        /// <summary>
        /// The DEA number of this entry already has a grant, of any status, under its NPI.
        /// </summary>
        public bool IsEPCSGoldDEAInGrantStatus
        {
            get { return GoldNPI().Elements("DEA").Any(d => (string)d.Attribute("value") == DEANumber); }
        }

        /// <summary>
        /// The active directory entry of the provider at the service site, or null.
        /// </summary>
        public static ProviderDirectory GetProviderDirectory(Provider provider, Guid serviceSiteUid)
        {
            if (provider == null)
            {
                return null;
            }
            return new ProviderDirectoryFactory(provider.Context).FindFirst("ProviderUid = {0} AND ServiceSiteUid = {1} AND Inactive = 0", provider.PersonUid, serviceSiteUid);
        }

        private bool IsEnrolled()
        {
            return GoldNPI().Elements("PrescriberStatus").Any(s => s.Value == "ENROLLED");
        }

        /// <summary>
        /// The NPI element of this entry in the EPCS Gold part of the provider's EPCS record; empty when there is none.
        /// </summary>
        private XElement GoldNPI()
        {
            ProviderEPCS pe = new ProviderEPCSFactory(Context).FindObject(ProviderUid);
            if (pe == null || string.IsNullOrEmpty(pe.DigitalSignatureXML) || string.IsNullOrEmpty(NPI))
            {
                return new XElement("NPI");
            }
            return XDocument.Parse(pe.DigitalSignatureXML).XPathSelectElements("/EnableEPCSSignature/EPCSGold/NPIList/NPI")
                .FirstOrDefault(n => (string)n.Attribute("value") == NPI) ?? new XElement("NPI");
        }
    }

    public class ProviderDirectoryFactory : ObjectFactory<ProviderDirectory>
    {
        public ProviderDirectoryFactory(ObjectContext context) : base(context)
        {
        }
    }
}

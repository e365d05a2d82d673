using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using cyviRix.Framework.Interfaces;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject.Account
{
    /// <summary>
    /// The product's licence check. The practice's licences come from the product's licence
    /// service, which this library does not reach, so no licence is granted here: every feature
    /// counts 0 licences.
    /// </summary>
    public class LicenseVerification
    {
        /// <summary>The number of licences of a feature the practice holds.</summary>
        public int GetLicenseCount(IDBContext prmDatabase, string licenseName)
        {
            return 0;
        }

        /// <summary>The number of EPCS licences in use: the NPIs other than the one given that are enrolled for EPCS.</summary>
        public int EPCSLicenseCounts(IDBContext prmDatabase, string npi)
        {
            using (ObjectContext context = prmDatabase.GetObjectContext("LicenseVerification"))
            {
                return new ProviderEPCSFactory(context).Find("Inactive = 0")
                    .Where(pe => !string.IsNullOrEmpty(pe.DigitalSignatureXML))
                    .SelectMany(pe => XDocument.Parse(pe.DigitalSignatureXML).XPathSelectElements("/EnableEPCSSignature/EPCSGold/NPIList/NPI[PrescriberStatus='ENROLLED']"))
                    .Select(n => (string)n.Attribute("value"))
                    .Where(n => n != npi)
                    .Distinct()
                    .Count();
            }
        }
    }
}

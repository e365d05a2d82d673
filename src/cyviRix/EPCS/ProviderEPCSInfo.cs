/*
 * Settable holder for a provider's EPCS details: identity fields, DEA number, authentication user
 * name, an ObjectContext and a digital-signature XML string.
 */
using System;
using Neo.Core;

namespace cyviRix.EPCS
{
    public class ProviderEPCSInfo
    {
        public ObjectContext Context;
        public bool IsCreated { get; set; }
        public Guid ProviderUid { get; set; }
        public string AuthenticationUserName { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string DEA { get; set; }
        #region PDMP variables
        public string DigitalSignatureXML { get; set; }
        #endregion

        public ProviderEPCSInfo() { }
    }
}

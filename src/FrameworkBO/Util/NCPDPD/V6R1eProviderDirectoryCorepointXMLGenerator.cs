/*
 * Builds one XML request document with root ProviderDirectoryRequest from an action string, a
 * request id and a directory entry. The entry's identifiers, name, address fields and EPCS flag go
 * under a Prescriber element. The caller decides what is done with the returned document.
 */
using System;
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;

namespace FrameworkBO.Util.NCPDPD
{
    /// <summary>
    /// Builds the prescriber directory (eProviderDirectory v6.1) request for a directory entry.
    /// </summary>
    public class V6R1eProviderDirectoryCorepointXMLGenerator
    {
        public XDocument GenerateProviderDirectoryRequest(string action, ProviderDirectory providerDirectory, Guid requestId)
        {
            // providerDirectory must not be null, since its Address is read first. A null Address
            // does not remove the Address element: each of its five children is still written, but
            // with null content, so they come out as empty elements.
            Address address = providerDirectory.Address;
            // Element order is fixed by this single expression. The Guid is written in its default
            // hyphenated form. The EPCS flag is written as a bool, which XElement renders as
            // "true" or "false".
            return new XDocument(new XElement("ProviderDirectoryRequest",
                new XElement("Action", action),
                new XElement("RequestId", requestId.ToString()),
                new XElement("Prescriber",
                    new XElement("SPI", providerDirectory.SPI),
                    new XElement("NPI", providerDirectory.NPI),
                    new XElement("DEANumber", providerDirectory.DEANumber),
                    new XElement("LastName", providerDirectory.LastName),
                    new XElement("FirstName", providerDirectory.FirstName),
                    new XElement("Address",
                        new XElement("AddressLine1", address == null ? null : address.Address1),
                        new XElement("AddressLine2", address == null ? null : address.Address2),
                        new XElement("City", address == null ? null : address.City),
                        new XElement("State", address == null ? null : address.State),
                        new XElement("ZipCode", address == null ? null : address.Zip)),
                    new XElement("EPCS", providerDirectory.IsEPCSEnabled))));
        }
    }
}

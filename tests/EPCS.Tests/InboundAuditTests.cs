/*
 * Checks how EPCSNetInbound.Audit records the answer to a signed prescription's transmission.
 * Transmission rebuilds the outbound XML from a signed RelVisitMedication and can change the drug
 * name, leave out the signature attributes or attach a refill request. AuditSubTypes reads back,
 * in the engine's order, the audit sub types recorded for that prescription. Each expected
 * sequence starts with Ready and Signed from the signing step, followed by one entry per Audit
 * call.
 */
using System.Linq;
using System.Xml.Linq;
using cyviRix.EPCS;
using cyviRix.Prm.BusinessObject;
using Xunit;

namespace EPCS.Tests
{
    [Collection("Engine")]
    public class InboundAuditTests
    {
        [Fact]
        public void ATransmissionIsAuditedAsAResponseOnlyWhenItsDataStillMatchesTheSignature()
        {
            var practice = new Practice();
            Provider provider = practice.AddProvider("Ina", "Inbound", "6666666665", "AI6666660");
            practice.EnableEPCS(provider);
            RelVisitMedication rvm = practice.AddPrescription(provider, "2", 0);
            practice.Medication(provider, rvm).Sign();

            // Unchanged data, a success status and the signature attached: the only one of the
            // four calls expected to be audited as Response.
            EPCSNetInbound.Audit(practice.Database, Transmission(rvm, rvm.MedicationSIG.Name), "Delivered", true);
            // The signature values still come from the real signature, but the drug name no longer
            // matches what was signed, so FailResponse.
            EPCSNetInbound.Audit(practice.Database, Transmission(rvm, "Altered drug"), "Delivered", true);
            // Matching data, but a status passed with false is expected to give FailResponse as
            // well.
            EPCSNetInbound.Audit(practice.Database, Transmission(rvm, rvm.MedicationSIG.Name), "Rejected", false);
            // No signature attributes at all; also FailResponse.
            EPCSNetInbound.Audit(practice.Database, Transmission(rvm, rvm.MedicationSIG.Name, signed: false), "Delivered", true);

            // AuditSubTypes keeps the engine's order, so the four Audit calls map one to one onto
            // the last four entries.
            Assert.Equal(new[] { "Ready", "Signed", "Response", "FailResponse", "FailResponse", "FailResponse" }, AuditSubTypes(rvm));
        }

        [Fact]
        public void ARefillAcceptIsCheckedAgainstTheRefillRequestItAnswers()
        {
            var practice = new Practice();
            Provider provider = practice.AddProvider("Rae", "Refill", "6666666673", "AR6666664");
            practice.EnableEPCS(provider);
            // One refill with eRxRefillAccept set makes this prescription the answer to a refill
            // request.
            RelVisitMedication rvm = practice.AddPrescription(provider, "3", 1);
            rvm.eRxRefillAccept = true;
            MessageERxRefillRequest request = practice.Context.CreateObject<MessageERxRefillRequest>();
            request.RelVisitMedicationUid = rvm.RelVisitMedicationUid;
            // The refill request is built in the namespace of the SCRIPT standard message.
            XNamespace x = "http://www.ncpdp.org/schema/SCRIPT";
            XElement address = new XElement(x + "Address", new XElement(x + "AddressLine1", "9 Elm St"), new XElement(x + "City", "Springfield"),
                new XElement(x + "State", "IL"), new XElement(x + "ZipCode", "62704"));
            // The prescriber, patient and address match what AddProvider and AddVisit create, and
            // the drug name and quantity 30 match the SIG. The directions differ from
            // sig.DetailPatientInstructions, yet the test still expects Response.
            request.MessageXML = new XElement(x + "Message", new XElement(x + "Body", new XElement(x + "RefillRequest",
                new XElement(x + "Prescriber", new XElement(x + "Name", new XElement(x + "LastName", "Refill"), new XElement(x + "FirstName", "Rae")), address),
                new XElement(x + "Patient", new XElement(x + "Name", new XElement(x + "LastName", "Patient"), new XElement(x + "FirstName", "Pat")), address),
                new XElement(x + "MedicationPrescribed", new XElement(x + "DrugDescription", rvm.MedicationSIG.Name),
                    new XElement(x + "Quantity", new XElement(x + "Value", "30")), new XElement(x + "Directions", "1 tablet at bedtime")))))
                .ToString();
            // Stores the request and the eRxRefillAccept flag before signing and auditing.
            practice.Context.SaveChanges();
            practice.Medication(provider, rvm).Sign();

            // The stored request message travels inside the transmission, which is what the accept
            // is compared against.
            EPCSNetInbound.Audit(practice.Database, Transmission(rvm, rvm.MedicationSIG.Name, refillMessage: request.MessageXML), "Delivered", true);

            // With a refill request that agrees, the transmission is audited as Response.
            Assert.Equal(new[] { "Ready", "Signed", "Response" }, AuditSubTypes(rvm));
        }

        /// <summary>
        /// Filters the engine's accumulated audits by prescription uid, so entries from other tests
        /// and prescriptions drop out. Casting a missing element to string gives null, which never
        /// matches.
        /// </summary>
        private static string[] AuditSubTypes(RelVisitMedication rvm)
        {
            return EngineFixture.Engine.Audits.Where(a => (string)a.Element("RelVisitMedicationUid") == rvm.RelVisitMedicationUid.ToString())
                .Select(a => (string)a.Element("AuditSubType")).ToArray();
        }

        /// <summary>
        /// The outbound transmission of a prescription as the inbound answer carries it back, with its signature or
        /// without, and with the refill request it accepts.
        /// </summary>
        private static string Transmission(RelVisitMedication rvm, string drugName, bool signed = true, string refillMessage = null)
        {
            // DigitalSignatureXML is the signature stored by Sign, so the prescription must
            // already be signed before this is called.
            XElement signature = XElement.Parse(rvm.DigitalSignatureXML);
            MedicationSIG sig = rvm.MedicationSIG;
            // The provider's directory entry at the visit's site supplies the prescriber block.
            ProviderDirectory entry = ProviderDirectory.GetProviderDirectory(sig.Provider, rvm.Visit.ServiceSiteUid);
            Person patient = rvm.Visit.Patient.Person;
            // When signed is false the null array adds nothing, so the root has no signature
            // attributes; a null refillMessage likewise adds no element, since LINQ to XML skips
            // null content.
            return new XElement("eRxOutbound",
                signed ? new[] {
                    new XAttribute("DigitalSignatureDigestValue", (string)signature.Element("DigestValue")),
                    new XAttribute("DigitalSignatureSignatureValue", (string)signature.Element("SignatureValue")),
                    new XAttribute("DigitalSignatureX509Data", (string)signature.Element("X509Data")) } : null,
                refillMessage == null ? null : new XElement("MessageERxRefillRequest", new XAttribute("MessageXML", refillMessage)),
                new XElement("RelVisitMedication",
                    new XAttribute("RelVisitMedicationUid", rvm.RelVisitMedicationUid),
                    new XAttribute("CustomerNumber", Practice.CustomerNumber),
                    new XElement("MedicationSIG",
                        new XAttribute("ControlledScheduleTag", sig.ControlledScheduleTag), new XAttribute("Name", drugName),
                        new XAttribute("Strength", sig.Strength), new XAttribute("WrittenDate", sig.WrittenDate),
                        new XAttribute("RefillQuantity", sig.RefillQuantity), new XAttribute("NDC", sig.NDC),
                        new XElement("ProviderDirectory",
                            new XAttribute("DEANumber", entry.DEANumber), new XAttribute("LastName", entry.LastName),
                            new XAttribute("FirstName", entry.FirstName), new XAttribute("Address1", entry.Address.Address1),
                            new XAttribute("City", entry.Address.City), new XAttribute("State", entry.Address.State), new XAttribute("Zip", entry.Address.Zip)),
                        new XElement("SIGDetail",
                            new XAttribute("Quantity", sig.DetailQuantity), new XAttribute("Direction", sig.DetailPatientInstructions),
                            new XAttribute("Comment", sig.DetailFillInstructions)))),
                new XElement("Pharmacy", new XAttribute("PharmacyID", sig.Pharmacy.MasterPharmacy.PharmacyID)),
                new XElement("Provider", new XAttribute("PersonUid", sig.ProviderUid)),
                new XElement("Patient",
                    new XAttribute("PersonUid", patient.PersonUid), new XAttribute("LastName", patient.LastName),
                    new XAttribute("FirstName", patient.FirstName), new XAttribute("Address1", patient.Address1.Address1),
                    new XAttribute("City", patient.Address1.City), new XAttribute("State", patient.Address1.State),
                    new XAttribute("Zip", patient.Address1.Zip))).ToString();
        }
    }
}

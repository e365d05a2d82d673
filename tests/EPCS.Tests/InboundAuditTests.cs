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

            EPCSNetInbound.Audit(practice.Database, Transmission(rvm, rvm.MedicationSIG.Name), "Delivered", true);
            EPCSNetInbound.Audit(practice.Database, Transmission(rvm, "Altered drug"), "Delivered", true);
            EPCSNetInbound.Audit(practice.Database, Transmission(rvm, rvm.MedicationSIG.Name), "Rejected", false);

            var entries = EngineFixture.Engine.Audits.Where(a => (string)a.Element("RelVisitMedicationUid") == rvm.RelVisitMedicationUid.ToString())
                .Select(a => (string)a.Element("AuditSubType")).ToArray();
            Assert.Equal(new[] { "Ready", "Signed", "Response", "FailResponse", "FailResponse" }, entries);
        }

        /// <summary>The outbound transmission of a signed prescription as the inbound answer carries it back.</summary>
        private static string Transmission(RelVisitMedication rvm, string drugName)
        {
            XElement signature = XElement.Parse(rvm.DigitalSignatureXML);
            MedicationSIG sig = rvm.MedicationSIG;
            ProviderDirectory entry = ProviderDirectory.GetProviderDirectory(sig.Provider, rvm.Visit.ServiceSiteUid);
            Person patient = rvm.Visit.Patient.Person;
            return new XElement("eRxOutbound",
                new XAttribute("DigitalSignatureDigestValue", (string)signature.Element("DigestValue")),
                new XAttribute("DigitalSignatureSignatureValue", (string)signature.Element("SignatureValue")),
                new XAttribute("DigitalSignatureX509Data", (string)signature.Element("X509Data")),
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

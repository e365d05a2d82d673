/*
 * Tests medication signing through EPCSNetMedication for a provider whose EPCS the constructor
 * enables. xUnit builds a new instance, and so a new Practice, for every test and every InlineData
 * row. The cases are a signing of two prescriptions and refusals by schedule, refill count and
 * pharmacy, each with its reason in the exception message. Two more are a refusal when nothing is
 * marked ready and prescriptions whose notes were moved or freed after marking.
 */
using System.Collections.Generic;
using cyviRix.EPCS;
using cyviRix.Prm.BusinessObject;
using Xunit;

namespace EPCS.Tests
{
    [Collection("Engine")]
    public class MedicationSigningTests
    {
        /// <summary>
        /// A fresh practice database for each test, since the class is constructed per test.
        /// </summary>
        private readonly Practice practice = new Practice();
        private readonly Provider provider;

        public MedicationSigningTests()
        {
            provider = practice.AddProvider("Mia", "Medic", "3333333332", "AM3333336");
            practice.EnableEPCS(provider);
        }

        [Fact]
        public void SignsEachMarkedPrescriptionAndQueuesThem()
        {
            RelVisitMedication first = practice.AddPrescription(provider, "2", 0);
            // The second prescription joins the first's visit, so one signing step covers both.
            RelVisitMedication second = practice.AddPrescription(provider, "3", 2, sameVisit: first);
            EPCSNetMedication signing = practice.Medication(provider, first, second);

            signing.Sign();
            // Finish is called after Sign and is expected to return true.
            Assert.True(signing.Finish());
            // Saved so the separate context below reads the stored signature.
            practice.Context.SaveChanges();

            RelVisitMedication stored = new RelVisitMedicationFactory(practice.Database.GetObjectContext("check")).FindObject(first.RelVisitMedicationUid);
            Assert.True(EPCSNet.ValidateMedicationSignature(stored, practice.Server));
            // first is checked from storage and second in memory; both must validate.
            Assert.True(EPCSNet.ValidateMedicationSignature(second, practice.Server));
            Assert.Equal(2, signing.MedicationMarkedReadyList.Count);
            Assert.Contains(EngineFixture.Engine.Audits, a => (string)a.Element("AuditType") == "Medication" && (string)a.Element("AuditSubType") == "Queued"
                && (string)a.Element("ProviderUid") == provider.PersonUid.ToString());
        }

        [Theory]
        [InlineData("2", 1, true, "Refills not allowed on Schedule II drugs.")]
        [InlineData("4", 6, true, "Maximum refills of 5 exceeded for Schedule IV drug")]
        [InlineData("1", 0, true, "Schedule I drugs can not be ePrescribed.")]
        [InlineData("3", 0, false, "Pharmacy is not set up to receive EPCS.")]
        public void RefusesWhatMayNotBeSignedWithItsReason(string schedule, short refills, bool epcsPharmacy, string reason)
        {
            RelVisitMedication rvm = practice.AddPrescription(provider, schedule, refills, epcsPharmacy);

            var error = Assert.Throws<EPCSNetSignatureException>(() => practice.Medication(provider, rvm).Sign());

            Assert.Contains(reason, error.Message);
            // A refused signing leaves the signature column null.
            Assert.True(rvm.IsDBNullValue("DigitalSignatureXML"));
        }

        [Fact]
        public void RefusesToSignWhenNothingIsMarkedReady()
        {
            RelVisitMedication rvm = practice.AddPrescription(provider, "2", 0);
            EPCSNetMedication signing = practice.Medication(provider, rvm);
            // Unticking the only prescription leaves nothing marked ready.
            signing.ClickCheckBoxMarkReadyEPCS(rvm.RelVisitMedicationUid.ToString(), false);

            Assert.Equal("No medications marked ready to prescribe", Assert.Throws<EPCSNetSignatureException>(() => signing.Sign()).Message);
        }

        [Fact]
        public void MovedOrDroppedNotesChangeTheSignedTextSoTheRecordNoLongerMatches()
        {
            RelVisitMedication moved = practice.AddPrescription(provider, "2", 0);
            RelVisitMedication dropped = practice.AddPrescription(provider, "2", 0);
            EPCSNetMedication moving = practice.Medication(provider, moved);
            EPCSNetMedication dropping = practice.Medication(provider, dropped);
            // The checkbox calls back with the prescription uid and this.checked, and it is
            // enabled while the notes are unchanged.
            string html = moving.GenerateMarkReadyHTML("epcs", "print", "status", "click", moved.RelVisitMedicationUid);
            Assert.Contains("epcs.ClickCheckBoxMarkReadyEPCS(\"" + moved.RelVisitMedicationUid + "\", this.checked)", html);
            Assert.DoesNotContain("disabled", html);

            // Moving the notes of one prescription and freeing those of the other both change the
            // text that is signed, so each Sign fails its own validation.
            moving.SetNotesMove(new List<System.Guid> { moved.RelVisitMedicationUid });
            dropping.SetNotesFree(new List<System.Guid> { dropped.RelVisitMedicationUid });

            Assert.Equal("Error validating medication signature", Assert.Throws<EPCSNetSignatureException>(() => moving.Sign()).Message);
            Assert.Equal("Error validating medication signature", Assert.Throws<EPCSNetSignatureException>(() => dropping.Sign()).Message);
            // No valid signature is left on the moved prescription after the refused Sign.
            Assert.False(EPCSNet.ValidateMedicationSignature(moved, practice.Server));
        }
    }
}

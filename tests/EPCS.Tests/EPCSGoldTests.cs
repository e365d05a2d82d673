/*
 * Drives EPCSGold through its flows end to end. These are organisation set-up, invite through
 * identity proofing and approval to enrolment, signing a prescription at the vendor and following
 * its status, pharmacy answers, the drug check, and one enrolled provider approving another. Each
 * test makes its own practice and provider, calls EPCSGold, and posts the returned requests with
 * Practice.Post. It then checks the result through the practice context, through a separate
 * "check" context on the same database, and through the audits, directory updates and vendor
 * labels gathered by EngineFixture.Engine. Script and Inbound build the NCPDP messages that stand
 * for pharmacy answers to a given outbound transmission.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CaldeTro;
using cyviRix.EPCS;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.NonEntityObjects;
using Xunit;

namespace EPCS.Tests
{
    [Collection("Engine")]
    public class EPCSGoldTests
    {
        private readonly Practice practice = new Practice();

        [Fact]
        public void ThePracticeIsRegisteredOnceAndItsKeyKept()
        {
            EPCSGold gold = practice.Gold();

            // The first call registers the practice and returns its key.
            string key = gold.SetOrganization(practice.Context);

            Assert.StartsWith("SmithJonesClinic_", key);
            // Reading the key back and calling set-up again both give the same key. The Single
            // assertion below then shows that the second call sent no second set-up transmission.
            Assert.Equal(key, EPCSGold.GetOrganization(practice.Context));
            Assert.Equal(key, gold.SetOrganization(practice.Context));
            // The repeat interval is read through a separate context. It is therefore checked as
            // saved data, not as a value held in the practice context.
            Assert.Equal("10", new JobScheduleFactory(practice.Database.GetObjectContext("check")).FindObject(SystemGuid.JobScheduledERxMonitor).JobRepeatInterval);
            Assert.Equal(Practice.CustomerNumber, EPCSGold.GetCustomerNumber(practice.Context));
            Assert.Single(new TransmissionOutboundFactory(practice.Context).Find("Description = {0}", "EPCSGold: WSSetUpOrganizationStatus"),
                t => t.Status == TransmissionOutbound.Statuss.Processed && t.RawMessage.Contains("Success"));

            // Clears the StringValue of the product parameter found by this fixed Guid, and saves
            // the change.
            ListProductParameter stored = new ListProductParameterFactory(practice.Context).FindObject(new System.Guid("3E15CBA0-DA47-46F2-A8C7-3E2DF1F715C4"));
            stored.StringValue = null;
            practice.Context.SaveChanges();
            // Even with that value cleared, set-up returns the same key. A separate context reads
            // it back, so it was saved again. A set-up transmission whose raw message contains
            // "302" is expected.
            Assert.Equal(key, gold.SetOrganization(practice.Context));
            Assert.Equal(key, EPCSGold.GetOrganization(practice.Database.GetObjectContext("check")));
            Assert.Contains(new TransmissionOutboundFactory(practice.Context).Find("Description = {0}", "EPCSGold: WSSetUpOrganizationStatus"), t => t.RawMessage.Contains("302"));
        }

        [Fact]
        public void AnInvitedPrescriberBecomesEPCSGoldAfterIdentityProofingAndApproval()
        {
            EPCSGold gold = practice.Gold();
            Provider provider = practice.AddProvider("Gil", "Gold", "7777777773", "AG7777771");
            ProviderDirectory entry = Practice.Directory(provider);
            // EPCS is switched off before the invite. The approval at the end is expected to
            // switch it on.
            entry.IsEPCSEnabled = false;

            Assert.Equal("Invite Status: INVITED", gold.InvitePrescriber(practice.Admin, entry, "gil@clinic.example"));
            Assert.Equal(new[] { entry.NPI }, EPCSGold.GetProviderNPIList(practice.Context, provider.PersonUid, false));
            // The status refresh is called with the last argument true, and the returned map is
            // keyed by NPI.
            Assert.Equal("INVITED", gold.GetPrescriberStatus(practice.Context, provider.PersonUid, true)[entry.NPI]);
            gold.SetTargetMessage(entry, "gil@clinic.example", practice.Admin.PersonUid);
            practice.Context.SaveChanges();
            Assert.True(EPCSGold.IsProviderInvited(practice.Context, provider.PersonUid));

            // The identity-proofing login is posted with the entry's NPI. After this the status
            // becomes IDPVERIFIED.
            Practice.Post(gold.POBLogin(provider.Person.UserPRMPerson, entry, true), entry.NPI);
            Assert.Equal("IDPVERIFIED", gold.GetPrescriberStatus(practice.Context, provider.PersonUid)[entry.NPI]);
            practice.Context.SaveChanges();
            Assert.True(EPCSGold.IsProviderIDProofed(practice.Context, provider.PersonUid));
            // Identity proofing alone is not enrolment. A signature rights message is expected in
            // the INVITED state, and the provider is not yet EPCS Gold.
            Assert.Contains(new MessageFactory(practice.Context).Find("MessageTypeUid = {0}", SystemGuid.EPCSSignatureRightsMessageType),
                m => ((Message_EPCS_Signature_Rights)m).MessageDataXML.CurrentState == MessageEpcsSignatureRightsData.EpcsSignatureRightsLifeCycleStates.INVITED);
            Assert.False(EPCSGold.IsProviderEPCSGold(practice.Context, provider.PersonUid));

            // Approval by the admin moves the status to ENROLLED. After saving, EPCS and the Gold
            // DEA are both enabled. A directory update carrying the NPI is sent, and a
            // GrantComplete audit names the entry as SigningInstance.
            Practice.Post(gold.LogicalAccessControl(practice.Admin, entry, entry.NPI, true), action: "approve");
            Assert.Equal("ENROLLED", gold.GetPrescriberStatus(practice.Context, provider.PersonUid)[entry.NPI]);
            practice.Context.SaveChanges();

            Assert.True(EPCSGold.IsProviderEPCSGold(practice.Context, provider.PersonUid));
            Assert.True(entry.IsEPCSEnabled);
            Assert.True(entry.IsEPCSGoldDEAEnabled);
            Assert.Contains(EngineFixture.Engine.DirectoryUpdates, d => (string)d.Element("Prescriber").Element("NPI") == entry.NPI);
            Assert.Contains(EngineFixture.Engine.Audits, a => (string)a.Element("AuditSubType") == "GrantComplete" && (string)a.Element("SigningInstance") == entry.ProviderDirectoryUid.ToString());
        }
    

        [Fact]
        public void APrescriptionSignedAtTheVendorMovesThroughItsStatusesToDelivered()
        {
            EPCSGold gold = practice.Gold();
            Provider provider = practice.AddProvider("Sid", "Signer", "8888888881", "AS8888880");
            ProviderDirectory entry = practice.MakeGold(gold, provider);
            // A unique order number per test keeps the vendor's labels and the audits of this
            // order apart from those of other tests that share the engine.
            string order = "ORDER-" + System.Guid.NewGuid().ToString("N");
            RelVisitMedication rvm = practice.AddGoldPrescription(provider, order);

            // Launching signing sets the prescription to the first awaiting status. The generated
            // post form must submit to the launch URL.
            EpcsUIResponse launch = gold.UILaunchSigningRequest(provider.Person.UserPRMPerson, entry, rvm.Visit, true);
            Assert.Equal(SystemGuid.eRxEPCSGold1AwaitUid, rvm.eRxStatusUid);
            Assert.Contains("action='" + launch.URL + "'", EPCSGold.GeneratePostHTML(launch));
            // Before the launch is posted, a status check leaves the prescription awaiting.
            gold.GetPrescriptionStatus(rvm.Visit);
            Assert.Equal(SystemGuid.eRxEPCSGold1AwaitUid, rvm.eRxStatusUid);
            Practice.Post(launch);
            // After the post, the status check moves it to transmitted.
            gold.GetPrescriptionStatus(rvm.Visit);
            Assert.Equal(SystemGuid.eRxEPCSGold4TransmittedUid, rvm.eRxStatusUid);
            TransmissionOutbound outbound = new TransmissionOutboundFactory(practice.Context).FindObject(rvm.eRxRequest.TransmissionInfo.OrderUid);
            // A Status answer from a pharmacy sender is applied to the outbound transmission. The
            // next status check then marks the prescription sent successfully.
            EPCSGold.UpdatePrescriptionStatus(practice.Server, Inbound(Script("Status", order, "Corner Pharmacy"), outbound), outbound, rvm.RelVisitMedicationUid);
            gold.GetPrescriptionStatus(rvm.Visit);

            Assert.Equal(SystemGuid.eRxSentSuccessfulStatusUid, rvm.eRxStatusUid);
            Assert.Equal(RelVisitMedication.Statuss.Sent, rvm.Status);
            var audits = EngineFixture.Engine.Audits.Where(a => (string)a.Element("RelVisitMedicationUid") == rvm.RelVisitMedicationUid.ToString()).ToArray();
            // The audits of this prescription must come in exactly this order. Each one's
            // AuditData must carry the medication's written date.
            Assert.Equal(new[] { "Signed", "Queued", "Send", "Response" }, audits.Select(a => (string)a.Element("AuditSubType")));
            Assert.All(audits, a => Assert.Equal(rvm.MedicationSIG.WrittenDate, (string)XElement.Parse((string)a.Element("AuditData")).Element("Medication").Element("WrittenDate")));
        }
    

        [Fact]
        public void AnOrderThePharmacyReportsInErrorIsFailedOnce()
        {
            EPCSGold gold = practice.Gold();
            Provider provider = practice.AddProvider("Erin", "Errant", "8888888899", "AE8888885");
            ProviderDirectory entry = practice.MakeGold(gold, provider);
            // The same flow runs twice, first keeping and then clearing the outbound
            // transmission's control XML. This shows which failure status each case ends in.
            foreach (bool withControl in new[] { true, false })
            {
                string order = "ORDER-" + System.Guid.NewGuid().ToString("N");
                RelVisitMedication rvm = practice.AddGoldPrescription(provider, order);
                Practice.Post(gold.UILaunchSigningRequest(provider.Person.UserPRMPerson, entry, rvm.Visit, true));
                gold.GetPrescriptionStatus(rvm.Visit);
                TransmissionOutbound outbound = new TransmissionOutboundFactory(practice.Context).FindObject(rvm.eRxRequest.TransmissionInfo.OrderUid);
                // The pharmacy answers with an Error body instead of a Status body.
                EPCSGold.UpdatePrescriptionStatus(practice.Server, Inbound(Script("Error", order, "Corner Pharmacy"), outbound), outbound, rvm.RelVisitMedicationUid);
                if (!withControl)
                {
                    outbound.TransmissionControlXML = null;
                }

                // The status check runs twice on purpose. The audit list below must still hold a
                // single FailSend, so the failure is applied only once.
                gold.GetPrescriptionStatus(rvm.Visit);
                gold.GetPrescriptionStatus(rvm.Visit);

                // With control XML the prescription ends as a sent failure. Without it, it stays
                // in the EPCS Gold error status. In both cases the transmission is not successful.
                Assert.Equal(withControl ? SystemGuid.eRxSentFailureStatusUid : SystemGuid.eRxEPCSGold5ErrorUid, rvm.eRxStatusUid);
                Assert.False(rvm.eRxRequest.TransmissionInfo.Successful);
                Assert.Equal(new[] { "Signed", "Queued", "Send", "FailSend" }, EngineFixture.Engine.Audits
                    .Where(a => (string)a.Element("RelVisitMedicationUid") == rvm.RelVisitMedicationUid.ToString()).Select(a => (string)a.Element("AuditSubType")));
            }
        }

        /// <summary>A Schedule II prescription of the provider not yet prescribed, for an EPCS pharmacy on the network.</summary>
        private RelVisitMedication ReadyForDrugCheck(Provider provider, string ndc)
        {
            RelVisitMedication rvm = practice.AddPrescription(provider, "2", 0);
            rvm.Prescribed = false;
            rvm.MedicationSIG.NDC = ndc;
            rvm.MedicationSIG.FederalDEAClassCode = "2";
            MasterPharmacy pharmacy = rvm.MedicationSIG.Pharmacy.MasterPharmacy;
            pharmacy.NPI = "1999999992";
            pharmacy.ServiceLevelCodeNull = 1;
            pharmacy.PharmacyClearinghouseUid = SystemGuid.PharmacyClearinghouseSureScriptsUid;
            // The clearinghouse is created only when the pharmacy's clearinghouse uid does not
            // resolve. This way repeated calls in one practice do not create it twice.
            if (pharmacy.PharmacyClearinghouse == null)
            {
                practice.Context.CreateObject<PharmacyClearinghouse>(SystemGuid.PharmacyClearinghouseSureScriptsUid);
            }
            SIGDetail detail = practice.Context.CreateObject<SIGDetail>();
            detail.MedicationSIGUid = rvm.MedicationSIGUid;
            detail.Quantity = " 30 ";
            detail.DirectionEPrescribe = "1 tablet every 6 hours as needed";
            practice.Context.SaveChanges();
            return rvm;
        }

        [Fact]
        public void TheDrugCheckCachesTheVendorsScheduleAndFallsBackToKnownNDCs()
        {
            EPCSGold gold = practice.Gold();
            Provider provider = practice.AddProvider("Dee", "Drug", "9999999990", "AD9999995");
            practice.MakeGold(gold, provider);
            // Only the first NDC is known to the vendor, with schedule "2".
            EngineFixture.Engine.Vendor.AddDrug("00406055201", "2", "Oxycodone 5 mg tablet");
            RelVisitMedication known = ReadyForDrugCheck(provider, "00406055201");
            RelVisitMedication unknown = ReadyForDrugCheck(provider, "99999999999");
            RelVisitMedication undirected = ReadyForDrugCheck(provider, "99999999998");
            // The third prescription loses its e-prescribing direction.
            undirected.MedicationSIG.FirstSIGDetail.DirectionEPrescribe = null;
            var both = new List<RelVisitMedication> { known, unknown, undirected };

            // The first check returns true. The prescription without a direction keeps its NDC,
            // while the one with an unknown NDC is expected to be given the known NDC.
            Assert.True(gold.GetEPCSDrugCheckRequest(both));
            Assert.Equal("99999999998", undirected.MedicationSIG.NDC);

            Assert.Equal("00406055201", unknown.MedicationSIG.NDC);
            // The vendor's schedule for the known drug is cached as one ScheduleEPCS row, read
            // through a separate context. It holds the schedule, prescriber state code and
            // pharmacy ID asserted here.
            ScheduleEPCS cached = Assert.Single(new ScheduleEPCSFactory(practice.Database.GetObjectContext("check")).Find("medid = {0}", known.MedicationSIG.FDB_MEDID));
            Assert.Equal((short)2, cached.Schedule);
            Assert.Equal("IL", cached.PrescriberStateCode);
            Assert.Equal("1400001", cached.PharmacyID);
            // Counts the drug-check transmissions so far. The second check then returns false and
            // must send no new one, being answered from the cache.
            int calls = new TransmissionOutboundFactory(practice.Context).Find("Description = {0}", "EPCSGold: WSGetEPCSDrugCheckRequest").Count;
            Assert.False(gold.GetEPCSDrugCheckRequest(both));
            Assert.Equal(calls, new TransmissionOutboundFactory(practice.Context).Find("Description = {0}", "EPCSGold: WSGetEPCSDrugCheckRequest").Count);
        }
    

        /// <summary>An NCPDP SCRIPT message of the body given for the order, as the pharmacy network sends it.</summary>
        private static string Script(string body, string orderNumber, string sender)
        {
            // The body element is named by the body argument, as in Status, Error or Verify. The
            // sender element is what lets a test tell a pharmacy's message from one sent under the
            // EPCSGold name.
            XNamespace ns = "http://www.ncpdp.org/schema/SCRIPT";
            return new XElement(ns + "Message",
                new XElement(ns + "Header", new XElement(ns + "PrescriberOrderNumber", orderNumber),
                    new XElement(ns + "SenderSoftware", new XElement(ns + "SenderSoftwareDeveloper", sender))),
                new XElement(ns + "Body", new XElement(ns + body))).ToString();
        }

        /// <summary>
        /// Wraps the script as UTF-8 and Base64 in a Response/ParsedContent message. RequestId is
        /// set to the outbound transmission's uid, which ties the answer to that transmission. The
        /// object is created in the practice context but not saved here.
        /// </summary>
        private TransmissionData Inbound(string script, TransmissionOutbound answered)
        {
            TransmissionData inbound = practice.Context.CreateObject<TransmissionData>();
            inbound.RawMessage = new XElement("Response", new XElement("ParsedContent", System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(script)))).ToString();
            inbound.RequestId = answered.TransmissionOutboundUid.ToString();
            return inbound;
        }

        [Fact]
        public void APharmacysStatusIsForwardedToTheVendorAndQueuesTheAudit()
        {
            EPCSGold gold = practice.Gold();
            Provider provider = practice.AddProvider("Ula", "Update", "1212121218", "AU1212128");
            practice.MakeGold(gold, provider);
            string order = "ORDER-" + System.Guid.NewGuid().ToString("N");
            RelVisitMedication rvm = practice.AddGoldPrescription(provider, order);
            // Signing is launched but never posted. The outbound transmission is set InProcess by
            // hand.
            gold.UILaunchSigningRequest(provider.Person.UserPRMPerson, Practice.Directory(provider), rvm.Visit, true);
            TransmissionOutbound outbound = new TransmissionOutboundFactory(practice.Context).FindObject(rvm.eRxRequest.TransmissionInfo.OrderUid);
            outbound.Status = TransmissionOutbound.Statuss.InProcess;

            // A message whose sender is EPCSGold is not forwarded: the call gives null and the
            // vendor gets no label for the order. The same message from a pharmacy sender is
            // forwarded and labelled RXDELIVEREDTOPHARMACY.
            Assert.Null(EPCSGold.UpdatePrescriptionStatus(practice.Server, Inbound(Script("Status", order, "EPCSGold"), outbound), outbound, rvm.RelVisitMedicationUid));
            Assert.Empty(EngineFixture.Engine.Vendor.PrescriptionLabels(order));
            Assert.NotNull(EPCSGold.UpdatePrescriptionStatus(practice.Server, Inbound(Script("Status", order, "Corner Pharmacy"), outbound), outbound, rvm.RelVisitMedicationUid));
            Assert.Equal(new[] { "RXDELIVEREDTOPHARMACY" }, EngineFixture.Engine.Vendor.PrescriptionLabels(order));

            // A Verify answer queued for audit completes the outbound transmission and adds a
            // Queued audit for the prescription.
            EPCSGold.InsertAuditQueued(practice.Database, Inbound(Script("Verify", order, "Corner Pharmacy"), outbound));

            Assert.Equal(TransmissionOutbound.Statuss.COMPLETED, outbound.Status);
            Assert.Contains(EngineFixture.Engine.Audits, a => (string)a.Element("AuditSubType") == "Queued" && (string)a.Element("RelVisitMedicationUid") == rvm.RelVisitMedicationUid.ToString());
        }

        [Fact]
        public void AnOrderTheVendorDoesNotKnowFailsWithAnNCPDPErrorMessage()
        {
            EPCSGold gold = practice.Gold();
            Provider provider = practice.AddProvider("Eve", "Error", "1313131316", "AE1313136");
            practice.MakeGold(gold, provider);
            RelVisitMedication rvm = practice.AddGoldPrescription(provider, "ORDER-UNKNOWN-" + System.Guid.NewGuid().ToString("N"));
            // The prescription is put in the awaiting status and saved, so the status job picks it
            // up.
            rvm.eRxStatusUid = SystemGuid.eRxEPCSGold1AwaitUid;
            practice.Context.SaveChanges();
            // The job reads the current server from PRMServerContext.Current. The finally block
            // clears it again so that no other test sees this practice's server.
            cyviRix.Framework.Context.PRMServerContext.Current = practice.Server;
            try
            {
                Assert.NotNull(gold.PrescriptionStatusJob());
            }
            finally
            {
                cyviRix.Framework.Context.PRMServerContext.Current = null;
            }

            // The outcome is read through a separate context, so only saved changes are checked.
            var check = practice.Database.GetObjectContext("check");
            RelVisitMedication failed = new RelVisitMedicationFactory(check).FindObject(rvm.RelVisitMedicationUid);
            TransmissionOutbound outbound = new TransmissionOutboundFactory(check).FindObject(failed.eRxRequest.TransmissionInfo.OrderUid);
            Assert.Equal(SystemGuid.eRxSentFailureStatusUid, failed.eRxStatusUid);
            // The vendor does not know the order, so the prescription fails with a message
            // starting "404: Prescription". The transmission is failed after 3 attempts.
            Assert.StartsWith("404: Prescription", failed.StatusMessage);
            Assert.Equal(TransmissionOutbound.Statuss.Failed, outbound.Status);
            Assert.Equal(3, outbound.NumberOfTransmissionAttempts);
            // Finds the answer stored for the outbound transmission by its RequestId. Exactly one
            // is expected, and its decoded content must hold an NCPDP Error element.
            var answer = new Neo.Core.Qualifiers.DynamicQualifier();
            answer.AppendCondition("RequestId", Neo.Core.Qualifiers.DynamicQualifier.ComparisonType.Equal, outbound.TransmissionOutboundUid.ToString());
            TransmissionData error = Assert.Single(new Neo.Core.FetchSpecification<TransmissionData>(check) { Qualifier = answer.Qualifer }.GetObjects());
            Assert.Contains("<Error>", System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(XElement.Parse(error.RawMessage).Element("ParsedContent").Value)));
        }
    

        [Fact]
        public void AnEPCSGoldProviderApprovesAnotherWhoThenLaunchesSigningForAPatient()
        {
            EPCSGold gold = practice.Gold();
            Provider first = practice.AddProvider("Flo", "First", "1818181815", "AF1818185");
            practice.MakeGold(gold, first);
            UserPRM approver = first.Person.UserPRMPerson;
            Provider second = practice.AddProvider("Seb", "Second", "1919191913", "AS1919193");
            ProviderDirectory entry = Practice.Directory(second);
            // Before approving, the admin cannot enable EPCS Gold for the second provider, while
            // the first provider, already enrolled, can.
            Assert.False(EPCSGold.CanEnableEPCSGold(practice.Admin, second.PersonUid));
            Assert.True(EPCSGold.CanEnableEPCSGold(approver, second.PersonUid));

            gold.InvitePrescriber(approver, entry, Practice.Email(second));
            gold.GetPrescriberStatus(practice.Context, second.PersonUid, true);
            Practice.Post(gold.POBLogin(second.Person.UserPRMPerson, entry, true), entry.NPI);
            // The approver approves by NPI alone, passing no directory entry, and the second
            // provider becomes ENROLLED.
            Practice.Post(gold.LogicalAccessControl(approver, null, entry.NPI, true), action: "approve");
            Assert.Equal("ENROLLED", gold.GetPrescriberStatus(practice.Context, second.PersonUid)[entry.NPI]);
            practice.Context.SaveChanges();
            Assert.True(EPCSGold.CanRevokeEPCSGold(approver, second.PersonUid));

            string order = "ORDER-" + System.Guid.NewGuid().ToString("N");
            RelVisitMedication rvm = practice.AddGoldPrescription(second, order);
            // This time signing is launched for the patient, not the visit. The launch is turned
            // into a Base64 HTML data URL. Because nothing is posted, the vendor has no label for
            // the order and the prescription stays awaiting.
            EpcsUIResponse launch = gold.UILaunchSigningRequest(second.Person.UserPRMPerson, entry, rvm.Visit.Patient, true);

            Assert.StartsWith("data:text/html;charset=utf-8;base64,", EPCSGold.GenerateBase64SigningUrl(launch));
            Assert.Empty(EngineFixture.Engine.Vendor.PrescriptionLabels(order));
            Assert.Equal(SystemGuid.eRxEPCSGold1AwaitUid, rvm.eRxStatusUid);
        }
    }
}

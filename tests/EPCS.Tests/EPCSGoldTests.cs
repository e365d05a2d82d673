using System.Linq;
using CaldeTro;
using cyviRix.EPCS;
using cyviRix.Prm.BusinessObject;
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

            string key = gold.SetOrganization(practice.Context);

            Assert.StartsWith("SmithJonesClinic_", key);
            Assert.Equal(key, EPCSGold.GetOrganization(practice.Context));
            Assert.Equal(key, gold.SetOrganization(practice.Context));
            Assert.Equal("10", new JobScheduleFactory(practice.Database.GetObjectContext("check")).FindObject(SystemGuid.JobScheduledERxMonitor).JobRepeatInterval);
            Assert.Equal(Practice.CustomerNumber, EPCSGold.GetCustomerNumber(practice.Context));
            Assert.Single(new TransmissionOutboundFactory(practice.Context).Find("Description = {0}", "EPCSGold: WSSetUpOrganizationStatus"),
                t => t.Status == TransmissionOutbound.Statuss.Processed && t.RawMessage.Contains("Success"));
            var twin = new Practice();
            Assert.StartsWith("SmithJonesClinic_", twin.Gold().SetOrganization(twin.Context));
        }

        [Fact]
        public void AnInvitedPrescriberBecomesEPCSGoldAfterIdentityProofingAndApproval()
        {
            EPCSGold gold = practice.Gold();
            Provider provider = practice.AddProvider("Gil", "Gold", "7777777773", "AG7777771");
            ProviderDirectory entry = Practice.Directory(provider);
            entry.IsEPCSEnabled = false;

            Assert.Equal("Invite Status: INVITED", gold.InvitePrescriber(practice.Admin, entry, "gil@clinic.example"));
            Assert.Equal("INVITED", gold.GetPrescriberStatus(practice.Context, provider.PersonUid, true)[entry.NPI]);
            practice.Context.SaveChanges();
            Assert.True(EPCSGold.IsProviderInvited(practice.Context, provider.PersonUid));

            Practice.Post(gold.POBLogin(provider.Person.UserPRMPerson, entry, true), entry.NPI);
            Assert.Equal("IDPVERIFIED", gold.GetPrescriberStatus(practice.Context, provider.PersonUid)[entry.NPI]);
            practice.Context.SaveChanges();
            Assert.True(EPCSGold.IsProviderIDProofed(practice.Context, provider.PersonUid));
            Assert.False(EPCSGold.IsProviderEPCSGold(practice.Context, provider.PersonUid));

            Practice.Post(gold.LogicalAccessControl(practice.Admin, entry, entry.NPI, true));
            Assert.Equal("ENROLLED", gold.GetPrescriberStatus(practice.Context, provider.PersonUid)[entry.NPI]);
            practice.Context.SaveChanges();

            Assert.True(EPCSGold.IsProviderEPCSGold(practice.Context, provider.PersonUid));
            Assert.True(entry.IsEPCSEnabled);
            Assert.True(entry.IsEPCSGoldDEAEnabled);
            Assert.Contains(EngineFixture.Engine.DirectoryUpdates, d => (string)d.Element("Prescriber").Element("NPI") == entry.NPI);
            Assert.Contains(EngineFixture.Engine.Audits, a => (string)a.Element("AuditSubType") == "GrantComplete" && (string)a.Element("SigningInstance") == entry.ProviderDirectoryUid.ToString());
        }
    }
}

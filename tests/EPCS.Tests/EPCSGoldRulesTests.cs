/*
 * Checks the business rules of EPCSGold outside the happy enrolment path. It covers which invites
 * are refused and in what order the checks are reported, the single inactive grant for a second
 * DEA entry, enrolment seen by an invite, revocation, and the small static text helpers. Each test
 * gets a fresh practice and an EPCSGold from practice.Gold(). Refusals are asserted by their exact
 * EPCSGoldException messages.
 */
using System.Linq;
using cyviRix.EPCS;
using cyviRix.Prm.BusinessObject;
using Xunit;

namespace EPCS.Tests
{
    [Collection("Engine")]
    public class EPCSGoldRulesTests
    {
        private readonly Practice practice = new Practice();
        /// <summary>
        /// A new EPCSGold is made per test by the constructor, so no state carries over between
        /// tests through it.
        /// </summary>
        private readonly EPCSGold gold;

        public EPCSGoldRulesTests()
        {
            gold = practice.Gold();
        }

        [Fact]
        public void AnInviteIsRefusedForAnUnauthorisedUserOrAnIncompleteEntry()
        {
            Provider provider = practice.AddProvider("Ray", "Refused", "1414141414", "AR1414144");
            ProviderDirectory entry = Practice.Directory(provider);

            // With a complete entry, an invite from the provider's own user is refused. An invite
            // from the practice admin gets past this check.
            Assert.Equal("User not authorized to invite for EPCS",
                Assert.Throws<EPCSGoldException>(() => gold.InvitePrescriber(provider.Person.UserPRMPerson, entry, "ray@clinic.example")).Message);
            // The changes that follow are cumulative, so they pin the order of the checks. With
            // only the DEA missing, the DEA message is given. With the NPI also missing, the NPI
            // message wins. Once the entry is also inactive, the inactive message wins over both
            // missing fields.
            entry.DEANumber = null;
            Assert.Equal("Provider Directory does not contain DEANumber", Assert.Throws<EPCSGoldException>(() => gold.InvitePrescriber(practice.Admin, entry, "ray@clinic.example")).Message);
            entry.NPI = null;
            Assert.Equal("Provider NPI not set", Assert.Throws<EPCSGoldException>(() => gold.InvitePrescriber(practice.Admin, entry, "ray@clinic.example")).Message);
            entry.Inactive = true;
            Assert.Equal("Provider Directory inactive", Assert.Throws<EPCSGoldException>(() => gold.InvitePrescriber(practice.Admin, entry, "ray@clinic.example")).Message);
        }

        [Fact]
        public void ASecondDEAIsGrantedInactiveOnceAndThenRefused()
        {
            Provider provider = practice.AddProvider("Ava", "Added", "1515151511", "AA1515151");
            ProviderDirectory first = Practice.Directory(provider);
            gold.InvitePrescriber(practice.Admin, first, "ava@clinic.example");
            // A second directory entry for the same provider copies NPI, name and address but has
            // a different DEA number. It is saved before the grant is requested.
            ProviderDirectory second = practice.Context.CreateObject<ProviderDirectory>();
            second.ProviderUid = provider.PersonUid;
            second.NPI = first.NPI;
            second.DEANumber = "AA2525252";
            second.FirstName = first.FirstName;
            second.LastName = first.LastName;
            second.AddressUid = first.AddressUid;
            practice.Context.SaveChanges();

            gold.AddInactiveGrant(practice.Admin, second);
            // The status is refreshed with the last argument true before the entry's grant flags
            // are read.
            gold.GetPrescriberStatus(practice.Context, provider.PersonUid, true);

            // The second DEA ends up in grant status but not enabled.
            Assert.True(second.IsEPCSGoldDEAInGrantStatus);
            Assert.False(second.IsEPCSGoldDEAEnabled);
            // Asking again for the same entry must be refused rather than granted twice.
            Assert.Equal("Provider DEA already added for EPCS", Assert.Throws<EPCSGoldException>(() => gold.AddInactiveGrant(practice.Admin, second)).Message);
        }

        [Fact]
        public void EnrolmentSeenThroughAnInviteEnablesNothingWithoutALicence()
        {
            Provider provider = practice.AddProvider("Lou", "Licence", "1616161619", "AL1616160");
            ProviderDirectory entry = practice.MakeGold(gold, provider);
            // Switches EPCS off on an entry that is already enrolled and saves it. The count of
            // directory updates is taken after that, so only updates caused by the invite would
            // change it.
            entry.IsEPCSEnabled = false;
            practice.Context.SaveChanges();
            int updates = EngineFixture.Engine.DirectoryUpdates.Count;

            // The invite reports the existing enrolment instead of inviting again. It must neither
            // switch EPCS back on nor send a directory update.
            Assert.Equal("Invite Status: ENROLLED", gold.InvitePrescriber(practice.Admin, entry, "lou@clinic.example"));

            Assert.False(entry.IsEPCSEnabled);
            Assert.Equal(updates, EngineFixture.Engine.DirectoryUpdates.Count);
        }

        [Fact]
        public void ALostEnrolmentIsAuditedAsARevocationAndSwitchesEPCSOff()
        {
            Provider provider = practice.AddProvider("Rex", "Revoked", "1717171717", "AR1717175");
            ProviderDirectory entry = practice.MakeGold(gold, provider);
            // With this provider made EPCS Gold in the practice, both the practice-wide check and
            // the per-entry check are expected to be true. The NPI list (last argument false) is
            // expected to hold just this entry's NPI.
            Assert.True(EPCSGold.IsFirstOrLastEPCSGold(practice.Context));
            Assert.True(EPCSGold.IsEPCSGoldEnabled(entry));
            Assert.Equal(new[] { entry.NPI }, EPCSGold.GetProviderNPIList(practice.Context, provider.PersonUid, false));

            // The access-control request is posted with the revoke action. The answer is expected
            // to name the revoked NPI.
            Assert.Contains("Revoked: " + entry.NPI, Practice.Post(gold.LogicalAccessControl(practice.Admin, entry, entry.NPI, true), action: "revoke"));
            // After revocation, the practice-wide status map gives DISABLED for the NPI.
            Assert.Equal("DISABLED", gold.GetPrescriberStatus(practice.Context)[entry.NPI]);

            Assert.False(EPCSGold.IsProviderEPCSGold(practice.Context, provider.PersonUid));
            Assert.False(entry.IsEPCSEnabled);
            // The revocation is audited as RevokeComplete, with the directory entry's uid as
            // SigningInstance.
            Assert.Contains(EngineFixture.Engine.Audits, a => (string)a.Element("AuditSubType") == "RevokeComplete" && (string)a.Element("SigningInstance") == entry.ProviderDirectoryUid.ToString());
        }

        [Fact]
        public void TextHelpersTrimChopAndFindTheOrderNumber()
        {
            // Four characters of "abc d" give "abc " and the trailing blank is dropped, leaving
            // "abc". A string shorter than the limit comes back unchanged.
            Assert.Equal("abc", EPCSGold.ChopString("abc d", 4));
            Assert.Equal("abc", EPCSGold.ChopString("abc", 4));
            // An all-blank string becomes null, and other strings are trimmed.
            Assert.Null(EPCSGold.BlankIsNull("  "));
            Assert.Equal("x", EPCSGold.BlankIsNull(" x "));
            // The order number is read from the OrderNumber attribute of either an eRxOutbound or
            // a MessageERxChangeRequest element.
            Assert.Equal("O-1", EPCSGold.ExtractOrderNumber("<Results><eRxOutbound OrderNumber='O-1'/></Results>"));
            Assert.Equal("C-2", EPCSGold.ExtractOrderNumber("<Results><MessageERxChangeRequest OrderNumber='C-2'/></Results>"));
            // Without either element, a 32-character value is returned instead of null.
            Assert.Equal(32, EPCSGold.ExtractOrderNumber("<Results/>").Length);
            // An unknown status text gives null instead of throwing.
            Assert.Null(EPCSGold.StringToPrescriberStatus("UNKNOWN"));
        }
    }
}

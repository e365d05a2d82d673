/*
 * Checks how one provider's EPCS rights let them enable, amend and revoke another provider's EPCS
 * record, with every step signed through the shared engine fixture. Each test builds a fresh
 * Practice with two providers and enables only the first, whose record then serves as the voucher
 * or co-signer. The signing objects are driven in a fixed order: sign, then Finish with the needed
 * signatures, then SaveChanges before the stored record is read back. The Engine collection keeps
 * these tests from running in parallel with others that share the fixture's audit list and signing
 * accounts.
 */
using AppService.Core.Models.EPCS;
using cyviRix.EPCS;
using cyviRix.Prm.BusinessObject;
using System.Xml.Linq;
using Neo.Core;
using Xunit;

namespace EPCS.Tests
{
    [Collection("Engine")]
    public class ProviderRightsTests
    {
        private readonly Practice practice = new Practice();
        private readonly Provider first;
        private readonly Provider second;
        /// <summary>
        /// The first provider's enabled record; the later enable, amend and revoke calls pass it as
        /// the already-enabled signer.
        /// </summary>
        private readonly ProviderEPCS firstEPCS;

        public ProviderRightsTests()
        {
            first = practice.AddProvider("Fay", "First", "1111111116", "AF1111119");
            second = practice.AddProvider("Sam", "Second", "2222222224", "AS2222228");
            firstEPCS = practice.EnableEPCS(first);
        }

        /// <summary>
        /// Reads through a separate "check" context, so the result shows only what was saved, and
        /// it is null once the record has been deleted.
        /// </summary>
        private ProviderEPCS Stored(Provider provider)
        {
            return new ProviderEPCSFactory(practice.Database.GetObjectContext("check")).FindObject(provider.PersonUid);
        }

        [Fact]
        public void AnEPCSProviderVouchesForAnotherProvider()
        {
            // Before vouching, the enabled first provider may enable the second, and IsFirstEPCS
            // reports false for the second.
            Assert.True(EPCSNet.CanEnableEPCS(first.Person.UserPRMPerson, second.PersonUid, practice.Server));
            Assert.False(EPCSNet.IsFirstEPCS(practice.Context, second.PersonUid));

            // Passing the first provider's record makes it the voucher, which is why an
            // EnableEPCSVouch audit signed by the first provider's login is expected.
            practice.EnableEPCS(second, firstEPCS);

            Assert.True(EPCSNet.ValidateSignatureEnableEPCS(Stored(second), practice.Server));
            Assert.Contains(EngineFixture.Engine.Audits, a => (string)a.Element("AuditType") == "EnableEPCSVouch" && (string)a.Element("SignerUserName") == first.Person.UserPRMPerson.Login);
        }

        [Fact]
        public void AnAmendmentAddsAPhoneDeviceUnderItsOwnUserName()
        {
            ProviderEPCS secondEPCS = practice.EnableEPCS(second, firstEPCS);
            // Registers the new device's account with the engine's signing service, so the
            // amendment can later sign under that user name.
            EngineFixture.Engine.Signing.AddAccount("sam.phone@clinic.example", Practice.Password, Practice.Code, true);
            var amend = new EPCSNetAmendProvider(practice.Server, Practice.CustomerNumber, "site-1", PinTypeEnum.HID, "frontdesk", "CLINIC", "WS-1",
                AmendTypeEnum.Add, second.PersonUid, secondEPCS);
            // Without AmendAuthenticationUserName the amendment refuses to sign, so the device
            // user name must be set before Sign.
            var unnamed = Assert.Throws<EPCSNetSignatureException>(() => amend.Sign());
            Assert.StartsWith("Invalid request for signing amend EPCS", unnamed.Message);
            amend.AmendAuthenticationUserName = "sam.phone@clinic.example";
            // The voucher signs by OTP and must target the same user name that the amendment adds.
            var vouch = Practice.SignedWithOTP(new EPCSNetAmendVouchProvider(practice.Server, Practice.CustomerNumber, "site-1", PinTypeEnum.OTP, "frontdesk",
                "CLINIC", "WS-1", AmendTypeEnum.Add, first.PersonUid, firstEPCS, secondEPCS));
            vouch.TargetAuthenticationUserName = "sam.phone@clinic.example";

            // The voucher's signature is made once and passed to both Finish calls, because the
            // amendment completes only with the voucher's signature and its own.
            XElement vouchSignature = vouch.Sign();
            Assert.True(vouch.Finish(vouchSignature));
            Assert.True(amend.Finish(vouchSignature, amend.Sign()));
            practice.Context.SaveChanges();

            // After the amendment, the HID device uses the new user name while OTP still resolves
            // to the provider's email, so a device was added and the existing one kept. The enable
            // signature also still validates.
            ProviderEPCSInfo stored = EPCSNet.ProviderEPCSToInfo(Stored(second));
            Assert.Equal("sam.phone@clinic.example", EPCSNet.DeviceAuthenticationUserName(stored, PinTypeEnum.HID));
            Assert.Equal(Practice.Email(second), EPCSNet.DeviceAuthenticationUserName(stored, PinTypeEnum.OTP));
            Assert.True(EPCSNet.ValidateSignatureEnableEPCS(Stored(second), practice.Server));
        }

        [Fact]
        public void TwoRevokeSignaturesDeleteTheRecordAndOneDoesNot()
        {
            ProviderEPCS secondEPCS = practice.EnableEPCS(second, firstEPCS);
            Assert.True(EPCSNet.CanAmendEPCS(first.Person.UserPRMPerson, second.PersonUid, practice.Server));
            Assert.True(EPCSNet.CanRevokeEPCS(first.Person.UserPRMPerson, second.PersonUid, practice.Server));
            // Two revoke requests for the same target: one signed by the first provider, one by
            // the target provider itself.
            var revoke = Practice.SignedWithOTP(new EPCSNetRevokeProvider(practice.Server, Practice.CustomerNumber, "site-1", PinTypeEnum.OTP, "frontdesk",
                "CLINIC", "WS-1", first.PersonUid, firstEPCS, secondEPCS));
            var revokeBySelf = Practice.SignedWithOTP(new EPCSNetRevokeProvider(practice.Server, Practice.CustomerNumber, "site-1", PinTypeEnum.OTP, "frontdesk",
                "CLINIC", "WS-1", second.PersonUid, secondEPCS, secondEPCS));

            // One signature alone is not enough, and Finish returns false.
            Assert.False(revoke.Finish(revoke.Sign()));
            Assert.True(revoke.Finish(revoke.Sign(), revokeBySelf.Sign()));
            practice.Context.SaveChanges();

            // Only the second provider's record is deleted; the first remains and is still
            // reported as a first EPCS provider through a fresh context.
            Assert.Null(Stored(second));
            Assert.NotNull(Stored(first));
            Assert.True(EPCSNet.IsFirstEPCS(practice.Database.GetObjectContext("check"), first.PersonUid));
        }
    }
}

/*
 * Exercises enabling EPCS for a provider, from a full grant to two kinds of refusal. A full grant
 * takes the provider's OTP signature and an administrator's vouch. One refusal is a vouch for a
 * target with no device user name, the other a wrong one-time code. Each test builds its own
 * Practice, so no database is shared. Audits are read from the one engine, whose list grows across
 * tests, so the checks filter by provider uid with Contains rather than counting.
 */
using System.Linq;
using AppService.Core.Models.EPCS;
using cyviRix.EPCS;
using cyviRix.Prm.BusinessObject;
using Xunit;

namespace EPCS.Tests
{
    [Collection("Engine")]
    public class EnableEPCSTests
    {
        [Fact]
        public void EnablesEPCSWithAnOTPSignatureAndAnAdministratorsVouch()
        {
            var practice = new Practice();
            Provider provider = practice.AddProvider("Paula", "Prescriber", "1234567893", "AP1234563");

            practice.EnableEPCS(provider);

            // Reads the record through a second object context, so the assertions rest on what was
            // saved rather than on the object held by practice.Context.
            ProviderEPCS stored = new ProviderEPCSFactory(practice.Database.GetObjectContext("check")).FindObject(provider.PersonUid);
            Assert.True(EPCSNet.ValidateSignatureEnableEPCS(stored, practice.Server));
            // The explanation is expected to be empty when the signature validates.
            Assert.Equal(string.Empty, EPCSNet.ExplainSignatureEnableEPCS(stored, practice.Server));
            Assert.Contains(EngineFixture.Engine.Audits, a => (string)a.Element("AuditType") == "EnableEPCSProvider" && (string)a.Element("AuditSubType") == "GrantComplete"
                && (string)a.Element("ProviderUid") == provider.PersonUid.ToString());
        }

        [Fact]
        public void TheFirstVouchRefusesATargetWithoutADeviceUserName()
        {
            var practice = new Practice();
            Provider provider = practice.AddProvider("Nell", "Noname", "1234567819", "AN7654320");
            // The provider's own OTP signature is made first so that a record exists to vouch for;
            // only the vouch step is under test.
            Practice.SignedWithOTP(new EPCSNetProvider(practice.Server, Practice.CustomerNumber, "site-1", PinTypeEnum.OTP, "frontdesk", "CLINIC", "WS-1",
                provider.PersonUid, provider, Practice.Email(provider), provider.DEA)).Sign();
            var vouch = new EPCSNetVouchUserPRM(practice.Server, Practice.CustomerNumber, "site-1", "admin", "CLINIC", "WS-1", practice.Admin.PersonUid,
                practice.Admin, new ProviderEPCSFactory(practice.Context).FindObject(provider.PersonUid));
            // Blanking the authentication user leaves the vouch target without a device user name,
            // which Sign must refuse.
            vouch.SetAuthenticationUser(string.Empty);

            var error = Assert.Throws<EPCSNetSignatureException>(() => vouch.Sign());
            // EndsWith rather than Equal, so any prefix in front of the reason is allowed.
            Assert.EndsWith("Provider must have an Device Authentication User Name specified for the given SPI.", error.Message);
        }

        [Fact]
        public void AWrongOneTimeCodeIsRefusedAndAudited()
        {
            var practice = new Practice();
            Provider provider = practice.AddProvider("Omar", "Other", "1234567801", "AO7654321");
            var enable = new EPCSNetProvider(practice.Server, Practice.CustomerNumber, "site-1", PinTypeEnum.OTP, "frontdesk", "CLINIC", "WS-1",
                provider.PersonUid, provider, Practice.Email(provider), provider.DEA);
            enable.EnterAuthenticationPassword(Practice.Password);
            // Any code other than Practice.Code, the one the account was registered with, must
            // fail the two-factor login.
            enable.EnterAuthenticationPin("000000");

            Assert.Throws<EPCSNetTFALoginException>(() => enable.Sign());
            // The failure is audited under the provider's uid even though no signature was
            // produced.
            Assert.Contains(EngineFixture.Engine.Audits, a => (string)a.Element("AuditSubType") == "FailTFALogin" && (string)a.Element("ProviderUid") == provider.PersonUid.ToString());
        }
    }
}

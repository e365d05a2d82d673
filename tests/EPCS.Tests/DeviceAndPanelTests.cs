/*
 * Tests the two signing front ends against failing devices and the sign-in panel: EPCSNetProvider,
 * which is built from a single provider, and EPCSNetMedication, which is built from a list of
 * prescriptions and the user who is logged on. The constructor builds a fresh practice and
 * provider for each test. Each test enters credentials through the Enter... methods in the order a
 * user would, then asserts on return values, thrown exceptions and the audits collected by the
 * shared EngineFixture.Engine.
 */
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;
using AppService.Core.Models.EPCS;
using cyviRix.EPCS;
using cyviRix.Prm.BusinessObject;
using Xunit;

namespace EPCS.Tests
{
    /// <summary>
    /// xUnit runs test classes of one collection one after another. The classes that read and
    /// append to the static EngineFixture.Engine lists therefore never run in parallel with each
    /// other.
    /// </summary>
    [Collection("Engine")]
    public class DeviceAndPanelTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so each test gets its own
        /// Practice and provider.
        /// </summary>
        private readonly Practice practice = new Practice();
        private readonly Provider provider;

        public DeviceAndPanelTests()
        {
            // The practice field initializer has already run at this point, so the provider is
            // added to this test's practice.
            provider = practice.AddProvider("Dan", "O'Device", "4444444440", "AD4444442");
        }

        /// <summary>
        /// Builds a signer for the test's provider with only the device type varying. The other
        /// string arguments are fixed values shared by the tests.
        /// </summary>
        private EPCSNetProvider Enable(PinTypeEnum device)
        {
            return new EPCSNetProvider(practice.Server, Practice.CustomerNumber, "site-1", device, "frontdesk", "CLINIC", "WS-1",
                provider.PersonUid, provider, Practice.Email(provider), provider.DEA);
        }

        [Fact]
        public void AUSBTokenThatIsNotConnectedIsAskedFor()
        {
            EPCSNetProvider enable = Enable(PinTypeEnum.USB);
            // No credential has been entered yet, so the signer reports no input at all. Entering
            // only the password is enough to flip this.
            Assert.False(enable.HasAnyAuthenticationInput);
            enable.EnterAuthenticationPassword("token-password");
            Assert.True(enable.HasAnyAuthenticationInput);

            // Having a password is not enough for a USB device. Sign is expected to throw rather
            // than return.
            var error = Assert.Throws<EPCSNetSignatureException>(() => enable.Sign());

            Assert.StartsWith("Please connect a token and try again.", error.Message);
            // The failed attempt must also leave a FailSign audit that carries the provider's uid
            // as ProviderUid.
            Assert.Contains(EngineFixture.Engine.Audits, a => (string)a.Element("AuditSubType") == "FailSign" && (string)a.Element("ProviderUid") == provider.PersonUid.ToString());
        }

        [Fact]
        public void APhoneThatDoesNotApproveRefusesTheSignature()
        {
            // Registers an account for the provider's address with the practice password and code,
            // and with the final argument false. Signing with the HID device type is then expected
            // to fail the two-factor login.
            EngineFixture.Engine.Signing.AddAccount(Practice.Email(provider), Practice.Password, Practice.Code, false);

            Assert.Throws<EPCSNetTFALoginException>(() => Enable(PinTypeEnum.HID).Sign());
        }

        [Fact]
        public void ASignerWhoIsNotTheLoggedOnUserMustSignInToTheDomainFirst()
        {
            practice.EnableEPCS(provider);
            UserPRM nurse = practice.AddUser("Nina", "Nurse");
            // Saves the EPCS setting and the new user so they are in the store that other contexts
            // opened on the practice's database read from.
            practice.Context.SaveChanges();
            // The domain users file is given one line: the provider's login under the CLINIC
            // domain and the Windows password "win-pass". The later wrong and right password
            // attempts are checked against this line.
            File.WriteAllText(ConfigurationManager.AppSettings["DomainUsersFile"], "CLINIC\\" + provider.Person.UserPRMPerson.Login + " win-pass\n");
            var list = Neo.Core.ObjectContext.EntityMapFactory.CreateEntityList<RelVisitMedication>();
            list.Add(practice.AddPrescription(provider, "2", 0));
            // The nurse is the logged-on user, while the prescription belongs to the provider.
            // This is the case where the signer must sign in to the domain first.
            var signing = new EPCSNetMedication(practice.Server, Practice.CustomerNumber, "site-1", PinTypeEnum.OTP, "nina", "CLINIC", "WS-2", nurse.PersonUid, list);

            Assert.False(signing.HasAnyAuthenticationInput);
            string panel = signing.GenerateSignatureHTML("epcs");
            // The provider's apostrophe must appear HTML-encoded as &#39; inside the single-quoted
            // value attribute.
            Assert.Contains("value='Dan O&#39;Device'", panel);
            // Every getElementById call in the panel's script whose id ends in the suffix passed
            // to GenerateSignatureHTML must have a matching element id in the same panel. This
            // ensures the script never looks up a missing control.
            foreach (Match device in Regex.Matches(panel, "getElementById\\(\"(\\w+Checkepcs)\"\\)"))
            {
                Assert.Contains("id='" + device.Groups[1].Value + "'", panel);
            }
            signing.EnterWindowsAuthenticationPassword("wrong");
            Assert.True(signing.HasAnyAuthenticationInput);
            // A wrong Windows password still counts as some input, but not as all the input
            // needed.
            Assert.False(signing.HasAllAuthenticationInput);
            Assert.Equal("Incorrect PRM Login", signing.ClickWindowsLogin());

            signing.EnterWindowsAuthenticationPassword("win-pass");
            signing.EnterPinType("OTP");
            signing.EnterAuthenticationPassword(Practice.Password);
            signing.EnterAuthenticationPin(Practice.Code);
            // With the right Windows password plus the OTP type, password and PIN, the login
            // returns an empty string instead of an error text.
            Assert.Equal(string.Empty, signing.ClickWindowsLogin());
            Assert.True(signing.HasAllAuthenticationInput);
            Assert.True(signing.DeviceHasPassword(PinTypeEnum.OTP));
            // Only the OTP device is expected to carry an authentication user name.
            Assert.Equal(new[] { PinTypeEnum.OTP }, signing.DevicesWithAuthenticationUserName().ToArray());
        }
    }
}

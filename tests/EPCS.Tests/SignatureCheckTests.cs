/*
 * Checks how EPCSNet decides whether to trust a signing certificate and a signature: through the
 * engine reached via practice.Server, through the SRX certificate list held in a product
 * parameter, or not at all. Signatures are also checked against the exact data they cover, and
 * remote exception type names are mapped back to local exceptions. Both the constructor and
 * Dispose clear the verify-public-key cache, so a verdict cached in one test cannot decide
 * another.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Corepoint;
using cyviRix.EPCS;
using cyviRix.Prm.BusinessObject;
using Xunit;

namespace EPCS.Tests
{
    [Collection("Engine")]
    public class SignatureCheckTests : IDisposable
    {
        private readonly Practice practice = new Practice();
        private readonly X509Certificate2 engineCertificate = EngineFixture.Engine.Signing.Certificate;
        /// <summary>
        /// A certificate from a new SigningService, which neither the engine nor the SRX list
        /// knows.
        /// </summary>
        private readonly X509Certificate2 unknownCertificate = new SigningService().Certificate;

        public SignatureCheckTests()
        {
            EPCSNet.ClearVerifyPublicKeyCache();
        }

        public void Dispose()
        {
            EPCSNet.ClearVerifyPublicKeyCache();
        }

        [Fact]
        public void TheEngineVouchesForItsOwnCertificateOnlyAndOnlyWhenAsked()
        {
            // With a null server the engine is not consulted, so even its own certificate is
            // rejected.
            Assert.False(EPCSNet.VerifyPublicKey(engineCertificate, null, true));
            Assert.False(EPCSNet.VerifyPublicKey(unknownCertificate, practice.Server, true));
            Assert.True(EPCSNet.VerifyPublicKey(engineCertificate, practice.Server, true));
            // The same engine certificate is also accepted when the check goes through the
            // database.
            Assert.True(ServerWindowsAuthentication.VerifyPublicKey(practice.Database, engineCertificate, true));
            Assert.NotEqual(string.Empty, EPCSNet.ExplainVerifyPublicKey(unknownCertificate));
        }

        [Fact]
        public void ACertificateAmongTheSRXCertificatesIsTrustedWithoutTheEngine()
        {
            // The parameter that the test expects SetSRXCertificates to load from. Its XML holds
            // each trusted certificate as base64 raw bytes under Certificates/Certificate.
            ListProductParameter srx = new ListProductParameterFactory(practice.Context).CreateObject(new Guid("519ED8FB-1131-4205-9669-ED1F5711518C"));
            srx.XMLValue = new XElement("Certificates", new XElement("Certificate", Convert.ToBase64String(unknownCertificate.RawData))).ToString();
            // The value is saved before SetSRXCertificates reads the context.
            practice.Context.SaveChanges();

            EPCSNet.SetSRXCertificates(practice.Context);

            Assert.True(EPCSNet.VerifySRXPublicKey(unknownCertificate, true));
            // With a null server only the SRX list decides, so the listed certificate passes and
            // the engine's own certificate now fails.
            Assert.True(EPCSNet.VerifyPublicKey(unknownCertificate, null, true));
            Assert.False(EPCSNet.VerifyPublicKey(engineCertificate, null, true));
        }

        [Fact]
        public void ASignatureVerifiesOnlyForTheDataSigned()
        {
            Provider provider = practice.AddProvider("Vic", "Verify", "5555555557", "AV5555553");
            ProviderEPCS record = practice.EnableEPCS(provider);
            // Digest, key and signature value are taken from the
            // ProviderSignature/DigitalSignature block of the stored XML.
            XElement signature = XDocument.Parse(record.DigitalSignatureXML).Root.Element("ProviderSignature").Element("DigitalSignature");
            string key = (string)signature.Element("X509Data");
            string value = (string)signature.Element("SignatureValue");

            Assert.True(EPCSNet.VerifySignature((string)signature.Element("DigestValue"), key, value, practice.Server, true));
            // The same key and signature value fail against the hash of other text.
            Assert.False(EPCSNet.VerifySignature(EPCSNet.HashValue("altered"), key, value, practice.Server, true));
            Assert.True(EPCSNet.IsProviderEPCSLegacy(record));
            // After DEA is changed from the signed value, the stored signature no longer
            // validates.
            record.DEA = "XX0000000";
            Assert.False(EPCSNet.ValidateSignatureEnableEPCS(record, practice.Server));
        }

        [Fact]
        public void RemoteExceptionsComeBackAsTheirOwnType()
        {
            // An empty type name returns without throwing.
            EPCSNet.RethrowRemoteSignatureException(string.Empty, "nothing");
            Assert.Throws<EPCSNetPRMLoginException>(() => EPCSNet.RethrowRemoteSignatureException("EPCSNetPRMLoginException", "m"));
            Assert.Throws<EPCSNetTFALoginException>(() => EPCSNet.RethrowRemoteSignatureException("EPCSNetTFALoginException", "m"));
            Assert.Throws<EPCSNetSignatureException>(() => EPCSNet.RethrowRemoteSignatureException("EPCSNetSignatureException", "m"));
            // An unrecognised name becomes a plain Exception whose message joins the name and text
            // as "Other: m".
            Assert.Equal("Other: m", Assert.Throws<Exception>(() => EPCSNet.RethrowRemoteSignatureException("Other", "m")).Message);
        }
    }
}

// Stand-in for the EPCS vendor's signing service behind the integration engine: one-time password and
// phone-approval signing with its own RSA key and certificate, made at start, and the check of that public key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Mono.Security.X509;

namespace Corepoint
{
    public class SigningService
    {
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);

        private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);

        private class Account
        {
            public string Password;
            public string Code;
            public bool PhoneApproval;
        }

        public SigningService()
        {
            X509CertificateBuilder builder = new X509CertificateBuilder(3);
            builder.SerialNumber = Guid.NewGuid().ToByteArray();
            builder.IssuerName = "CN=Corepoint stand-in signing service";
            builder.SubjectName = builder.IssuerName;
            builder.NotBefore = DateTime.UtcNow.AddDays(-1);
            builder.NotAfter = DateTime.UtcNow.AddYears(1);
            builder.SubjectPublicKey = key;
            builder.Hash = "SHA256";
            Certificate = new X509Certificate2(builder.Sign(key));
        }

        /// <summary>The certificate whose key signs.</summary>
        public X509Certificate2 Certificate { get; private set; }

        /// <summary>An account: the email, password and one-time code it signs with, and whether its phone approves.</summary>
        public void AddAccount(string email, string password, string code, bool phoneApproval)
        {
            lock (accounts)
            {
                accounts[email] = new Account { Password = password, Code = code, PhoneApproval = phoneApproval };
            }
        }

        /// <summary>eRxOneTimePassword: signs when the password and one-time code match the account.</summary>
        public XElement SignWithOneTimePassword(XElement request)
        {
            Account account = Find((string)request.Element("email"));
            if (account == null)
            {
                return UnknownUser();
            }
            if (account.Password != (string)request.Element("password") || account.Code != (string)request.Element("pincode"))
            {
                return Refused("Incorrect password or one-time code");
            }
            return Sign(request);
        }

        /// <summary>eRxHIDPhoneAuthentication: signs when the account's phone approves.</summary>
        public XElement SignWithPhone(XElement request)
        {
            Account account = Find((string)request.Element("usercode"));
            if (account == null)
            {
                return UnknownUser();
            }
            if (!account.PhoneApproval)
            {
                return Refused("The phone did not approve the signing");
            }
            return Sign(request);
        }

        /// <summary>eRxVerifyPublicKey: whether the certificate is this service's, and whether it is valid now.</summary>
        public XElement VerifyPublicKey(XElement request)
        {
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String((string)request.Element("Certificate")));
            bool ours = cert.Thumbprint == Certificate.Thumbprint;
            bool current = DateTime.Now >= Certificate.NotBefore && DateTime.Now <= Certificate.NotAfter;
            return new XElement("results",
                new XElement("VerifiedPublicKey", ours),
                new XElement("VerifiedPublicKeyWithVerificationDateTime", ours && current));
        }

        private Account Find(string email)
        {
            lock (accounts)
            {
                Account account;
                return email != null && accounts.TryGetValue(email, out account) ? account : null;
            }
        }

        /// <summary>One DigitalSignature per DataToSign: SHA-1 digest of the ASCII data, signed with PKCS#1.</summary>
        private XElement Sign(XElement request)
        {
            string certificate = Convert.ToBase64String(Certificate.RawData);
            var signatures = request.Elements("DataToSign").Select(data =>
            {
                string digest;
                using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
                {
                    digest = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes((string)data.Element("data") ?? string.Empty)));
                }
                byte[] signature;
                lock (key)
                {
                    signature = key.SignHash(Convert.FromBase64String(digest), CryptoConfig.MapNameToOID("SHA1"));
                }
                return new XElement("DigitalSignature",
                    new XElement("SignatureDateTime", DateTime.UtcNow.ToString()),
                    new XElement("SignatureObjectUid", (string)data.Element("SignatureObjectUid")),
                    new XElement("DigestValue", digest),
                    new XElement("SignatureValue", Convert.ToBase64String(signature)),
                    new XElement("X509Data", certificate));
            });
            return CorepointServer.Response("success", new XElement("results", signatures), null);
        }

        private static XElement UnknownUser()
        {
            return CorepointServer.Response("success", new XElement("results", new XElement("Error", "Unknown user")), null);
        }

        private static XElement Refused(string message)
        {
            return CorepointServer.Response("success", new XElement("results"), null,
                new XElement("Exception", new XElement("Type", "EPCSNetTFALoginException"), new XElement("Message", message)));
        }
    }
}

/*
 * Signs data with a user's certificate on a USB token, and reports the token's state, for an
 * electronic-prescribing signer. The constructor copies the signer and session details, and the
 * caller supplies a password through EnterAuthenticationPassword. XmlSignData then picks the HID
 * driver or the eToken driver, finds the token slot that holds the user's certificate, logs into
 * it and builds one signed XML element per input item. Certificates come from the current user's
 * personal store, filtered by issuer and by an e-mail name that matches the authentication user
 * name, then ranked by private key type and chain verification. The password and the cached CNG
 * check are the only state shared across calls, and Dispose drops the password.
 */
using System;
using System.Text;
using System.Security.Permissions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Xml.Linq;
using AppService.Core.Models.EPCS;
using System.DirectoryServices.AccountManagement;
using System.Linq;

using cyviRix.Framework.Context;
using cyviRix.FrameworkBO.Util;

namespace cyviRix.EPCS
{
    #region USB Device
    public class EPCSNetDeviceUSB : EPCSNetDevice, IDisposable
    {
        // Private member variables
        private System.Security.SecureString _AuthenticationPassword;
        /// <summary>
        /// Null until IsDeviceUSBWithCNG finishes once; after that it holds the cached answer for
        /// the life of the object.
        /// </summary>
        private bool? _isDeviceUSBWithCNG;

        /// <summary>
        /// The constructor copies these values, and every DigitalSignature element carries them
        /// unchanged; only the signing instance and the authentication user name can change later.
        /// </summary>
        private string _customerNumber = String.Empty;
        private string _signingInstance = String.Empty;
        
        // Secure variables character data that should be secured
        private string _loggedOnUserName = String.Empty;                // Example string = "DOMAIN\\user_name";
        private string _loggedOnUserDomain = String.Empty;
        private string _loggedOnUserWorkstation = String.Empty;
        private Guid _userPRMUid = Guid.Empty;
        private string _userPRMUserName = String.Empty;                 // Example string = "user_name"; 

        private Guid _signerUid = Guid.Empty;
        private string _signerSID = String.Empty;
        private string _signerUserName = String.Empty;
        private string _signerLastName = String.Empty;
        private string _signerFirstName = String.Empty;
        private string _signerAuthenticationUserName = String.Empty;
        private string _signerDEA = String.Empty;

        /// <summary>
        /// Copies every parameter field as given, with no validation. The authentication user name
        /// copied here later drives certificate lookup, and XmlSignData refuses to run while it is
        /// null or empty.
        /// </summary>
        public EPCSNetDeviceUSB(EPCSNetDeviceParameters parms)
        {
            _customerNumber = parms.CustomerNumber;
            _signingInstance = parms.SigningInstance;
            _loggedOnUserName = parms.LoggedOnUserName;
            _loggedOnUserDomain = parms.LoggedOnUserDomain;
            _loggedOnUserWorkstation = parms.LoggedOnUserWorkstation;
            _userPRMUid = parms.UserPRMUid;
            _userPRMUserName = parms.UserPRMUserName;
            _signerSID = parms.SignerSID;
            _signerUid = parms.SignerUid;
            _signerUserName = parms.SignerUserName;
            _signerLastName = parms.SignerLastName;
            _signerFirstName = parms.SignerFirstName;
            _signerAuthenticationUserName = parms.SignerAuthenticationUserName;
            _signerDEA = parms.SignerDEA;
        }

        /// <summary>
        /// Only drops the reference to the secure password. After this, HasAllAuthenticationInput
        /// is true only for a CNG-keyed certificate, and XmlSignData reports a missing password
        /// unless the device is CNG.
        /// </summary>
        public void Dispose()
        {
            _AuthenticationPassword = null;
        }

        /// <summary>
        /// Builds a fresh configuration on every read. It describes this device as selectable and
        /// password based, with no PIN, which matches EnterAuthenticationPin doing nothing.
        /// </summary>
        public static EPCSNetDeviceConfiguration DeviceConfiguration
        {
            get
            {
                EPCSNetDeviceConfiguration deviceConfig = new EPCSNetDeviceConfiguration();
                deviceConfig.PinType = PinTypeEnum.USB;
                deviceConfig.PinTypeName = "USB";
                deviceConfig.IsSelectable = true;
                deviceConfig.HasPassword = true;
                deviceConfig.HasPin = false;
                return deviceConfig;
            }
        }

        public override PinTypeEnum PinType
        {
            get
            {
                return PinTypeEnum.USB;
            }
        }

        /// <summary>
        /// A CNG-keyed certificate counts as complete input even with no password, because the HID
        /// path skips the PKCS#11 login for such a key. The first read may search the certificate
        /// store.
        /// </summary>
        public override bool HasAllAuthenticationInput
        {
            get
            {
                return ((_AuthenticationPassword != null) || IsDeviceUSBWithCNG);
            }
        }

        /// <summary>
        /// Same test as HasAllAuthenticationInput, since the password is the only input this device
        /// takes.
        /// </summary>
        public override bool HasAnyAuthenticationInput
        {
            get
            {
                return ((_AuthenticationPassword != null) || IsDeviceUSBWithCNG);
            }
        }

        /// <summary>
        /// True when the preferred certificate's private key is an RSACng and not an
        /// RSACryptoServiceProvider. With no matching certificate, the null-conditional calls yield
        /// null, the test gives false, and that false is cached too. An exception returns false
        /// without caching, so the next read searches again.
        /// </summary>
        public bool IsDeviceUSBWithCNG
        {
            get
            {
                try
                {
                    // If we've already verified the USB, no need to verify it again
                    if (_isDeviceUSBWithCNG.HasValue)
                        return _isDeviceUSBWithCNG.Value;

                    X509Certificate2 cert2 = FindFirstCertificateUSB();
                    _isDeviceUSBWithCNG = !(cert2?.GetRSAPrivateKey() is RSACryptoServiceProvider) && cert2?.GetRSAPrivateKey() is RSACng;
                    return _isDeviceUSBWithCNG.Value;
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Checks the user name, then the password unless the key is CNG, then tries the HID driver
        /// before the eToken driver; the first driver that reports a slot does the signing. When
        /// neither driver reports a slot, the method always throws.
        /// </summary>
        public override List<XElement> XmlSignData(
            PRMServerContext _serverContext,
            ICorepointClientUtil CorepointClientUtil,
            Dictionary<Guid, string> dataToSign,
            string challengeText)
        {
            // Verify authentication input meets minimum requirements
            if (String.IsNullOrEmpty(_signerAuthenticationUserName))
                throw new EPCSNetSignatureException("USB Exception. Authentication UserName not set.");
            // The password is turned back into a plain string only for this emptiness check; a
            // CNG-keyed certificate lets signing go on with no password.
            if ((String.IsNullOrEmpty(EPCSNet.ConvertToUnsecureString(_AuthenticationPassword))) && !IsDeviceUSBWithCNG)
                throw new EPCSNetSignatureException("USB Exception. Authentication Password not set.");

            // See which Device is connected
            if (HasHIDTokenConnected)
            {
                return XmlSignData_HID(dataToSign);
            }
            else if (HasSafenetTokenConnected)
            {
                return XmlSignData_SafeNet(dataToSign);
            }
            else
            {
                // Neither driver found a slot, and what follows only changes the wording of the
                // error. If the HID finalize throws and the eToken library also fails to load, the
                // HID error text is appended to the message; otherwise the generic message below
                // is thrown.
                try
                {
                    HIDPKCS11.C_Finalize(IntPtr.Zero);
                }
                catch (Exception ex)
                {
                    try
                    {
                        eToken.PKCS11.Initialize("etoken.dll");
                    }
                    catch
                    {
                        throw new EPCSNetSignatureException("Please connect a token and try again.  " + ex.Message);
                    }
                }

                throw new EPCSNetSignatureException("Please connect a token and try again.");
            }
        }

        /// <summary>
        /// Loads the eToken library on every read and reports true when it returns at least one
        /// slot. Any failure, including a missing library, reads as false.
        /// </summary>
        public bool HasSafenetTokenConnected
        {
            get
            {
                try
                {
                    eToken.PKCS11.Initialize("etoken.dll");
                    var slotList = eToken.PKCS11.GetSlotList(true);
                    return (slotList.Length > 0);
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Finds the eToken slot holding a certificate with the same subject as the one chosen from
        /// the store, logs into that slot with the password, and signs through the certificate's
        /// private key while the session is open. Throws when no slot is returned, no certificate
        /// is found, no slot matches or the login returns non-zero.
        /// </summary>
        private List<XElement> XmlSignData_SafeNet(Dictionary<Guid, string> dataToSign)
        {
            eToken.PKCS11.Initialize("etoken.dll");
            var slotList = eToken.PKCS11.GetSlotList(true);
            if (slotList.Length < 1)
                throw new EPCSNetSignatureException("Please connect a token and try again.");

            X509Certificate2 cert2 = FindFirstCertificateUSB();
            if (cert2 == null)
                throw new EPCSNetSignatureException("Certificate not found");

            // Available Solutions using SafeNet PKCS11 interface
            //   1.) Use the first detected slot
            //   2.) Use the first detected slot that has a Certificate Subject match - this allows for multiple devices to be inserted at the same time - this will be the default

            // SlotList[0] - Select slot used by signed in user
            eToken.PKCS11.Slot slot = slotList[0];
            // slot starts at the first entry, but it is used only after a subject match sets
            // foundSlot, so a token without the user's certificate is never used.
            bool foundSlot = false;
            // The loop does not stop at a match, so with several matching slots the last one in
            // list order wins.
            foreach (eToken.PKCS11.Slot enumSlot in slotList)
            {
                try
                {
                    eToken.PKCS11.Session session = eToken.PKCS11.OpenSession(enumSlot, SessionReadWriteBehavior.ReadOnly);

                    foreach (eToken.PKCS11.Object obj in session.FindObjects(new eToken.PKCS11.Attribute[] { new eToken.PKCS11.Attribute(ObjectAttr.Token, true), new eToken.PKCS11.Attribute(ObjectAttr.Class, ObjectClass.Cert), new eToken.PKCS11.Attribute(ObjectAttr.CertificateType, CertificateType.X_509_Public_Key) }))
                    {
                        // Only the Subject text is compared, not the whole certificate, so two
                        // certificates with the same subject on different tokens both match.
                        X509Certificate certFound = new X509Certificate((byte[])obj.Get(session, ObjectAttr.Value));
                        if (certFound.Subject == cert2.Subject)
                        {
                            foundSlot = true;
                            slot = enumSlot;
                        }
                    }

                    session.Logout();
                    session.Close();
                }
                catch (Exception)
                {
                    // The session can fail if there isn't a token on this slot.
                }
            }

            if (!foundSlot)
                throw new EPCSNetSignatureException("Unable to locate token device associated with this user.");

            // Open Session, Login, Sign Data, Logout, Close Session
            eToken.PKCS11.Session eSession = eToken.PKCS11.OpenSession(slot, SessionReadWriteBehavior.ReadOnly);
            // Stays -1 only if Login throws, and in that case the finally block still logs out and
            // closes.
            int loginRet = -1;
            try
            {
                // A return of 0 means success. Each known PIN code maps to its own message, and
                // any other non-zero value is reported with its number; for example, 5 gives
                // "Unexpected USB Password Error: 5".
                loginRet = eSession.Login(UserType.CKU_USER, EPCSNet.ConvertToUnsecureString(_AuthenticationPassword));
                if (0 != loginRet)
                {
                    throw new EPCSNetTFALoginException(loginRet == eToken.PKCS11.CKR_PIN_INCORRECT ? "Incorrect USB Password" :
                                                       loginRet == eToken.PKCS11.CKR_PIN_INVALID ? "Invalid USB Password" :
                                                       loginRet == eToken.PKCS11.CKR_PIN_EXPIRED ? "Expired USB Password" :
                                                       loginRet == eToken.PKCS11.CKR_PIN_LOCKED ? "USB Password Locked" :
                                                       "Unexpected USB Password Error: " + loginRet.ToString());
                }

                // Signing runs inside the try, so the session is logged out and closed after the
                // result is built or after signing throws.
                return XmlSignData(dataToSign, cert2);
            }
            finally
            {
                eSession.Logout();
                eSession.Close();
            }
        }


        /// <summary>
        /// Same probe as HasSafenetTokenConnected, run against the HID library; XmlSignData checks
        /// this one first.
        /// </summary>
        public bool HasHIDTokenConnected
        {
            get
            {
                try
                {
                    HIDPKCS11.Initialize("acpkcs211.dll");
                    var slotList = HIDPKCS11.GetSlotList(true);
                    return (slotList.Length > 0);
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Mirrors XmlSignData_SafeNet against the HID library, with two differences. The PKCS#11
        /// login is skipped when the chosen certificate has a CNG key, and after a login the
        /// password is also handed to the certificate's private key through SetPinForPrivateKey.
        /// </summary>
        private List<XElement> XmlSignData_HID(Dictionary<Guid, string> dataToSign)
        {
            // See if the specified slot is still active
            HIDPKCS11.Initialize("acpkcs211.dll");
            var slotList = HIDPKCS11.GetSlotList(true);
            if (slotList.Length < 1)
                throw new EPCSNetSignatureException("Please connect a token and try again.");

            X509Certificate2 cert2 = FindFirstCertificateUSB();
            if (cert2 == null)
                throw new EPCSNetSignatureException("Certificate not found");


            // Available Solutions using HID PKCS11 interface
            //   1.) Use the first detected slot
            //   2.) Use the first detected slot that has a Certificate Subject match - this allows for multiple devices to be inserted at the same time

            // SlotList[0] - Select slot used by signed in user
            HIDPKCS11.Slot slot = slotList[0];
            // As in the eToken path, the first slot is only a default, and a subject match is
            // required before it is used.
            bool foundSlot = false;
            foreach (HIDPKCS11.Slot enumSlot in slotList)
            {
                try
                {
                    HIDPKCS11.Session session = HIDPKCS11.OpenSession(enumSlot, SessionReadWriteBehavior.ReadOnly);

                    foreach (HIDPKCS11.Object obj in session.FindObjects(new HIDPKCS11.Attribute[] { new HIDPKCS11.Attribute(ObjectAttr.Token, true), new HIDPKCS11.Attribute(ObjectAttr.Class, ObjectClass.Cert), new HIDPKCS11.Attribute(ObjectAttr.CertificateType, CertificateType.X_509_Public_Key) }))
                    {
                        X509Certificate certFound = new X509Certificate((byte[])obj.Get(session, ObjectAttr.Value));
                        if (certFound.Subject == cert2.Subject)
                        {
                            foundSlot = true;
                            slot = enumSlot;
                        }
                    }

                    session.Logout();
                    session.Close();
                }
                catch (Exception)
                {
                    // The session can fail if there isn't a token on this slot.
                }
            }

            if (!foundSlot)
                throw new EPCSNetSignatureException("Unable to locate token device associated with this user.");

            // Open Session, Login, Sign Data, Logout, Close Session
            HIDPKCS11.Session session1 = HIDPKCS11.OpenSession(slot, SessionReadWriteBehavior.ReadOnly);
            try
            {
                // A CNG key needs no password, so neither the session login nor
                // SetPinForPrivateKey runs; the session is still opened and closed around signing.
                if (!IsDeviceUSBWithCNG)
                {
                    int loginRet = session1.Login(UserType.CKU_USER, EPCSNet.ConvertToUnsecureString(_AuthenticationPassword));
                    if (HIDPKCS11.CKR_PIN_INCORRECT == loginRet)
                        throw new EPCSNetTFALoginException("Incorrect USB Password");
                    else if (HIDPKCS11.CKR_PIN_INVALID == loginRet)
                        throw new EPCSNetTFALoginException("Invalid USB Password");
                    else if (HIDPKCS11.CKR_PIN_EXPIRED == loginRet)
                        throw new EPCSNetTFALoginException("Expired USB Password");
                    else if (HIDPKCS11.CKR_PIN_LOCKED == loginRet)
                        throw new EPCSNetTFALoginException("USB Password Locked");
                    else if (0 != loginRet)
                        throw new EPCSNetTFALoginException("Unexpected USB Password Error: " + loginRet.ToString());
                    // Any failure to set the PIN on the private key is reported as an incorrect
                    // password, carrying the underlying message.
                    try
                    {
                        SafeNativeMethods.SetPinForPrivateKey(cert2, EPCSNet.ConvertToUnsecureString(_AuthenticationPassword));
                    }
                    catch (Exception ex)
                    {
                        throw new EPCSNetTFALoginException("Incorrect USB Password: " + ex.Message);
                    }
                }
                return XmlSignData(dataToSign, cert2);
            }
            finally
            {
                session1.Logout();
                session1.Close();
            }
        }


        /// <summary>
        /// Signs each dictionary value with the certificate's RSA private key, using SHA-1 and
        /// PKCS#1 padding, and wraps each result in its own DigitalSignature element. The two
        /// branches differ only in the key type's SignData call, and both write the same nineteen
        /// child elements in the same order. The output list follows the dictionary's enumeration
        /// order and is empty for an empty dictionary. A key of any other type throws.
        /// </summary>
        private List<XElement> XmlSignData(Dictionary<Guid, string> dataToSign, X509Certificate2 certificate)
        {
            List<XElement> xElementsSigned = new List<XElement>();

            // GetRSAPrivateKey is called again for each type test and for the cast, so each call
            // asks the certificate for its key anew.
            if (certificate.GetRSAPrivateKey() is RSACryptoServiceProvider)
            {
                RSACryptoServiceProvider csp = (RSACryptoServiceProvider)certificate.GetRSAPrivateKey() as RSACryptoServiceProvider;
                // Get the Base64 version of the X.509 certificate, can be sent with the signature
                string cert = Convert.ToBase64String(certificate.Export(X509ContentType.Cert));

                // Values are encoded as ASCII before signing, so each character outside ASCII is
                // signed as '?'. DigestValue, by contrast, comes from EPCSNet.HashValue on the
                // original string.
                foreach (KeyValuePair<Guid, string> contentData in dataToSign)
                {
                    // Hashing the data + Sign the hashed data
                    string sig = Convert.ToBase64String(csp.SignData(Encoding.ASCII.GetBytes(contentData.Value), CryptoConfig.MapNameToOID("SHA1")));

                    // <------------------------------------  Start  - EPCS Signing Digest Content  ------------------------------------>
                    XDocument xDataSigned = XDocument.Parse("<DigitalSignature/>");
                    // SignatureDateTime is DateTime.UtcNow formatted with the current culture's
                    // default pattern, with no UTC marker. Each element records the dictionary key
                    // as SignatureObjectUid, so callers can match each signature to its input.
                    xDataSigned.Root.Add(
                        new XElement("SignatureDateTime", DateTime.UtcNow.ToString()),
                        new XElement("SignatureObjectUid", contentData.Key),
                        new XElement("CustomerNumber", _customerNumber),
                        new XElement("SigningInstance", _signingInstance),
                        new XElement("DigestValue", EPCSNet.HashValue(contentData.Value)),
                        new XElement("SignatureValue", sig),
                        new XElement("X509Data", cert),
                        new XElement("PinType", PinTypeEnum.USB),
                        new XElement("LoggedOnUserName", _loggedOnUserName),        // NOT USED
                        new XElement("LoggedOnUserDomain", _loggedOnUserDomain),    // NOT USED
                        new XElement("LoggedOnUserWorkstation", _loggedOnUserWorkstation),  // NOT USED
                        new XElement("UserPRMUid", _userPRMUid.ToString()),
                        new XElement("SignerSID", _signerSID),
                        new XElement("SignerUid", _signerUid),
                        new XElement("SignerUserName", _signerUserName),
                        new XElement("SignerLastName", _signerLastName),
                        new XElement("SignerFirstName", _signerFirstName),
                        new XElement("SignerAuthenticationUserName", _signerAuthenticationUserName),
                        new XElement("SignerDEA", _signerDEA)
                    );

                    // Each element is the root of its own XDocument, so every entry in the
                    // returned list stands apart from the others.
                    xElementsSigned.Add(xDataSigned.Root);
                    // <------------------------------------  End  - EPCS Signing Digest Content  ------------------------------------>
                }
            }
            else if (certificate.GetRSAPrivateKey() is RSACng)
            {
                // So the RSA is different
                RSACng csp = (RSACng)certificate.GetRSAPrivateKey() as RSACng;

                // The certificate is exported in DER form and Base64 encoded once per call, then
                // reused for every element, as in the other branch.
                string cert = Convert.ToBase64String(certificate.Export(X509ContentType.Cert));

                foreach (KeyValuePair<Guid, string> contentData in dataToSign)
                {
                    // RSACng takes the hash algorithm and the padding explicitly; SHA-1 with
                    // PKCS#1 v1.5 gives the same signature scheme as the CryptoServiceProvider
                    // branch.
                    string sig = Convert.ToBase64String(csp.SignData(Encoding.ASCII.GetBytes(contentData.Value), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1));

                    XDocument xDataSigned = XDocument.Parse("<DigitalSignature/>");
                    xDataSigned.Root.Add(
                        new XElement("SignatureDateTime", DateTime.UtcNow.ToString()),
                        new XElement("SignatureObjectUid", contentData.Key),
                        new XElement("CustomerNumber", _customerNumber),
                        new XElement("SigningInstance", _signingInstance),
                        new XElement("DigestValue", EPCSNet.HashValue(contentData.Value)),
                        new XElement("SignatureValue", sig),
                        new XElement("X509Data", cert),
                        new XElement("PinType", PinTypeEnum.USB),
                        new XElement("LoggedOnUserName", _loggedOnUserName),        // NOT USED
                        new XElement("LoggedOnUserDomain", _loggedOnUserDomain),    // NOT USED
                        new XElement("LoggedOnUserWorkstation", _loggedOnUserWorkstation),  // NOT USED
                        new XElement("UserPRMUid", _userPRMUid.ToString()),
                        new XElement("SignerSID", _signerSID),
                        new XElement("SignerUid", _signerUid),
                        new XElement("SignerUserName", _signerUserName),
                        new XElement("SignerLastName", _signerLastName),
                        new XElement("SignerFirstName", _signerFirstName),
                        new XElement("SignerAuthenticationUserName", _signerAuthenticationUserName),
                        new XElement("SignerDEA", _signerDEA)
                    );

                    xElementsSigned.Add(xDataSigned.Root);
                    // <------------------------------------  End  - EPCS Signing Digest Content  ------------------------------------>
                }

            }
            else
            {
                // Reached when the private key is missing or of another type.
                throw new EPCSNetSignatureException("Private Certificate not found");
            }

            return xElementsSigned;
        }

        /// <summary>
        /// Opens the current user's personal store on every read and returns each certificate that
        /// passes all filters: an RSACryptoServiceProvider public key object, an issuer containing
        /// both required name parts, a Subject Alternative Name e-mail entry equal to the
        /// authentication user name, and EPCSNet.VerifyPublicKey. A certificate that throws
        /// anywhere in these checks is skipped. The store is closed in every case.
        /// </summary>
        private List<X509Certificate2> CertificatesUSB
        {
            get
            {
                // Find Certificate
                List<X509Certificate2> certs = new List<X509Certificate2>();
                X509Store x509CertStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                try
                {
                    // OpenExistingOnly keeps the store from being created when it does not exist;
                    // opening then throws instead.
                    x509CertStore.Open(OpenFlags.OpenExistingOnly);
                    foreach (X509Certificate2 cert in x509CertStore.Certificates)
                    {
                        try
                        {
                            if (cert.PublicKey.Key is RSACryptoServiceProvider
                                && cert.Issuer.Contains("CN=IGC")
                                && cert.Issuer.Contains("OU=IdenTrust"))
                            // Looking for subjectAlternativeName in the cert
                            {
                                X509Extension extension = cert.Extensions["Subject Alternative Name"];
                                if (extension != null)
                                {
                                    AsnEncodedData asndata = new AsnEncodedData(extension.Oid, extension.RawData);
                                    // The alternative name is rendered on one line and split on
                                    // commas, so each piece holds one name entry, such as an
                                    // RFC822 Name.
                                    string[] nameValues = asndata.Format(false).ToString().Trim().Split(',');
                                    foreach (string nameValue in nameValues)
                                        if (nameValue.StartsWith("RFC822 Name="))
                                        {
                                            // Example: nameValue = "RFC822 Name=user_name@clinic.example";
                                            string name = nameValue.Substring("RFC822 Name=".Length).ToLower();
                                            if (_signerAuthenticationUserName.ToLower() == name && EPCSNet.VerifyPublicKey(cert, null, true))
                                                certs.Add(cert);
                                        }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                finally
                {
                    x509CertStore.Close();
                }
                return certs;
            }
        }

        /// <summary>
        /// Returns the first certificate from four passes, in order of preference: a
        /// CryptoServiceProvider key that verifies, any CryptoServiceProvider key, a CNG key that
        /// verifies, then any CNG key. Each pass rereads the store through CertificatesUSB. For
        /// example, with a verifying CNG certificate and a non-verifying CryptoServiceProvider
        /// certificate, the first pass finds nothing and the second returns the
        /// CryptoServiceProvider one. Returns null when no certificate passes.
        /// </summary>
        private X509Certificate2 FindFirstCertificateUSB()
        {
            // Find Certificate - Prefer the non-CNG RSA Private Key if we can find one
            foreach (X509Certificate2 cert in CertificatesUSB)
            {
                try
                {
                    // Verify builds the certificate chain under the default policy; a check that
                    // throws counts as no match in this pass.
                    if (cert.GetRSAPrivateKey() is RSACryptoServiceProvider && cert.Verify())
                    {
                        return cert;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Special code necessary for the SivTouch USB token on a local certificate for development
            foreach (X509Certificate2 cert in CertificatesUSB)
            {
                try
                {
                    if (cert.GetRSAPrivateKey() is RSACryptoServiceProvider)
                    {
                        return cert;
                    }
                }
                catch (Exception)
                {
                }
            }

            // If we can't find one, check for the CNG if it otherwise passes the other requirements
            foreach (X509Certificate2 cert in CertificatesUSB)
            {
                try
                {
                    // Reached only when no CryptoServiceProvider certificate exists at all,
                    // because the second pass accepts any such key.
                    if (cert.GetRSAPrivateKey() is RSACng && cert.Verify())
                    {
                        return cert;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Final option is to use a CNG certificate, if one exists.  Never really
            // seen this in practice so no idea if it will work.
            foreach (X509Certificate2 cert in CertificatesUSB)
            {
                try
                {
                    // The last pass accepts a CNG certificate without verification.
                    if (cert.GetRSAPrivateKey() is RSACng)
                    {
                        return cert;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Callers treat null as no certificate: signing throws "Certificate not found", and
            // IsDeviceUSBWithCNG reads false.
            return null;
        }

        /// <summary>
        /// Reads the expiration of the user's certificates in three passes, each looser than the
        /// last. The first takes a certificate with a known key type that verifies. The second
        /// takes a known key type without verification. The third takes the latest expiration among
        /// all certificates already in effect, whatever their key. Each expiration string goes
        /// through DateTime.TryParse, so a string that fails to parse skips that certificate. The
        /// certificate list is read once and shared by all passes, and null means nothing usable
        /// was found.
        /// </summary>
        public override DateTime? CertificateExpirationDate()
        {
            var certificates = CertificatesUSB;
            foreach (X509Certificate2 cert in certificates)
            {
                try
                {
                    // Getting the private key first means a certificate whose key cannot be loaded
                    // throws and is skipped.
                    if (cert.GetRSAPrivateKey() is RSACryptoServiceProvider)
                    {
                        // simply load the private key, this will trigger a load and validation of the key
                        var key = cert.GetRSAPrivateKey();

                        // The cert must verify as we don't want any tampering
                        if (cert.Verify() &&
                            DateTime.TryParse(cert.GetExpirationDateString(), out DateTime dt))
                        {
                            return dt;
                        }
                    }
                    else if (cert.GetRSAPrivateKey() is RSACng && cert.Verify() &&
                            DateTime.TryParse(cert.GetExpirationDateString(), out DateTime dt))
                    {
                        return dt;
                    }
                }
                catch (Exception)
                {
                }
            }

            // My local certificate can't use the check for Verify() so we need to use a looser-check if a matching cert isn't found
            foreach (X509Certificate2 cert in certificates)
            {
                try
                {
                    // Without Verify, the first certificate with a loadable CryptoServiceProvider
                    // or CNG key gives the date, even if its chain does not build.
                    if (cert.GetRSAPrivateKey() is RSACryptoServiceProvider &&
                        DateTime.TryParse(cert.GetExpirationDateString(), out DateTime dt))
                    {
                        return dt;
                    }
                    else if (cert.GetRSAPrivateKey() is RSACng &&
                            DateTime.TryParse(cert.GetExpirationDateString(), out DateTime dt1))
                    {
                        return dt1;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Try and find the latest expiration among certificates that are already in effect
            DateTime? newestExpiration = null;
            // This pass ignores key type entirely; it keeps certificates whose effective date is
            // not later than the local current time.
            foreach (X509Certificate2 cert in certificates)
            {
                try
                {
                    if (DateTime.TryParse(cert.GetEffectiveDateString(), out DateTime dtFrom) && dtFrom <= DateTime.Now)
                    {
                        if (DateTime.TryParse(cert.GetExpirationDateString(), out DateTime dtSkip))
                        {

                            // Keeps the maximum: if certificates in effect parse to expirations a
                            // and b, with a earlier than b, b is returned.
                            if (!newestExpiration.HasValue || newestExpiration.Value < dtSkip)
                                newestExpiration = dtSkip;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            if (newestExpiration.HasValue)
                return newestExpiration.Value;

            return null;
        }

        // Encrypt plainText using User's public key
        // The encrypted text is converted to Base64 and returned as a string
        public string EncryptString(X509Certificate2 cert, string plainText)
        {
            // The public key must be an RSACryptoServiceProvider, since a key of another type
            // makes the cast throw before the null check. Encrypt with false selects PKCS#1 v1.5
            // padding, and the UTF-8 bytes must fit the key; a 2048-bit key takes at most 245
            // bytes.
            if (cert == null)
                throw new EPCSNetSignatureException("Certificate not specified");
            RSACryptoServiceProvider key = (RSACryptoServiceProvider)cert.PublicKey.Key;
            if (key == null)
                throw new EPCSNetSignatureException("Certificate not specified");

            // Convert the string to byte array
            Byte[] decryptedBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(key.Encrypt(decryptedBytes, false));
        }

        // Decrypt encryptedText using User's private key
        // encryptedText is decoded from Base64 before decrypting
        public string DecryptString(X509Certificate2 cert, string encryptedText)
        {
            // Reverses EncryptString: it decodes the Base64, decrypts with the private key using
            // PKCS#1 v1.5 padding, then decodes UTF-8. Input that is not Base64 throws a
            // FormatException, and a CNG private key makes the cast throw.
            if (cert == null)
                throw new EPCSNetSignatureException("Certificate not specified");
            RSACryptoServiceProvider key = (RSACryptoServiceProvider)cert.GetRSAPrivateKey();
            if (key == null)
                throw new EPCSNetSignatureException("Certificate not specified");

            // Decode from Base64
            byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
            // Decrypt
            byte[] decryptedBytes = key.Decrypt(encryptedBytes, false);
            return Encoding.UTF8.GetString(decryptedBytes);
        }

        /// <summary>
        /// Affects only elements signed after this call; results already returned keep the old
        /// value.
        /// </summary>
        public override void ResetSigningInstance(string signingInstance)
        {
            _signingInstance = signingInstance;
        }

        /// <summary>
        /// The new name changes which certificates CertificatesUSB returns on later reads, but a
        /// value already cached for IsDeviceUSBWithCNG stays as it was.
        /// </summary>
        public override void ResetDeviceAuthenticationUserName(string authenticationUserName)
        {
            _signerAuthenticationUserName = authenticationUserName;
        }

        /// <summary>
        /// Stores the password as a SecureString, and a later call replaces it. It is turned back
        /// into plain text only for the empty check and for each login.
        /// </summary>
        public override void EnterAuthenticationPassword(string AuthenticationPassword)
        {
            _AuthenticationPassword = EPCSNet.ConvertToSecureString(AuthenticationPassword);
        }

        /// <summary>
        /// USB devices take a password, not a PIN, so this does nothing.
        /// </summary>
        public override void EnterAuthenticationPin(string AuthenticationPin)
        {
        }
    }
    #endregion USB Device
}

/*
 * Collects a signer's credentials, signs data through a device chosen by PIN type, and checks
 * stored X.509 signatures for EPCS provider enablement and medication records. An instance records
 * the logged-on user and the signer when it is built, then creates an EPCSNetDevice for the
 * current PinType. The device receives passwords and PINs from the generated HTML form, whose
 * script calls back into the Enter* methods and ClickWindowsLogin before a derived class runs Sign
 * and Finish. Static members check certificates against embedded anchors, certificate lists loaded
 * from product parameters, and remote checks, and cache thumbprints that pass. Audit records go
 * out as XML requests through CorepointClientUtil.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppService.Core.Models.EPCS;
using cyviRix.Framework;
using cyviRix.Framework.Context;
using cyviRix.Framework.Service;
using cyviRix.Framework.Xml;
using cyviRix.FrameworkBO.Util;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Util;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;

namespace cyviRix.EPCS
{
    /// <summary>
    /// Abstract base for one signing session. A derived class supplies the challenge text, Sign,
    /// Finish, the audit identity properties, the audit document and the HTML title and notice. The
    /// base class owns credential entry, the device, certificate checks and audit sending.
    /// </summary>
    public abstract class EPCSNet : IDisposable
    {
        /// <summary>
        /// Used for remote task calls and audit messages. The second VerifyPublicKey path and
        /// ClickWindowsLogin need it to be non-null.
        /// </summary>
        protected PRMServerContext _serverContext = null;
        /// <summary>
        /// Only the ProviderEPCSInfo constructor sets this and only the UserPRM constructor sets
        /// _signerUserPRM, so on any instance one of the two stays null.
        /// </summary>
        private ProviderEPCSInfo _signerProviderEPCSInfo = null;
        private UserPRM _signerUserPRM = null;
        /// <summary>
        /// Password for the extra login that RequireWindowsAuthentication demands. It is null until
        /// non-empty text is entered, because ConvertToSecureString returns null for empty input.
        /// </summary>
        private SecureString _WindowsAuthenticationPassword = null;
        private ICorepointClientUtil _corepointClientUtil = null;

        public enum AuditSubTypeEnum
        {
            Review = 0,
            Ready = 1,
            Signed = 2,
            Queued = 3,
            Grant = 4,
            GrantComplete = 5,
            Revoke = 6,
            RevokeComplete = 7,
            Amend = 8,
            AmendComplete = 9,
            Send = 10,
            Response = 11,
            FailPRMLogin = 12,
            FailTFALogin = 13,
            FailReady = 14,
            FailSign = 15,
            FailQueued = 16,
            FailGrant = 17,
            FailRevoke = 18,
            FailAmend = 19,
            FailSignSend = 20,
            FailSend = 21,
            FailResponse = 22
        }

        /// <summary>
        /// Created on first read when nothing was assigned. Assigning another implementation before
        /// the first audit or signature makes AuditEntry and SignTwoFactorAuthentication use it.
        /// </summary>
        public ICorepointClientUtil CorepointClientUtil
        {
            get
            {
                if (_corepointClientUtil == null)
                {
                    _corepointClientUtil = new CorepointClientUtil();
                }
                return _corepointClientUtil;
            }
            set
            {
                _corepointClientUtil = value;
            }
        }

        /// <summary>
        /// The identity values below are captured once by the constructor and copied into every
        /// EPCSNetDeviceParameters. Later changes reach an existing device only through
        /// ResetSigningInstance and ResetDeviceAuthenticationUserName.
        /// </summary>
        private string _customerNumber = string.Empty;
        protected string CustomerNumber { get { return _customerNumber; } }

        private string _signingInstance = string.Empty;
        protected string SigningInstance { get { return _signingInstance; } }

        private string _loggedOnUserName = string.Empty;
        protected string LoggedOnUserName { get { return _loggedOnUserName; } }

        private string _loggedOnUserDomain = string.Empty;
        protected string LoggedOnUserDomain { get { return _loggedOnUserDomain; } }

        private string _loggedOnUserWorkstation = string.Empty;
        protected string LoggedOnUserWorkstation { get { return _loggedOnUserWorkstation; } }

        private Guid _userPRMUid = Guid.Empty;
        protected Guid UserPRMUid { get { return _userPRMUid; } }

        private string _userPRMUserName = string.Empty;
        protected string UserPRMUserName { get { return _userPRMUserName; } }

        protected ProviderEPCSInfo SignerProviderEPCSInfo { get { return _signerProviderEPCSInfo; } }
        protected UserPRM SignerUserPRM { get { return _signerUserPRM; } }
        private Guid _signerUid = Guid.Empty;
        private string _signerSID = string.Empty;
        private string _signerUserName = string.Empty;
        protected string SignerUserName { get { return _signerUserName; } }
        private string _signerLastName = string.Empty;
        private string _signerFirstName = string.Empty;
        private string _signerAuthenticationUserName = string.Empty;
        private string _signerDEA = string.Empty;

        /// <summary>
        /// Keeps the field and any existing device in step. If no device exists yet, the next
        /// SetDevice call picks up the new value from the field.
        /// </summary>
        public void ResetSigningInstance(string signingInstance)
        {
            _signingInstance = signingInstance;
            if (_device != null)
            {
                _device.ResetSigningInstance(signingInstance);
            }
        }

        /// <summary>
        /// Created lazily by Device or eagerly by the PinType setter. It is replaced whenever the
        /// PIN type changes.
        /// </summary>
        private EPCSNetDevice _device = null;

        /// <summary>
        /// Every device-backed member reads through this getter, so a device always exists before
        /// it is used, even after Dispose has cleared _device.
        /// </summary>
        private EPCSNetDevice Device
        {
            get
            {
                if (_device == null)
                {
                    SetDevice(_pinType);
                }
                return _device;
            }
        }

        /// <summary>
        /// Builds from the _pinType field, which is also what both callers pass. A new device is
        /// built only when none exists or the type differs, so assigning the same PinType keeps the
        /// current device and any password or PIN already entered on it.
        /// </summary>
        private void SetDevice(PinTypeEnum pinType)
        {
            if (_device == null ||
                _device.PinType != _pinType)
            {
                _device = EPCSNetDevice.GetDevice(_pinType, new EPCSNetDeviceParameters()
                {
                    CustomerNumber = _customerNumber,
                    SigningInstance = _signingInstance,
                    LoggedOnUserName = _loggedOnUserName,
                    LoggedOnUserDomain = _loggedOnUserDomain,
                    LoggedOnUserWorkstation = _loggedOnUserWorkstation,
                    UserPRMUid = _userPRMUid,
                    UserPRMUserName = _userPRMUserName,
                    SignerSID = _signerSID,
                    SignerUid = _signerUid,
                    SignerUserName = _signerUserName,
                    SignerLastName = _signerLastName,
                    SignerFirstName = _signerFirstName,
                    SignerAuthenticationUserName = _signerAuthenticationUserName,
                    SignerDEA = _signerDEA
                });
            }
        }

        /// <summary>
        /// Reads _device directly rather than through Device, so it relies on the constructor's
        /// PinType assignment having already created a device.
        /// </summary>
        protected void ResetDeviceAuthenticationUserName(string DeviceAuthenticationUserName)
        {
            _device.ResetDeviceAuthenticationUserName(DeviceAuthenticationUserName);
        }

        /// <summary>
        /// Hardware is only the value before the constructor assigns the caller's PIN type through
        /// the setter.
        /// </summary>
        private PinTypeEnum _pinType = PinTypeEnum.Hardware;

        /// <summary>
        /// Setting a different type replaces the device object, so a password or PIN entered for
        /// the old type no longer counts toward HasAllAuthenticationInput.
        /// </summary>
        public PinTypeEnum PinType
        {
            get
            {
                return _pinType;
            }
            set
            {
                _pinType = value;
                SetDevice(_pinType);
            }
        }

        /// <summary>
        /// True when the signer is not the logged-on PRM user. That extra password is then required
        /// before signing, and the form adds a PRM login step.
        /// </summary>
        protected bool RequireWindowsAuthentication { get { return _signerUid != UserPRMUid; } }

        /// <summary>
        /// Both checks must pass: the extra password when the signer differs from the logged-on
        /// user, and then everything the device asks for.
        /// </summary>
        public bool HasAllAuthenticationInput
        {
            get
            {
                if ((RequireWindowsAuthentication) &&
                    (_WindowsAuthenticationPassword == null))
                {
                    return false;
                }
                return Device.HasAllAuthenticationInput;
            }
        }

        /// <summary>
        /// True as soon as either the extra password or any device input is present, which lets a
        /// caller tell a blank form from a partly filled one.
        /// </summary>
        public bool HasAnyAuthenticationInput
        {
            get
            {
                if ((RequireWindowsAuthentication) &&
                    (_WindowsAuthenticationPassword != null))
                {
                    return true;
                }
                return Device.HasAnyAuthenticationInput;
            }
        }

        /// <summary>
        /// Per-instance cache of the USB-with-CNG probe, so the probe device is built at most once
        /// per session.
        /// </summary>
        private bool? _isDeviceUSBWithCNG = null;
        /// <summary>
        /// Any type other than Hardware answers false without probing. For Hardware, a temporary
        /// EPCSNetDeviceUSB is built from the same parameters that SetDevice would use, and its
        /// answer is cached.
        /// </summary>
        private bool IsDeviceUSBWithCNG(PinTypeEnum pinType)
        {
            if (pinType != PinTypeEnum.Hardware)
            {
                return false;
            }

            if (_isDeviceUSBWithCNG.HasValue)
            {
                return _isDeviceUSBWithCNG.Value;
            }

            EPCSNetDeviceUSB USBDevice = new EPCSNetDeviceUSB(new EPCSNetDeviceParameters()
            {
                CustomerNumber = _customerNumber,
                SigningInstance = _signingInstance,
                LoggedOnUserName = _loggedOnUserName,
                LoggedOnUserDomain = _loggedOnUserDomain,
                LoggedOnUserWorkstation = _loggedOnUserWorkstation,
                UserPRMUid = _userPRMUid,
                UserPRMUserName = _userPRMUserName,
                SignerSID = _signerSID,
                SignerUid = _signerUid,
                SignerUserName = _signerUserName,
                SignerLastName = _signerLastName,
                SignerFirstName = _signerFirstName,
                SignerAuthenticationUserName = _signerAuthenticationUserName,
                SignerDEA = _signerDEA
            });

            _isDeviceUSBWithCNG = USBDevice.IsDeviceUSBWithCNG;

            return _isDeviceUSBWithCNG.Value;
        }

        /// <summary>
        /// The password field is offered only when the device type takes a password and the
        /// hardware is not a USB device using CNG. GenerateSignatureHTML calls this for every radio
        /// and for the current type.
        /// </summary>
        public bool DeviceHasPassword(PinTypeEnum pinType)
        {
            return EPCSNetDevice.DeviceHasPassword(pinType) &&
                !IsDeviceUSBWithCNG(pinType);
        }

        /// <summary>
        /// The SignerSID stored in the signature XML takes priority, so the data string rebuilt for
        /// an existing signature uses the SID that was signed. Without a stored value it falls back
        /// to the user record, and SignerSID throws when that user lacks a SID or login.
        /// </summary>
        protected static string ProviderSID(ProviderEPCSInfo providerEPCSInfo)
        {
            if (!string.IsNullOrEmpty(providerEPCSInfo.DigitalSignatureXML))
            {
                string SignerSID = XUtil.GetElementValue<string>(XDocument.Parse(providerEPCSInfo.DigitalSignatureXML),
                    "//ProviderSignature/DigitalSignature/SignerSID", string.Empty);
                if (!string.IsNullOrEmpty(SignerSID))
                {
                    return SignerSID;
                }
            }

            return SignerSID(providerEPCSInfo.Context, providerEPCSInfo.ProviderUid);
        }

        /// <summary>
        /// Returns the stored SignerUserName only when it differs from the current login by letter
        /// case alone. For example, stored "JDoe" with login "jdoe" gives "JDoe", so a case-only
        /// rename still reproduces the signed hash. A record still being created, or a stored name
        /// that differs in more than case, gives the current login. A missing user gives null.
        /// </summary>
        protected static string ProviderUserName(ProviderEPCSInfo providerEPCSInfo)
        {
            UserPRM user = new UserPRMFactory(providerEPCSInfo.Context).FindObject(providerEPCSInfo.ProviderUid);

            if (user == null)
            {
                return null;
            }

            if (!providerEPCSInfo.IsCreated &&
                !string.IsNullOrEmpty(providerEPCSInfo.DigitalSignatureXML))
            {
                string SignerUserName = XUtil.GetElementValue<string>(XDocument.Parse(providerEPCSInfo.DigitalSignatureXML),
                    "//ProviderSignature/DigitalSignature/SignerUserName", string.Empty);
                if ((!string.IsNullOrEmpty(SignerUserName)) &&
                    (!string.IsNullOrEmpty(user.Login)) &&
                    (SignerUserName != user.Login) &&
                    (SignerUserName.ToUpper() == user.Login.ToUpper()))
                {
                    return SignerUserName;
                }
            }

            return user.Login;
        }

        /// <summary>
        /// Same case-only rule as ProviderUserName, applied to the last name. Stored "McKay"
        /// against a current "MCKAY" returns "McKay", while stored "Smith" against "Jones" returns
        /// "Jones".
        /// </summary>
        protected static string ProviderLastName(ProviderEPCSInfo providerEPCSInfo)
        {
            if (!providerEPCSInfo.IsCreated &&
                !string.IsNullOrEmpty(providerEPCSInfo.DigitalSignatureXML))
            {
                string SignerLastName = XUtil.GetElementValue<string>(XDocument.Parse(providerEPCSInfo.DigitalSignatureXML),
                    "//ProviderSignature/DigitalSignature/SignerLastName", string.Empty);
                if ((!string.IsNullOrEmpty(SignerLastName)) &&
                    (!string.IsNullOrEmpty(providerEPCSInfo.LastName)) &&
                    (SignerLastName != providerEPCSInfo.LastName) &&
                    (SignerLastName.ToUpper() == providerEPCSInfo.LastName.ToUpper()))
                {
                    return SignerLastName;
                }
            }

            return providerEPCSInfo.LastName;
        }

        /// <summary>
        /// Same case-only rule applied to the first name. It falls back to
        /// providerEPCSInfo.FirstName for new records, when there is no XML, or when the names
        /// differ in more than case.
        /// </summary>
        protected static string ProviderFirstName(ProviderEPCSInfo providerEPCSInfo)
        {
            if (!providerEPCSInfo.IsCreated &&
                !string.IsNullOrEmpty(providerEPCSInfo.DigitalSignatureXML))
            {
                string SignerFirstName = XUtil.GetElementValue<string>(XDocument.Parse(providerEPCSInfo.DigitalSignatureXML),
                    "//ProviderSignature/DigitalSignature/SignerFirstName", string.Empty);
                if ((!string.IsNullOrEmpty(SignerFirstName)) &&
                    (!string.IsNullOrEmpty(providerEPCSInfo.FirstName)) &&
                    (SignerFirstName != providerEPCSInfo.FirstName) &&
                    (SignerFirstName.ToUpper() == providerEPCSInfo.FirstName.ToUpper()))
                {
                    return SignerFirstName;
                }
            }

            return providerEPCSInfo.FirstName;
        }

        /// <summary>
        /// Resolves the name for the current PinType and pushes it into the device, so whatever the
        /// device signs carries the matching authentication user name.
        /// </summary>
        protected string DeviceAuthenticationUserName(ProviderEPCSInfo providerEPCSInfo)
        {
            string deviceAuthenticationUserName = DeviceAuthenticationUserName(providerEPCSInfo, PinType);
            Device.ResetDeviceAuthenticationUserName(deviceAuthenticationUserName);
            return deviceAuthenticationUserName;
        }

        /// <summary>
        /// Picks the authentication user name that belongs to a PIN type, using the enablement
        /// record and the AddDevice amendments. With no signature XML it returns the record's
        /// AuthenticationUserName, or null for a null record.
        /// </summary>
        public static string DeviceAuthenticationUserName(ProviderEPCSInfo providerEPCSInfo, PinTypeEnum pinType)
        {
            if (string.IsNullOrEmpty(providerEPCSInfo?.DigitalSignatureXML))
            {
                return providerEPCSInfo?.AuthenticationUserName;
            }

            XDocument XDoc = XDocument.Parse(providerEPCSInfo.DigitalSignatureXML);
            string DeviceAuthenticationUserName = string.Empty;

            // A missing PinType element counts as TwoFactor. SoftToken and Hardware enablements
            // share the base name with each other, and a TwoFactor enablement shares it only with
            // TwoFactor; any other pairing starts empty.
            PinTypeEnum LastPinType = XUtil.GetElementValue<PinTypeEnum>(XDoc,
                $"/EnableEPCSSignature/ProviderSignature/DigitalSignature/PinType", PinTypeEnum.TwoFactor);
            switch (LastPinType)
            {
                case PinTypeEnum.SoftToken:
                case PinTypeEnum.Hardware:
                    if ((pinType == PinTypeEnum.SoftToken) ||
                         (pinType == PinTypeEnum.Hardware))
                    {
                        DeviceAuthenticationUserName = providerEPCSInfo.AuthenticationUserName;
                    }
                    break;
                case PinTypeEnum.TwoFactor:
                    switch (pinType)
                    {
                        case PinTypeEnum.TwoFactor:
                            DeviceAuthenticationUserName = providerEPCSInfo.AuthenticationUserName;
                            break;
                    }
                    break;
            }

            // The newest AddDevice amendment for the requested type wins. For example, a Hardware
            // enablement asked about TwoFactor starts empty, an amendment dated day 1 sets "u1",
            // and one dated day 3 sets "u3". An amendment with an empty name, or one equal to the
            // current choice, changes nothing.
            DateTime LastSignatureDateTime = DateTime.MinValue;
            foreach (XElement AmendElement in XDoc.Root.Elements("AmendEPCSSignature"))
            {
                // Every AmendEPCSSignature element must carry an AmendType attribute, because
                // .Value is read from it directly.
                if ((AmendElement.Attribute("AmendType").Value == AmendTypeEnum.AddDevice.ToString()) &&
                    (pinType == XUtil.GetElementValue<PinTypeEnum>(AmendElement,
                        "ProviderSignature/DigitalSignature/PinType", PinTypeEnum.None)))
                {
                    string SignerAuthenticationUserName = XUtil.GetElementValue<string>(AmendElement,
                        "ProviderSignature/DigitalSignature/SignerAuthenticationUserName", string.Empty);
                    DateTime SignatureDateTime = XUtil.GetElementValue<DateTime>(AmendElement,
                        "ProviderSignature/DigitalSignature/SignatureDateTime", DateTime.MinValue);
                    if (!string.IsNullOrEmpty(SignerAuthenticationUserName) &&
                        (SignerAuthenticationUserName != DeviceAuthenticationUserName) &&
                        (LastSignatureDateTime < SignatureDateTime))
                    {
                        DeviceAuthenticationUserName = SignerAuthenticationUserName;
                        LastSignatureDateTime = SignatureDateTime;
                    }
                }
            }

            return DeviceAuthenticationUserName;
        }

        /// <summary>
        /// Passes the provider info along as it is; for instances built from a UserPRM that value
        /// is null.
        /// </summary>
        public List<PinTypeEnum> DevicesWithAuthenticationUserName()
        {
            return EPCSNetDevice.DevicesWithAuthenticationUserName(_signerProviderEPCSInfo);
        }

        /// <summary>
        /// Returns null when no UserPRM has that uid; otherwise the login, which may itself be
        /// empty.
        /// </summary>
        public static string GetUserName(ObjectContext objectContext, Guid uid)
        {
            UserPRM user = new UserPRMFactory(objectContext).FindObject(uid);

            if (user == null)
            {
                return null;
            }

            return user.Login;
        }

        /// <summary>
        /// Looks up the EPCS record by the provider's PersonUid. When no record exists the result
        /// is null through ProviderEPCSToInfo.
        /// </summary>
        protected static ProviderEPCSInfo GetProviderEPCS(Provider provider)
        {
            return ProviderEPCSToInfo(new ProviderEPCSFactory(provider.Context).FindObject(provider.PersonUid));
        }

        /// <summary>
        /// Builds a session for a provider who has an EPCS record. All signer fields must be set
        /// before PinType is assigned, because that assignment creates the device from them.
        /// SignerSID throws EPCSNetSignatureException when the provider has no user, SID or login.
        /// </summary>
        public EPCSNet(PRMServerContext serverContext, string customerNumber, string signingInstance, PinTypeEnum pinType,
            string loggedOnUserName, string loggedOnUserDomain, string loggedOnUserWorkstation,
            Guid userPRMUid, ProviderEPCSInfo signerProviderEPCSInfo)
        {
            _serverContext = serverContext;
            _customerNumber = customerNumber;
            _signingInstance = signingInstance;

            _loggedOnUserName = loggedOnUserName;
            _loggedOnUserDomain = loggedOnUserDomain;
            _loggedOnUserWorkstation = loggedOnUserWorkstation;

            _userPRMUid = userPRMUid;
            // The user name comes from the signer's object context, so the logged-on user is
            // looked up in the same data source as the signer.
            _userPRMUserName = GetUserName(signerProviderEPCSInfo.Context, userPRMUid);

            _signerProviderEPCSInfo = signerProviderEPCSInfo;
            _signerSID = SignerSID(_signerProviderEPCSInfo.Context, _signerProviderEPCSInfo.ProviderUid);
            _signerUid = _signerProviderEPCSInfo.ProviderUid;
            _signerUserName = ProviderUserName(_signerProviderEPCSInfo);
            _signerLastName = ProviderLastName(_signerProviderEPCSInfo);
            _signerFirstName = ProviderFirstName(_signerProviderEPCSInfo);
            _signerAuthenticationUserName = _signerProviderEPCSInfo.AuthenticationUserName;
            _signerDEA = _signerProviderEPCSInfo.DEA;
            // Goes through the setter so the first device is created with the signer fields filled
            // in above.
            PinType = pinType;

            // Both certificate lists are process-wide and load only while empty, so only the first
            // session that finds parameters pays the lookup cost.
            SetIntermediateCertificates(_signerProviderEPCSInfo.Context);
            SetSRXCertificates(_signerProviderEPCSInfo.Context);
        }

        /// <summary>
        /// Builds a session for a signer known only as a PRM user. There is no EPCS record, so the
        /// authentication user name and DEA stay empty and SignerProviderEPCSInfo stays null.
        /// </summary>
        public EPCSNet(PRMServerContext serverContext, string customerNumber, string signingInstance, PinTypeEnum pinType,
            string loggedOnUserName, string loggedOnUserDomain, string loggedOnUserWorkstation,
            Guid userPRMUid, UserPRM signerUserPRM)
        {
            _serverContext = serverContext;
            _customerNumber = customerNumber;
            _signingInstance = signingInstance;

            _loggedOnUserName = loggedOnUserName;
            _loggedOnUserDomain = loggedOnUserDomain;
            _loggedOnUserWorkstation = loggedOnUserWorkstation;

            _userPRMUid = userPRMUid;
            _userPRMUserName = GetUserName(signerUserPRM.Context, userPRMUid);

            _signerUserPRM = signerUserPRM;
            _signerSID = SignerSID(_signerUserPRM.Context, _signerUserPRM.PersonUid);
            _signerUid = _signerUserPRM.PersonUid;
            _signerUserName = _signerUserPRM.Login;
            _signerLastName = _signerUserPRM.Person.LastName;
            _signerFirstName = _signerUserPRM.Person.FirstName;
            _signerAuthenticationUserName = string.Empty;
            _signerDEA = string.Empty;
            PinType = pinType;

            SetIntermediateCertificates(_signerUserPRM.Context);
            SetSRXCertificates(_signerUserPRM.Context);
        }

        /// <summary>
        /// Drops the references this instance holds, including the entered password. The static
        /// certificate lists and verification caches are left untouched.
        /// </summary>
        public void Dispose()
        {
            _serverContext = null;
            _signerProviderEPCSInfo = null;
            _signerUserPRM = null;
            _WindowsAuthenticationPassword = null;
            _device = null;
        }

        /// <summary>
        /// Extra intermediates that GetChain offers when building chains. The list is filled at
        /// most once per process and is never cleared, not even by ClearVerifyPublicKeyCache.
        /// </summary>
        private static List<X509Certificate2> IntermediateCertificates = new List<X509Certificate2>();
        /// <summary>
        /// Loads base64 DER certificates from the product parameter's /Certificates/Certificate
        /// elements. A null context, a missing parameter or empty XML leaves the list empty for a
        /// later retry. A parse or decode error ends the load quietly and keeps the certificates
        /// added before it, and because the list is then non-empty, later calls skip loading.
        /// </summary>
        public static void SetIntermediateCertificates(ObjectContext oc)
        {
            if (IntermediateCertificates.Count > 0)
            {
                return;
            }

            if (oc == null)
            {
                return;
            }
            ListProductParameter parm = new ListProductParameterFactory(oc).FindObject(new Guid("61CBDC8D-452D-4B81-B2B1-98C83665E6B0"));
            if (parm == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(parm.XMLValue))
            {
                return;
            }

            try
            {
                foreach (XElement CertificateElement in XDocument.Parse(parm.XMLValue).XPathSelectElements("/Certificates/Certificate"))
                {
                    if (!string.IsNullOrEmpty(CertificateElement.Value))
                    {
                        X509Certificate2 x509 = new X509Certificate2(Convert.FromBase64String(CertificateElement.Value));
                        IntermediateCertificates.Add(x509);
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Certificates that VerifySRXPublicKey accepts directly by thumbprint and serial number.
        /// Unlike the intermediates, ClearVerifyPublicKeyCache empties this list, so the next
        /// constructor reloads it.
        /// </summary>
        private static List<X509Certificate2> SRXCertificates = new List<X509Certificate2>();
        /// <summary>
        /// Same loading rules and XML shape as SetIntermediateCertificates, read from a different
        /// product parameter.
        /// </summary>
        public static void SetSRXCertificates(ObjectContext oc)
        {
            if (SRXCertificates.Count > 0)
            {
                return;
            }

            if (oc == null)
            {
                return;
            }
            ListProductParameter parm = new ListProductParameterFactory(oc).FindObject(new Guid("519ED8FB-1131-4205-9669-ED1F5711518C"));
            if (parm == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(parm.XMLValue))
            {
                return;
            }

            try
            {
                foreach (XElement CertificateElement in XDocument.Parse(parm.XMLValue).XPathSelectElements("/Certificates/Certificate"))
                {
                    if (!string.IsNullOrEmpty(CertificateElement.Value))
                    {
                        X509Certificate2 x509 = new X509Certificate2(Convert.FromBase64String(CertificateElement.Value));
                        SRXCertificates.Add(x509);
                    }
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Text passed to the device as the challenge for two-factor signing.
        /// </summary>
        public abstract string ChallengeText();

        /// <summary>
        /// Hands the server context, message client, items keyed by Guid and the derived challenge
        /// text to the device, which returns the signed XML elements.
        /// </summary>
        protected List<XElement> SignTwoFactorAuthentication(Dictionary<Guid, string> dataToSign)
        {
            return Device.XmlSignData(_serverContext, CorepointClientUtil, dataToSign, ChallengeText());
        }

        public abstract XElement Sign();

        public abstract bool Finish();

        /// <summary>
        /// The audit members below identify the label, provider, patient and visit that the derived
        /// AuditEntryEPCS writes into each record.
        /// </summary>
        protected abstract string AuditLabel { get; }
        protected abstract Guid AuditProviderUid { get; }
        protected abstract Guid AuditPatientUid { get; }
        protected abstract Guid AuditVisitUid { get; }

        /// <summary>
        /// Remote calls report failures as a type name and a message. An empty type means success
        /// and returns quietly. The three known names are rebuilt as their own exception types so
        /// callers can catch them by type, and any other name becomes a plain Exception reading
        /// "type: message".
        /// </summary>
        public static void RethrowRemoteSignatureException(string exceptionType, string exceptionMessage)
        {
            if (string.IsNullOrEmpty(exceptionType))
            {
                return;
            }

            switch (exceptionType)
            {
                case "EPCSNetPRMLoginException":
                    {
                        throw new EPCSNetPRMLoginException(exceptionMessage);
                    }
                case "EPCSNetTFALoginException":
                    {
                        throw new EPCSNetTFALoginException(exceptionMessage);
                    }
                case "EPCSNetSignatureException":
                    {
                        throw new EPCSNetSignatureException(exceptionMessage);
                    }
            }
            throw new Exception($"{exceptionType}: {exceptionMessage}");
        }

        /// <summary>
        /// Convenience overload with no server context. Without a context, VerifyPublicKey cannot
        /// fall back to either remote check.
        /// </summary>
        public static bool VerifySignature(string digestValue, string publicKey, string digitalSignature, bool verifyDateTime)
        {
            return VerifySignature(digestValue, publicKey, digitalSignature, null, verifyDateTime);
        }

        /// <summary>
        /// The arguments are a base64 digest, a base64 DER certificate and a base64 signature. The
        /// certificate's key must be exposed as RSACryptoServiceProvider, the certificate must pass
        /// VerifyPublicKey, and only then is the signature checked against the digest as given,
        /// with the SHA-1 OID. Callers that need the digest tied to current data call again with a
        /// recomputed HashValue.
        /// </summary>
        public static bool VerifySignature(string digestValue, string publicKey, string digitalSignature,
            PRMServerContext serverContext = null, bool verifyDateTime = true)
        {
            if (string.IsNullOrEmpty(digestValue) ||
                string.IsNullOrEmpty(publicKey) ||
                string.IsNullOrEmpty(digitalSignature))
            {
                return false;
            }
            // Malformed base64 in any argument throws FormatException here or in the final call;
            // it is not turned into false.
            X509Certificate2 UnVerifiedPublicKey = new X509Certificate2(Convert.FromBase64String(publicKey));
            RSACryptoServiceProvider rsa = UnVerifiedPublicKey.PublicKey.Key as RSACryptoServiceProvider;
            if (rsa == null)
            {
                return false;
            }

            if (!VerifyPublicKey(UnVerifiedPublicKey, serverContext, verifyDateTime))
            {
                return false;
            }

            return rsa.VerifyHash(Convert.FromBase64String(digestValue),
                CryptoConfig.MapNameToOID("SHA1"),
                Convert.FromBase64String(digitalSignature));
        }

        /// <summary>
        /// Builds a new certificate object from the embedded base64 on each call. VerifyChain and
        /// ExplainVerifyPublicKey compare chain elements against its thumbprint.
        /// </summary>
        public static X509Certificate2 GetAuthorityCertificate()
        {
            #region CertificateString
            string CheckBase64VerifiedPublicKey =
                                    "MIIFhzCCA2+gAwIBAgIQCgFCgAAAAUUjzX/QAAAAAjANBgkqhkiG9w0BAQsFADBNMQswCQYDVQQGEwJVUzESMBAGA1UEChMJSWRlblRydXN0MSowKAYDVQQDEyFJZGVuVHJ1c3QgR2xvYmFsIENvbW1vbiBSb290IENBIDEwHhcNMTQwMTE2MTgwNTA1WhcNMzQwMTE2MTgwNTA1WjBNMQswCQYDVQQGEwJVUzESMBAGA1UEChMJSWRlblRydXN0MSowKAYDVQQDEyFJZGVuVHJ1c3QgR2xvYmFsIENvbW1vbiBSb290IENBIDEwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQDjVKkz1FWCKulaRdFUa7lbcivq6Hghs7pgCX/aeRPlkCa3A1Gm8qng+JbYglKibzDzg3GI20Awwm5QTyzZcFY0d9D2ZuHyIXgpzjJBM9u07Augg7QchB9eiRJaI0BAhy22TJaAEm3noJdrfeG4891S9KMrWZd/FOZQ8ScFknPz1mgjSwxrllJ2UMS2jZ8yEZfwE1wb/lTa8TjhXuBwtnmsx8EdYqQAYPSMI50+wQM/0d9GOkQzot/T/ICCh6M8+6YJsJ3DHsJNHsfmbGIUdbSdrG+ekQfYJJ8iX21knCGVsmSdySrrS4nHgnYQrmx2+1S94+LiwKGuuyicV8kV4i5fy1u9QaneI0V5xUdq7Cd886oqlApqcrdwS/f3TGm4rW3RTss50XygTglO8Gg7nwMWZd3G3U5HzBZKqkdvK+xxDSyLPEJ1tPeRzhKn2DDh88THEA7c7wnRNL+bLl2GdZdV72X4c1EP1uu6RT/Yz1kyjTznUgj/zwY1N8mM5Sld1juD6SSngL1OrM4ZM/8VkT+ryQIQOd9Uswgq02Wh8JH/nnrSJ/FTJys1/bQXrRbPQjawceH19noS4lv7QTYfE284Y2rKSad7D74pl9k0JOyMMTAh9DWLns6xfY/MZuwA2R8FjtbrGYl66gFXpYJpAd566z0MHKZiLqnrb98AIDkOkQIDAQABo2MwYTAOBgNVHQ8BAf8EBAMCAQYwDwYDVR0TAQH/BAUwAwEB/zAdBgNVHQ4EFgQU+PmLL3+QQ5+P5owstUm4T5KLFnQwHwYDVR0jBBgwFoAU+PmLL3+QQ5+P5owstUm4T5KLFnQwDQYJKoZIhvcNAQELBQADggIBAHMJpNlJnzf4TgIs/nTDjdgnUKXMi57Hq97icL39qChtoLfDFTcT2d36EBgrmsmDS6wHOTU7WRsSVOZlJTxxYrsp8uCVuQofrUPPvCMnT/hXiK2u7NHmGdjBpmV0WbUNrEIBQ5qr5nSvj7cElfG4e9rY9UfmY5uSxe9uP4YM9+xeIcthzBTl5E3QRa6+37SgcUMu3Zku9wxclxtNFmF7tuwBqtBILqMeWXloFbq+djLGOKypkLFEOL3CAOpHIuiyRpeqSXei4wCsSlphBrCQDTrwJd8Kq4ltXJikCrycvql7e/01FQljuAjf65xKmaN1loB6Ac7S81E6omcLeYv1ViU5mYrHezusQJmsh688z8K2VqVWyVsjl2RGdsAFCNsRPekI9Kqy54AN6eQ0zt4mS+nZxFH7WKkNWhn53qCx0U8RuKD3yU4ZMzdFYq55F5YgVheB4sreltLQ5FyCYgDhKMCLFM/BS0xljVEU1M1v0GFbZ50F2wIDQtHmmc2QY1sARZ/PCaHgV+a+Iqjih/sXMmW1kUSyq/RHZyBBPYgReMF/Ey0JJlgnNhghyaskWOJL4jpVVmde3j6BnEJfXtbuxZiaH9WVYQcM8ckhwXuPGmIDlBVq2rZnS7BTswAW9AwqO6fzlbgYgJ6Em9V1uMhiVHPEu7FLO+3OmERMoLCNKZDZ";
            #endregion
            X509Certificate2 authority = new X509Certificate2(Convert.FromBase64String(CheckBase64VerifiedPublicKey));
            return authority;
        }

        /// <summary>
        /// Second embedded certificate. GetChain adds it to the extra store, and VerifyChain
        /// accepts a chain containing it only after the issuer check that comes before it.
        /// </summary>
        public static X509Certificate2 GetFederalCertificate()
        {
            #region CertificateString
            string CheckBase64VerifiedPublicKey =
"MIIEYDCCA0igAwIBAgICATAwDQYJKoZIhvcNAQELBQAwWTELMAkGA1UEBhMCVVMxGDAWBgNVBAoTD1UuUy4gR292ZXJubWVudDENMAsGA1UECxMERlBLSTEhMB8GA1UEAxMYRmVkZXJhbCBDb21tb24gUG9saWN5IENBMB4XDTEwMTIwMTE2NDUyN1oXDTMwMTIwMTE2NDUyN1owWTELMAkGA1UEBhMCVVMxGDAWBgNVBAoTD1UuUy4gR292ZXJubWVudDENMAsGA1UECxMERlBLSTEhMB8GA1UEAxMYRmVkZXJhbCBDb21tb24gUG9saWN5IENBMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA2HX7NRY0WkG/Wq9cMAQUHK14RLXqJup1YcfNNnn4fNi9KVFmWSHjeavUeL6wLbCh1bI1FiPQzB6+Duir3MPJ1hLXp3JoGDG4FyKyPn66CG3G/dFYLGmgA/Aqo/Y/ISU937cyxY4nsyOl4FKzXZbpsLjFxZ+7xaBugkC7xScFNknWJidpDDSPzyd6KgqjQV+NHQOGgxXgVcHFmCye7Bpy3EjBPvmE0oSCwRvDdDa3ucc2Mnr4MrbQNq4iGDGMUHMhnv6DOzCIJOPpwX7e7ZjHH5IQip9bYi+dpLzVhW86/clTpyBLqtsgqyFOHQ1O5piF5asRR12dP8QjwOMUBm7+nQIDAQABo4IBMDCCASwwDwYDVR0TAQH/BAUwAwEB/zCB6QYIKwYBBQUHAQsEgdwwgdkwPwYIKwYBBQUHMAWGM2h0dHA6Ly9odHRwLmZwa2kuZ292L2ZjcGNhL2NhQ2VydHNJc3N1ZWRCeWZjcGNhLnA3YzCBlQYIKwYBBQUHMAWGgYhsZGFwOi8vbGRhcC5mcGtpLmdvdi9jbj1GZWRlcmFsJTIwQ29tbW9uJTIwUG9saWN5JTIwQ0Esb3U9RlBLSSxvPVUuUy4lMjBHb3Zlcm5tZW50LGM9VVM/Y0FDZXJ0aWZpY2F0ZTtiaW5hcnksY3Jvc3NDZXJ0aWZpY2F0ZVBhaXI7YmluYXJ5MA4GA1UdDwEB/wQEAwIBBjAdBgNVHQ4EFgQUrQx6dVzl85jEeZgOrCj9l/TnAvwwDQYJKoZIhvcNAQELBQADggEBAI9z2uF/gLGH9uwsz9GEYx728Yi3mvIRte9UrYpuGDco71wb5O9Qt2wmGCMiTR0mRyDpCZzicGJxqxHPkYnos/UqoEfAFMtOQsHdDA4b8Idb7OV316rgVNdF9IU+7LQd3nyKf1tNnJaK0KIyn9psMQz4pO9+c+iR3Ah6cFqgr2KBWfgAdKLI3VTKQVZHvenAT+0g3eOlCd+uKML80cgX2BLHb94u6b2akfI8WpQukSKAiaGMWMyDeiYZdQKlDn0KJnNR6obLB6jI/WNaNZvSr79PMUjBhHDbNXuaGQ/lj/RqDG8z2esccKIN47lQA2EC/0rskqTcLe4qNJMHtyznGI8=";
            #endregion
            X509Certificate2 federal = new X509Certificate2(Convert.FromBase64String(CheckBase64VerifiedPublicKey));
            return federal;
        }

        /// <summary>
        /// Revocation is not checked and unknown authorities are allowed, so Build can succeed on a
        /// chain that ends outside the machine's trusted roots. Trust is then decided by the
        /// thumbprint and issuer tests in VerifyChain. With verifyDateTime false the chain is
        /// evaluated at the certificate's own NotBefore, so a certificate that has since expired
        /// still builds for checks of old signatures.
        /// </summary>
        private static X509Chain GetChain(X509Certificate2 cert, bool verifyDateTime = true)
        {
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.VerificationTime = verifyDateTime ? DateTime.Now : cert.NotBefore;
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 0);
            chain.ChainPolicy.ExtraStore.Add(GetAuthorityCertificate());
            chain.ChainPolicy.ExtraStore.Add(GetFederalCertificate());
            if (IntermediateCertificates.Count > 0)
            {
                chain.ChainPolicy.ExtraStore.AddRange(IntermediateCertificates.ToArray());
            }

            return chain;
        }

        /// <summary>
        /// Accepts a built chain only if it reaches one of the known certificates. The order is:
        /// the embedded authority's thumbprint, either of two fixed thumbprints whose issuer
        /// carries the listed fields, and then, provided some element's issuer carries the O and C
        /// fields, the embedded federal certificate's thumbprint. Anything else is rejected.
        /// </summary>
        private static bool VerifyChain(X509Certificate2 cert, bool verifyDateTime = true)
        {
            X509Certificate2 authority = GetAuthorityCertificate();
            X509Certificate2 federal = GetFederalCertificate();
            X509Chain chain = GetChain(cert, verifyDateTime);

            // Build fails on broken signatures or, when verifyDateTime is true, on certificates
            // outside their validity at the current time.
            if (!chain.Build(cert))
            {
                return false;
            }

            if (chain.ChainElements.Cast<X509ChainElement>().Any(x => x.Certificate.Thumbprint == authority.Thumbprint))
            {
                return true;
            }

            if (chain.ChainElements.Cast<X509ChainElement>().Any(x => x.Certificate.Thumbprint == "97D2C796C9B55840138FF83723BE6E12FE586DA8" &&
                x.Certificate.Issuer.Contains("CN=IdenTrust Global Common Root CA 1") && x.Certificate.Issuer.Contains("O=IdenTrust") && x.Certificate.Issuer.Contains("C=US")))
            {
                return true;
            }

            if (chain.ChainElements.Cast<X509ChainElement>().Any(x => x.Certificate.Thumbprint == "D21A5BEDF6AB09A419CB8A07BCFF2E609765A81F" &&
                x.Certificate.Issuer.Contains("CN=IdenTrust Global Common Root CA 1") && x.Certificate.Issuer.Contains("O=IdenTrust") && x.Certificate.Issuer.Contains("C=US")))
            {
                return true;
            }

            // The federal thumbprint below is reached only when this issuer test passes, so a
            // chain through that certificate with no element from the named issuer is rejected.
            if (!chain.ChainElements.Cast<X509ChainElement>().Any(x => x.Certificate.Issuer.Contains("O=IdenTrust") && x.Certificate.Issuer.Contains("C=US")))
            {
                return false;
            }

            if (chain.ChainElements.Cast<X509ChainElement>().Any(x => x.Certificate.Thumbprint == federal.Thumbprint))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Thumbprints that passed verification with time ignored. The next list holds those that
        /// passed at the current time. Both lists are guarded by locking _verifiedPublicKey and
        /// keep their entries until ClearVerifyPublicKeyCache runs.
        /// </summary>
        private static List<string> _verifiedPublicKey = new List<string>();
        private static List<string> _verifiedPublicKeyWithVerificationDateTime = new List<string>();

        /// <summary>
        /// An entry verified at the current time answers any query. An entry verified with time
        /// ignored answers only queries that also ignore time. So a certificate accepted for
        /// historic checks is not treated as currently valid.
        /// </summary>
        private static bool IsVerifiedPublicKey(X509Certificate2 cert, bool verifyDateTime)
        {
            lock (_verifiedPublicKey)
            {
                foreach (string VerifiedPublicKey in _verifiedPublicKeyWithVerificationDateTime)
                {
                    if (cert.Thumbprint == VerifiedPublicKey)
                    {
                        return true;
                    }
                }
                if (!verifyDateTime)
                {
                    foreach (string VerifiedPublicKey in _verifiedPublicKey)
                    {
                        if (cert.Thumbprint == VerifiedPublicKey)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Monitor locks are re-entrant, so calling IsVerifiedPublicKey while this thread already
        /// holds the lock does not block. A time-checked success is also recorded as a time-free
        /// success. For example, verifying with time first fills both lists, and a later time-free
        /// check of the same thumbprint hits the cache.
        /// </summary>
        private static void SetVerifiedPublicKey(X509Certificate2 cert, bool verifyDateTime)
        {
            lock (_verifiedPublicKey)
            {
                if (IsVerifiedPublicKey(cert, verifyDateTime))
                {
                    return;
                }
                if (verifyDateTime)
                {
                    _verifiedPublicKeyWithVerificationDateTime.Add(cert.Thumbprint);

                    if (!IsVerifiedPublicKey(cert, false))
                    {
                        _verifiedPublicKey.Add(cert.Thumbprint);
                    }
                }
                else
                {
                    _verifiedPublicKey.Add(cert.Thumbprint);
                }
            }
        }

        /// <summary>
        /// Overload without a server context, so only the cache, the chain rules and the SRX list
        /// can accept the certificate.
        /// </summary>
        public static bool VerifyPublicKey(X509Certificate2 cert, bool verifyDateTime)
        {
            return VerifyPublicKey(cert, null, verifyDateTime);
        }

        /// <summary>
        /// Thumbprint mapped to the last time CorepointVerifyPublicKey queried it. It throttles
        /// repeated remote checks and has its own lock.
        /// </summary>
        private static Dictionary<string, DateTime> _corepointPolledPublicKey = new Dictionary<string, DateTime>();

        /// <summary>
        /// Matches the certificate against the configured SRX list by thumbprint and serial number.
        /// With verifyDateTime true, the current time must also lie within the listed certificate's
        /// validity period. An empty list always answers false.
        /// </summary>
        public static bool VerifySRXPublicKey(X509Certificate2 cert, bool verifyDateTime)
        {
            foreach (X509Certificate2 SRXCert in SRXCertificates)
            {
                if ((SRXCert.Thumbprint == cert.Thumbprint) &&
                    (SRXCert.GetSerialNumberString() == cert.GetSerialNumberString()))
                {
                    if (!verifyDateTime)
                    {
                        return true;
                    }
                    if ((DateTime.Now >= SRXCert.NotBefore) &&
                        (DateTime.Now <= SRXCert.NotAfter))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Tries the sources in order: the thumbprint cache, chain building plus one of two
        /// subject-alternative-name rules, the SRX list, the remote server task, and then
        /// CorepointVerifyPublicKey. The first three record a success in the cache, as does a
        /// successful server task. A chain that builds but meets neither name rule falls through to
        /// the later sources.
        /// </summary>
        public static bool VerifyPublicKey(X509Certificate2 cert, PRMServerContext serverContext = null, bool verifyDateTime = true)
        {
            if (IsVerifiedPublicKey(cert, verifyDateTime))
            {
                return true;
            }

            if (VerifyChain(cert, verifyDateTime))
            {
                // First rule: for this issuer, the certificate must list an RFC822 name containing
                // "@". The formatted extension text is split on commas and each entry is matched
                // by its prefix.
                if (cert.Issuer.Contains("CN=IGC") &&
                    cert.Issuer.Contains("OU=IdenTrust"))
                {
                    // "2.5.29.17" = Subject Alternative Name
                    X509Extension ext = cert.Extensions["Subject Alternative Name"];

                    if (ext != null)
                    {
                        foreach (string parsedExt in new AsnEncodedData(ext.Oid, ext.RawData).Format(false).ToString().Trim().Split(','))
                        {
                            if (parsedExt.StartsWith("RFC822 Name="))
                            {
                                if (parsedExt.Substring("RFC822 Name=".Length).Contains("@"))
                                {
                                    SetVerifiedPublicKey(cert, verifyDateTime);
                                    return true;
                                }
                            }
                        }
                    }
                }

                // Second rule: for this narrower issuer, a DNS name equal to "srx.example",
                // compared case-insensitively through ToLower, accepts the certificate.
                if (cert.Issuer.Contains("CN=IGC") &&
                    cert.Issuer.Contains("OU=IdenTrust Global Common") &&
                    cert.Issuer.Contains("O=IdenTrust"))
                {
                    // "2.5.29.17" = Subject Alternative Name
                    X509Extension ext = cert.Extensions["Subject Alternative Name"];

                    if (ext != null)
                    {
                        foreach (string parsedExt in new AsnEncodedData(ext.Oid, ext.RawData).Format(false).ToString().Trim().Split(','))
                        {
                            if (parsedExt.StartsWith("DNS Name="))
                            {
                                if (parsedExt.Substring("DNS Name=".Length).ToLower() == "srx.example")
                                {
                                    SetVerifiedPublicKey(cert, verifyDateTime);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            // Runs whether or not the chain built, so a certificate listed in the SRX parameter is
            // accepted without reaching any of the known anchors.
            if (VerifySRXPublicKey(cert, verifyDateTime))
            {
                SetVerifiedPublicKey(cert, verifyDateTime);
                return true;
            }

            // With a current ClientRuntimeContext, the server-side
            // ServerWindowsAuthentication.VerifyPublicKey decides. Its false answer or any
            // exception returns false without trying CorepointVerifyPublicKey, which is used only
            // when no client runtime context exists.
            if (serverContext != null &&
                ClientRuntimeContext.CurrentRuntimeContext != null)
            {
                try
                {
                    if (SyncTaskManagerClient.StartSyncTaskWithMethod<bool>(serverContext,
                        typeof(cyviRix.EPCS.ServerWindowsAuthentication), "VerifyPublicKey", new Object[] { cert, verifyDateTime }))
                    {
                        SetVerifiedPublicKey(cert, verifyDateTime);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            if (serverContext != null)
            {
                return CorepointVerifyPublicKey(cert, serverContext, verifyDateTime);
            }

            return false;
        }

        /// <summary>
        /// Takes the locks in the same order as CorepointVerifyPublicKey, polled map first and
        /// verified lists second, so the two cannot deadlock. Emptying SRXCertificates lets the
        /// next constructor reload it from the product parameter.
        /// </summary>
        public static void ClearVerifyPublicKeyCache()
        {
            lock (_corepointPolledPublicKey)
            {
                _corepointPolledPublicKey.Clear();

                lock (_verifiedPublicKey)
                {
                    _verifiedPublicKey.Clear();
                    _verifiedPublicKeyWithVerificationDateTime.Clear();
                }

                SRXCertificates.Clear();
            }
        }

        /// <summary>
        /// Asks the remote service whether the certificate is valid with and without the time
        /// check, caches whatever it confirms, and then answers from the cache. The lock is held
        /// for the whole round trip, so concurrent callers wait up to the 30000 ms timeout.
        /// </summary>
        public static bool CorepointVerifyPublicKey(X509Certificate2 cert, PRMServerContext serverContext, bool verifyDateTime)
        {
            if (cert == null || serverContext == null)
            {
                return false;
            }

            lock (_corepointPolledPublicKey)
            {
                try
                {
                    if (IsVerifiedPublicKey(cert, verifyDateTime))
                    {
                        return true;
                    }

                    // A thumbprint queried within the last five minutes gets false without a new
                    // request. For example, a query at 10:00 makes a call at 10:03 return false,
                    // while a call at 10:06 sends a new request.
                    foreach (string key in _corepointPolledPublicKey.Keys)
                    {
                        if (cert.Thumbprint == key)
                        {
                            if (_corepointPolledPublicKey[key] > DateTime.Now.AddMinutes(-5))
                            {
                                return false;
                            }
                        }
                    }

                    // The timestamp is recorded before the request is sent, so failed or timed-out
                    // requests also start the five-minute wait.
                    if (!_corepointPolledPublicKey.ContainsKey(cert.Thumbprint))
                    {
                        _corepointPolledPublicKey.Add(cert.Thumbprint, DateTime.Now);
                    }
                    _corepointPolledPublicKey[cert.Thumbprint] = DateTime.Now;

                    // The request carries version 2 and the DER certificate in base64. The
                    // contents document is embedded as escaped text, which is why the reply's
                    // contents are parsed a second time below.
                    XDocument contents = XDocument.Parse("<results/>");
                    contents.Root.Add(new XElement("version", "2"));
                    contents.Root.Add(new XElement("Certificate", Convert.ToBase64String(cert.Export(X509ContentType.Cert))));

                    XDocument request = XDocument.Parse("<request/>");
                    request.Root.Add(new XElement("action", "eRxVerifyPublicKey"));
                    request.Root.Add(new XElement("RequestId", Guid.NewGuid().ToString()));
                    request.Root.Add(new XElement("contents", contents.ToString()));

                    contents = XDocument.Parse(CorepointUtil.CallCorepointSyncWithTimeout(serverContext.PrmDatabase, "eRxOneTimePassword", request.ToString(), 30000));
                    // Anything other than a "success" status, a non-empty Error in the contents,
                    // or any exception during the exchange or parsing ends with false.
                    if (XUtil.GetElementValue<string>(contents, "//response/status", string.Empty) != "success")
                    {
                        return false;
                    }
                    else
                    {
                        contents = XDocument.Parse(XUtil.GetElementValue<string>(contents, "//contents", string.Empty));
                        if (!string.IsNullOrEmpty(XUtil.GetElementValue<string>(contents, "//Error", string.Empty)))
                        {
                            return false;
                        }
                        else
                        {
                            // The two flags fill the caches independently, so the final answer
                            // depends on whether the entry the caller asked for was confirmed.
                            if (XUtil.GetElementValue<bool>(contents, "//VerifiedPublicKeyWithVerificationDateTime", false))
                            {
                                SetVerifiedPublicKey(cert, true);
                            }
                            if (XUtil.GetElementValue<bool>(contents, "//VerifiedPublicKey", false))
                            {
                                SetVerifiedPublicKey(cert, false);
                            }
                            if (IsVerifiedPublicKey(cert, verifyDateTime))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Base64 of the SHA-1 hash of the ASCII bytes of the input. Null input throws
        /// ArgumentNullException from GetBytes. The result is compared against stored DigestValue
        /// texts.
        /// </summary>
        public static string HashValue(string dataValue)
        {
            using (SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider())
            {
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(dataValue)));
            }
        }

        public System.Nullable<DateTime> CertificateExpirationDate()
        {
            return Device.CertificateExpirationDate();
        }

        /// <summary>
        /// Empty or null input gives null, so clearing the password field counts as having no
        /// input. The result is made read-only after the characters are copied in.
        /// </summary>
        public static SecureString ConvertToSecureString(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            SecureString secure = new SecureString();
            foreach (char c in s)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Null gives an empty string. Otherwise the text is copied to an unmanaged buffer, read
        /// into a managed string, and the buffer is zeroed and freed in finally, even when reading
        /// fails.
        /// </summary>
        public static string ConvertToUnsecureString(SecureString ss)
        {
            if (ss == null)
            {
                return string.Empty;
            }

            IntPtr bstr = IntPtr.Zero;
            try
            {
                bstr = Marshal.SecureStringToGlobalAllocUnicode(ss);
                return Marshal.PtrToStringUni(bstr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(bstr);
            }
        }

        /// <summary>
        /// Throws the same EPCSNetSignatureException message when the user is missing, has no SID,
        /// or has no login. A non-empty login is therefore also a precondition for getting the SID.
        /// </summary>
        protected static string SignerSID(ObjectContext objectContext, Guid userPRMUid)
        {
            UserPRM user = new UserPRMFactory(objectContext).FindObject(userPRMUid);

            if (user == null)
            {
                throw new EPCSNetSignatureException("Provider user not found");
            }
            if (string.IsNullOrEmpty(user.SID))
            {
                throw new EPCSNetSignatureException("Provider user not found");
            }
            if (string.IsNullOrEmpty(user.Login))
            {
                throw new EPCSNetSignatureException("Provider user not found");
            }

            return user.SID;
        }

        /// <summary>
        /// Recurses through inner exceptions, outermost first, appending each message and stack
        /// trace. A never-thrown exception contributes an empty stack trace.
        /// </summary>
        public static string GetFullExceptionMessage(Exception ex)
        {
            if (ex.InnerException != null)
            {
                return ex.Message + " --> \n" + ex.StackTrace + "\n" + EPCSNet.GetFullExceptionMessage(ex.InnerException);
            }

            return ex.Message + " --> \n" + ex.StackTrace;
        }

        /// <summary>
        /// Builds the exact text whose hash a provider signature covers. The fields are joined with
        /// no separators and written twice, and the second pass leaves out the user name. For
        /// example, SID "S-1", uid G, user "jdoe", last "Doe", first "Jane", auth "a1" and DEA "X"
        /// give "S-1GjdoeDoeJanea1X" followed by "S-1GDoeJanea1X". Changing the order or the set of
        /// fields stops every stored signature from matching.
        /// </summary>
        private static string ProviderEPCSDataValue(ProviderEPCSInfo pcs, string authenticationUserName = null)
        {
            StringBuilder dataValue = new StringBuilder();

            dataValue.Append(ProviderSID(pcs));
            dataValue.Append(pcs.ProviderUid.ToString());
            dataValue.Append(ProviderUserName(pcs));
            dataValue.Append(ProviderLastName(pcs));
            dataValue.Append(ProviderFirstName(pcs));
            // An amendment passes its own authentication user name here so the rebuilt text
            // matches what was signed. Null or empty falls back to the record's value.
            dataValue.Append((!string.IsNullOrEmpty(authenticationUserName)) ? authenticationUserName : pcs.AuthenticationUserName);
            dataValue.Append(pcs.DEA);

            dataValue.Append(ProviderSID(pcs));
            dataValue.Append(pcs.ProviderUid.ToString());
            dataValue.Append(ProviderLastName(pcs));
            dataValue.Append(ProviderFirstName(pcs));
            dataValue.Append((!string.IsNullOrEmpty(authenticationUserName)) ? authenticationUserName : pcs.AuthenticationUserName);
            dataValue.Append(pcs.DEA);

            return dataValue.ToString();
        }

        /// <summary>
        /// Copies the record into a detached info object. A database NULL in DigitalSignatureXML
        /// becomes null rather than whatever the property returns for NULL.
        /// </summary>
        public static ProviderEPCSInfo ProviderEPCSToInfo(ProviderEPCS providerEPCS)
        {
            if (providerEPCS == null)
            {
                return null;
            }

            return new ProviderEPCSInfo()
            {
                Context = providerEPCS.Context,
                IsCreated = providerEPCS.IsCreated,
                ProviderUid = providerEPCS.ProviderUid,
                AuthenticationUserName = providerEPCS.AuthenticationUserName,
                LastName = providerEPCS.LastName,
                FirstName = providerEPCS.FirstName,
                DEA = providerEPCS.DEA,
                DigitalSignatureXML = providerEPCS.IsDBNullValue("DigitalSignatureXML") ? null : providerEPCS.DigitalSignatureXML,
            };
        }

        /// <summary>
        /// True only when the text parses and contains /EnableEPCSSignature/ProviderSignature.
        /// Empty text and malformed XML both give false instead of throwing.
        /// </summary>
        static bool IsProviderEPCSLegacy(string digitalSignatureXML)
        {
            if (string.IsNullOrEmpty(digitalSignatureXML))
            {
                return false;
            }

            try
            {
                return (XDocument.Parse(digitalSignatureXML).XPathSelectElement("/EnableEPCSSignature/ProviderSignature") != null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Inactive records and database NULL signatures count as not enabled before any XML is
        /// parsed.
        /// </summary>
        public static bool IsProviderEPCSLegacy(ProviderEPCS pcs)
        {
            if (pcs == null)
            {
                return false;
            }

            if (pcs.Inactive)
            {
                return false;
            }

            if (pcs.IsDBNullValue("DigitalSignatureXML"))
            {
                return false;
            }

            return IsProviderEPCSLegacy(pcs.DigitalSignatureXML);
        }

        public static bool IsProviderEPCSLegacy(ObjectContext oc, Guid providerUid)
        {
            return IsProviderEPCSLegacy(new ProviderEPCSFactory(oc).FindObject(providerUid));
        }

        /// <summary>
        /// Works on the detached copy, so it cannot see the Inactive flag that the ProviderEPCS
        /// overload checks.
        /// </summary>
        public static bool IsProviderEPCSLegacy(ProviderEPCSInfo pcs)
        {
            if (pcs == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(pcs.DigitalSignatureXML))
            {
                return false;
            }

            return IsProviderEPCSLegacy(pcs.DigitalSignatureXML);
        }

        /// <summary>
        /// True when no provider other than the target has an active, enabled record. The loop
        /// always visits every record returned.
        /// </summary>
        public static bool IsFirstEPCS(ObjectContext context, Guid targetProviderUid)
        {
            using (new ObjectContextUnloadType(context, typeof(ProviderEPCS)))
            {
                IEntityObjectList<ProviderEPCS> allProviders = new ProviderEPCSFactory(context).
                    Find("ProviderUid != {0}", targetProviderUid);
                bool HasOtherLegacy = false;
                foreach (ProviderEPCS pcs in allProviders)
                {
                    if (IsProviderEPCSLegacy(pcs))
                    {
                        HasOtherLegacy = true;
                    }
                }
                return (!HasOtherLegacy);
            }
        }

        /// <summary>
        /// Nobody may enable themselves, nor an account with the same SID as their own. SignerSID
        /// throws when either user lacks a user record, SID or login. While no other provider is
        /// enabled, membership in the clinical administrators group is enough; after that, the
        /// caller's own enablement must exist and validate.
        /// </summary>
        public static bool CanEnableEPCS(UserPRM usr, Guid targetProviderUid, PRMServerContext serverContext = null)
        {
            if ((targetProviderUid == usr.PersonUid) ||
                (SignerSID(usr.Context, targetProviderUid) == SignerSID(usr.Context, usr.PersonUid)))
            {
                return false;
            }

            if (IsFirstEPCS(usr.Context, targetProviderUid))
            {
                return (new ListUserGroupFactory(usr.Context).FindObject(SystemGuid.USERGROUP_CLINICALADMINISTRATORS)).HasUserInGroup(usr.PersonUid);
            }

            using (new ObjectContextUnloadType(usr.Context, typeof(ProviderEPCS)))
            {
                ProviderEPCS pcs = (new ProviderEPCSFactory(usr.Context)).
                    FindFirst("ProviderUid = {0} ", usr.PersonUid);
                if (!IsProviderEPCSLegacy(pcs))
                {
                    return false;
                }
                return EPCSNet.ValidateSignatureEnableEPCS(pcs, serverContext);
            }
        }

        /// <summary>
        /// Both records must be enabled, and the user named as SignerUid of the target's
        /// RevokeSignature may not revoke. A provider revoking their own enablement is allowed
        /// without further checks. Anyone else must hold a valid enablement of their own.
        /// </summary>
        public static bool CanRevokeEPCS(UserPRM usr, Guid targetProviderUid, PRMServerContext serverContext = null)
        {
            using (new ObjectContextUnloadType(usr.Context, typeof(ProviderEPCS)))
            {
                ProviderEPCS MyPCS = (new ProviderEPCSFactory(usr.Context)).
                    FindFirst("ProviderUid = {0} ", usr.PersonUid);
                if (!IsProviderEPCSLegacy(MyPCS))
                {
                    return false;
                }

                ProviderEPCS TargetPCS = (new ProviderEPCSFactory(usr.Context)).
                    FindFirst("ProviderUid = {0} ", targetProviderUid);
                if (!IsProviderEPCSLegacy(TargetPCS))
                {
                    return false;
                }

                Guid EnableSignerUid = XUtil.GetElementValue<Guid>(
                    XDocument.Parse(TargetPCS.DigitalSignatureXML), "//RevokeSignature/DigitalSignature/SignerUid", Guid.Empty);
                if (usr.PersonUid == EnableSignerUid)
                {
                    return false;
                }

                if (usr.PersonUid == targetProviderUid)
                {
                    return true;
                }

                return EPCSNet.ValidateSignatureEnableEPCS(MyPCS, serverContext);
            }
        }

        /// <summary>
        /// Both the caller's and the target's records must be enabled, and then the caller's own
        /// enablement signature must validate.
        /// </summary>
        public static bool CanAmendEPCS(UserPRM usr, Guid targetProviderUid, PRMServerContext serverContext = null)
        {
            using (new ObjectContextUnloadType(usr.Context, typeof(ProviderEPCS)))
            {
                ProviderEPCS pcs = (new ProviderEPCSFactory(usr.Context)).
                    FindFirst("ProviderUid = {0} ", usr.PersonUid);
                if (!IsProviderEPCSLegacy(pcs))
                {
                    return false;
                }
                if (!IsProviderEPCSLegacy((new ProviderEPCSFactory(usr.Context)).
                    FindFirst("ProviderUid = {0} ", targetProviderUid)))
                {
                    return false;
                }
                return EPCSNet.ValidateSignatureEnableEPCS(pcs, serverContext);
            }
        }

        public static bool ValidateSignatureEnableEPCS(ProviderEPCS pcs, PRMServerContext serverContext = null)
        {
            return EPCSNet.ValidateSignatureEnableEPCS(EPCSNet.ProviderEPCSToInfo(pcs), serverContext);
        }

        /// <summary>
        /// Validates the enablement signature stored for a provider. The digest, the signature and
        /// the recomputed hash of the record's current fields must all verify against one
        /// certificate, and verifyDateTime is false throughout so expired certificates still count.
        /// The vouch signature is checked only if present, the DEA is required, and every amendment
        /// must carry valid provider and vouch signatures.
        /// </summary>
        public static bool ValidateSignatureEnableEPCS(ProviderEPCSInfo pcs, PRMServerContext serverContext = null)
        {
            if (pcs == null)
            {
                return false;
            }

            if (pcs.DigitalSignatureXML == null)
            {
                return false;
            }

            // Parsed before the enablement check, so malformed XML throws here instead of
            // returning false.
            XDocument pcsDocument = XDocument.Parse(pcs.DigitalSignatureXML);

            if (!IsProviderEPCSLegacy(pcs))
            {
                return false;
            }

            string publicKeyXpath = "//ProviderSignature/DigitalSignature/X509Data";
            string digitalSignatureXpath = "//ProviderSignature/DigitalSignature/SignatureValue";
            string digestValueXpath = "//ProviderSignature/DigitalSignature/DigestValue";
            string serverProviderPublicKey = XUtil.GetElementValue<string>(pcsDocument, publicKeyXpath, string.Empty);
            if (string.IsNullOrEmpty(serverProviderPublicKey))
            {
                return false;
            }

            string serverProviderDigitalSignature = XUtil.GetElementValue<string>(pcsDocument, digitalSignatureXpath, string.Empty);
            if (string.IsNullOrEmpty(serverProviderDigitalSignature))
            {
                return false;
            }

            string serverProviderDigestValue = XUtil.GetElementValue<string>(pcsDocument, digestValueXpath, string.Empty);
            if (string.IsNullOrEmpty(serverProviderDigestValue))
            {
                return false;
            }

            // The first check proves the stored digest was signed. The second proves the digest
            // matches the provider fields as they stand now, so editing a name or DEA after
            // enablement makes validation fail.
            if (!VerifySignature(serverProviderDigestValue, serverProviderPublicKey, serverProviderDigitalSignature,
                serverContext, false))
            {
                return false;
            }

            {
                {
                    if (!VerifySignature(HashValue(ProviderEPCSDataValue(pcs)),
                        serverProviderPublicKey, serverProviderDigitalSignature, serverContext, false))
                    {
                        return false;
                    }
                }
            }

            string publicKeyXpath1 = "//VouchSignature/DigitalSignature/X509Data";
            string digitalSignatureXpath1 = "//VouchSignature/DigitalSignature/SignatureValue";
            string digestValueXpath1 = "//VouchSignature/DigitalSignature/DigestValue";
            string vouchProviderPublicKey = XUtil.GetElementValue<string>(pcsDocument, publicKeyXpath1, string.Empty);
            string vouchProviderDigitalSignature = XUtil.GetElementValue<string>(pcsDocument, digitalSignatureXpath1, string.Empty);

            // A vouch block counts as present when either its key or its signature exists. If only
            // one of them exists, VerifySignature sees an empty argument and returns false.
            if (!string.IsNullOrEmpty(vouchProviderPublicKey) ||
                !string.IsNullOrEmpty(vouchProviderDigitalSignature))
            {
                string vouchProviderDigestValue = XUtil.GetElementValue<string>(pcsDocument, digestValueXpath1, string.Empty);
                if (!VerifySignature(vouchProviderDigestValue, vouchProviderPublicKey, vouchProviderDigitalSignature,
                    serverContext, false))
                {
                    return false;
                }
            }

            if (string.IsNullOrEmpty(pcs.DEA))
            {
                return false;
            }

            // Each amendment's provider signature is rebuilt with the amendment's own
            // SignerAuthenticationUserName. Amendment vouch signatures are verified only against
            // their stored digest.
            foreach (XElement AmendElement in pcsDocument.Root.Elements("AmendEPCSSignature"))
            {
                string publicKeyXpath2 = $"ProviderSignature/DigitalSignature/X509Data";
                string digitalSignatureXpath2 = $"ProviderSignature/DigitalSignature/SignatureValue";
                string digestValueXpath2 = $"ProviderSignature/DigitalSignature/DigestValue";
                string amendProviderPublicKey = XUtil.GetElementValue<string>(AmendElement, publicKeyXpath2, string.Empty);
                if (string.IsNullOrEmpty(amendProviderPublicKey))
                {
                    return false;
                }
                string amendProviderDigitalSignature = XUtil.GetElementValue<string>(AmendElement, digitalSignatureXpath2, string.Empty);
                if (string.IsNullOrEmpty(amendProviderDigitalSignature))
                {
                    return false;
                }
                string amendProviderDigestValue = XUtil.GetElementValue<string>(AmendElement, digestValueXpath2, string.Empty);
                if (string.IsNullOrEmpty(amendProviderDigestValue))
                {
                    return false;
                }
                if (!VerifySignature(amendProviderDigestValue, amendProviderPublicKey, amendProviderDigitalSignature,
                    serverContext, false))
                {
                    return false;
                }

                {
                    string authenticationUserName = XUtil.GetElementValue<string>(AmendElement,
                    $"ProviderSignature/DigitalSignature/SignerAuthenticationUserName", string.Empty);
                    if (!VerifySignature(HashValue(ProviderEPCSDataValue(pcs, authenticationUserName)),
                        amendProviderPublicKey, amendProviderDigitalSignature, serverContext, false))
                    {
                        return false;
                    }
                }

                string publicKeyXpath3 = $"VouchSignature/DigitalSignature/X509Data";
                string digitalSignatureXpath3 = $"VouchSignature/DigitalSignature/SignatureValue";
                string digestValueXpath3 = $"VouchSignature/DigitalSignature/DigestValue";
                string amendVouchProviderPublicKey = XUtil.GetElementValue<string>(AmendElement, publicKeyXpath3, string.Empty);
                if (string.IsNullOrEmpty(amendVouchProviderPublicKey))
                {
                    return false;
                }
                string amendVouchProviderDigitalSignature = XUtil.GetElementValue<string>(AmendElement, digitalSignatureXpath3, string.Empty);
                if (string.IsNullOrEmpty(amendVouchProviderDigitalSignature))
                {
                    return false;
                }
                string amendVouchProviderDigestValue = XUtil.GetElementValue<string>(AmendElement, digestValueXpath3, string.Empty);
                if (string.IsNullOrEmpty(amendVouchProviderDigestValue))
                {
                    return false;
                }
                if (!VerifySignature(amendVouchProviderDigestValue, amendVouchProviderPublicKey, amendVouchProviderDigitalSignature,
                    serverContext, false))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs the same checks as ValidateSignatureEnableEPCS in the same order and returns the
        /// first failure as text, or an empty string. It stops after the DEA check and never looks
        /// at AmendEPCSSignature elements, so an empty result does not mean
        /// ValidateSignatureEnableEPCS will return true.
        /// </summary>
        public static string ExplainSignatureEnableEPCS(ProviderEPCS pcs, PRMServerContext serverContext = null)
        {
            return EPCSNet.ExplainSignatureEnableEPCS(EPCSNet.ProviderEPCSToInfo(pcs), serverContext);
        }

        public static string ExplainSignatureEnableEPCS(ProviderEPCSInfo pcs, PRMServerContext serverContext = null)
        {
            if (pcs == null)
            {
                return "ProviderEPCS is null";
            }

            if (pcs.DigitalSignatureXML == null)
            {
                return "ProviderEPCS.DigitalSignatureXML is null";
            }

            XDocument pcsDocument = XDocument.Parse(pcs.DigitalSignatureXML);

            if (!IsProviderEPCSLegacy(pcs))
            {
                return "ProviderEPCS.DigitalSignatureXML(//ProviderSignature) is null";
            }

            string publicKeyXpath = "//ProviderSignature/DigitalSignature/X509Data";
            string digitalSignatureXpath = "//ProviderSignature/DigitalSignature/SignatureValue";
            string digestValueXpath = "//ProviderSignature/DigitalSignature/DigestValue";
            string serverProviderPublicKey = XUtil.GetElementValue<string>(pcsDocument, publicKeyXpath, string.Empty);
            if (string.IsNullOrEmpty(serverProviderPublicKey))
            {
                return "ProviderEPCS.DigitalSignatureXML(//ProviderSignature/DigitalSignature/X509Data) is null or empty";
            }

            string serverProviderDigitalSignature = XUtil.GetElementValue<string>(pcsDocument, digitalSignatureXpath, string.Empty);
            if (string.IsNullOrEmpty(serverProviderDigitalSignature))
            {
                return "ProviderEPCS.DigitalSignatureXML(//ProviderSignature/DigitalSignature/SignatureValue) is null or empty";
            }

            string serverProviderDigestValue = XUtil.GetElementValue<string>(pcsDocument, digestValueXpath, string.Empty);
            if (string.IsNullOrEmpty(serverProviderDigestValue))
            {
                return "ProviderEPCS.DigitalSignatureXML(//ProviderSignature/DigitalSignature/DigestValue) is null or empty";
            }

            if (!VerifySignature(serverProviderDigestValue, serverProviderPublicKey, serverProviderDigitalSignature,
                serverContext, false))
            {
                return $"ProviderEPCS.DigitalSignatureXML does not verify;\n\nProviderDigestValue[{serverProviderDigestValue}];\nProviderSignatureValue[{serverProviderDigitalSignature}];\nProviderX509Data[{serverProviderPublicKey}]"
                    + EPCSNet.ExplainVerifySignature(serverProviderDigestValue, serverProviderPublicKey, serverProviderDigitalSignature,
                        serverContext, false);
            }

            {
                {
                    if (!VerifySignature(HashValue(ProviderEPCSDataValue(pcs)),
                        serverProviderPublicKey, serverProviderDigitalSignature, serverContext, false))
                    {
                        // The reported text includes the rebuilt data string and its hash, so the
                        // fields that changed since signing can be compared by eye.
                        return $"ProviderEPCS Hash does not verify;\n\nCalculatedSignString[{ProviderEPCSDataValue(pcs)}];\nCalculatedHash[{HashValue(ProviderEPCSDataValue(pcs))}];\nProviderDigestValue[{serverProviderDigestValue}]\n;ProviderX509Data[{serverProviderPublicKey}]"
                            + EPCSNet.ExplainVerifySignature(HashValue(ProviderEPCSDataValue(pcs)),
                                serverProviderPublicKey, serverProviderDigitalSignature, serverContext, false);
                    }
                }
            }

            string publicKeyXpath1 = "//VouchSignature/DigitalSignature/X509Data";
            string digitalSignatureXpath1 = "//VouchSignature/DigitalSignature/SignatureValue";
            string digestValueXpath1 = "//VouchSignature/DigitalSignature/DigestValue";
            string vouchProviderPublicKey = XUtil.GetElementValue<string>(pcsDocument, publicKeyXpath1, string.Empty);
            string vouchProviderDigitalSignature = XUtil.GetElementValue<string>(pcsDocument, digitalSignatureXpath1, string.Empty);

            if (!string.IsNullOrEmpty(vouchProviderPublicKey) ||
                !string.IsNullOrEmpty(vouchProviderDigitalSignature))
            {
                string vouchProviderDigestValue = XUtil.GetElementValue<string>(pcsDocument, digestValueXpath1, string.Empty);
                if (!VerifySignature(vouchProviderDigestValue, vouchProviderPublicKey, vouchProviderDigitalSignature,
                    serverContext, false))
                {
                    return $"VouchEPCS DigitalSignatureXML does not validate;\n\nVouchDigestValue[{vouchProviderDigestValue}];\nVouchSignatureValue[{vouchProviderDigitalSignature}];\nVouchX509Data[{vouchProviderPublicKey}]"
                        + EPCSNet.ExplainVerifySignature(vouchProviderDigestValue, vouchProviderPublicKey, vouchProviderDigitalSignature,
                            serverContext, false);
                }
            }

            if (string.IsNullOrEmpty(pcs.DEA))
            {
                return "ProviderEPCS.DEA is null or empty";
            }

            return string.Empty;
        }

        /// <summary>
        /// Follows VerifySignature step by step and returns the reason for the first failing step,
        /// each starting with a newline so it can be appended to another message. An empty string
        /// means it would have returned true.
        /// </summary>
        public static string ExplainVerifySignature(string digestValue, string publicKey, string digitalSignature,
            PRMServerContext serverContext, bool verifyDateTime = true)
        {
            if (string.IsNullOrEmpty(digestValue) ||
                string.IsNullOrEmpty(publicKey) ||
                string.IsNullOrEmpty(digitalSignature))
            {
                return $"\nVerifySignature: Empty digestValue, publicKey, digitalSignature";
            }

            X509Certificate2 UnVerifiedPublicKey = new X509Certificate2(Convert.FromBase64String(publicKey));
            RSACryptoServiceProvider rsa = UnVerifiedPublicKey.PublicKey.Key as RSACryptoServiceProvider;
            if (rsa == null)
            {
                return $"\nVerifySignature: RSACryptoServiceProvider is null";
            }

            if (!VerifyPublicKey(UnVerifiedPublicKey, serverContext, verifyDateTime))
            {
                return $"\nVerifySignature: Public Key does not verify; " + ExplainVerifyPublicKey(UnVerifiedPublicKey, verifyDateTime);
            }

            if (!rsa.VerifyHash(Convert.FromBase64String(digestValue),
                CryptoConfig.MapNameToOID("SHA1"),
                Convert.FromBase64String(digitalSignature)))
            {
                return $"\nVerifySignature: Hash does not verify; ";
            }

            return string.Empty;
        }

        /// <summary>
        /// Explains the chain and name rules of VerifyPublicKey only; the cache, the SRX list and
        /// the remote checks are not consulted. On a chain failure it prints the authority's
        /// thumbprint and the issuer and thumbprint of every chain element, then stops.
        /// </summary>
        public static string ExplainVerifyPublicKey(X509Certificate2 cert, bool verifyDateTime = true)
        {
            StringBuilder sb = new StringBuilder();
            if (!VerifyChain(cert, verifyDateTime))
            {
                sb.Append($"\nVerifyPublicKey: Thumbprint Not Found [{EPCSNet.GetAuthorityCertificate().Thumbprint}]");
                foreach (X509ChainElement element in GetChain(cert, verifyDateTime).ChainElements)
                {
                    sb.Append($"\nChain: [{element.Certificate.Issuer}] - [{element.Certificate.Thumbprint}]");
                }

                return sb.ToString();
            }

            if (cert.Issuer.Contains("CN=IGC") &&
                cert.Issuer.Contains("OU=IdenTrust"))
            {
                // "2.5.29.17" = Subject Alternative Name
                X509Extension ext = cert.Extensions["Subject Alternative Name"];

                if (ext != null)
                {
                    foreach (string parsedExt in new AsnEncodedData(ext.Oid, ext.RawData).Format(false).ToString().Trim().Split(','))
                    {
                        if (parsedExt.StartsWith("RFC822 Name="))
                        {
                            if (parsedExt.Substring("RFC822 Name=".Length).Contains("@"))
                            {
                                return string.Empty;
                            }
                        }
                    }
                }
            }

            if (cert.Issuer.Contains("CN=IGC") &&
                cert.Issuer.Contains("OU=IdenTrust Global Common") &&
                cert.Issuer.Contains("O=IdenTrust"))
            {
                // "2.5.29.17" = Subject Alternative Name
                X509Extension ext = cert.Extensions["Subject Alternative Name"];

                if (ext != null)
                {
                    foreach (string parsedExt in new AsnEncodedData(ext.Oid, ext.RawData).Format(false).ToString().Trim().Split(','))
                    {
                        if (parsedExt.StartsWith("DNS Name="))
                        {
                            if (parsedExt.Substring("DNS Name=".Length).ToLower() == "srx.example")
                            {
                                return string.Empty;
                            }
                        }
                    }
                }
            }

            // Records which issuer pattern the certificate matched, then lists every
            // subject-alternative-name entry, or notes that the extension is absent, so the
            // failing name rule can be seen.
            if (cert.Issuer.Contains("CN=IGC") &&
                cert.Issuer.Contains("OU=IdenTrust"))
            {
                sb.Append($"\nVerifyPublicKey: Token Certificate Issuer [{cert.Issuer}]");
            }
            else if (cert.Issuer.Contains("CN=IGC") &&
                cert.Issuer.Contains("OU=IdenTrust Global Common") &&
                cert.Issuer.Contains("O=IdenTrust"))
            {
                sb.Append($"\nVerifyPublicKey: Server Signing Certificate Issuer [{cert.Issuer}]");
            }
            else
            {
                sb.Append($"\nVerifyPublicKey: Unmatched Certificate Issuer [{cert.Issuer}]");
            }

            {
                // "2.5.29.17" = Subject Alternative Name
                X509Extension ext = cert.Extensions["Subject Alternative Name"];

                if (ext == null)
                {
                    return sb.ToString() + $"\nASN: X509Extension is null;";
                }

                foreach (string parsedExt in new AsnEncodedData(ext.Oid, ext.RawData).Format(false).ToString().Trim().Split(','))
                {
                    if (parsedExt.StartsWith("RFC822 Name="))
                    {
                        sb.Append($"\nRFC822=[{parsedExt}];");
                    }
                    else
                    {
                        sb.Append($"\nASN=[{parsedExt}];");
                    }
                }

                sb.Append($"\nASN RawData: [{new AsnEncodedData(ext.Oid, ext.RawData).Format(false)}]");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unlike the enablement checks, this passes verifyDateTime true, so the certificate must
        /// be valid now. The signature must cover both the stored digest and a freshly computed
        /// hash of EPCSNetMedication.MedicationDataValue for the record.
        /// </summary>
        public static bool ValidateMedicationSignature(RelVisitMedication rvm, PRMServerContext serverContext = null)
        {
            if (rvm.IsDBNullValue("DigitalSignatureXML"))
            {
                return false;
            }

            XDocument rvmDocument = XDocument.Parse(rvm.DigitalSignatureXML);

            string publicKeyXpath = "//DigitalSignature/X509Data";
            string digitalSignatureXpath = "//DigitalSignature/SignatureValue";
            string digestValueXpath = "//DigitalSignature/DigestValue";
            string publicKey = XUtil.GetElementValue<string>(rvmDocument, publicKeyXpath, string.Empty);
            if (string.IsNullOrEmpty(publicKey))
            {
                return false;
            }

            string digitalSignature = XUtil.GetElementValue<string>(rvmDocument, digitalSignatureXpath, string.Empty);
            if (string.IsNullOrEmpty(digitalSignature))
            {
                return false;
            }

            string digestValue = XUtil.GetElementValue<string>(rvmDocument, digestValueXpath, string.Empty);
            if (string.IsNullOrEmpty(digestValue))
            {
                return false;
            }

            if (!VerifySignature(digestValue, publicKey, digitalSignature, serverContext, true))
            {
                return false;
            }

            if (!VerifySignature(HashValue(EPCSNetMedication.MedicationDataValue(rvm)), publicKey, digitalSignature, serverContext, true))
            {
                return false;
            }

            return true;
        }

        protected void AuditEntry(string AuditType, string AuditSubType)
        {
            AuditEntry(AuditType, AuditSubType, string.Empty);
        }

        /// <summary>
        /// Wraps the derived AuditEntryEPCS document in a RecordAudit request and sends it on the
        /// eRxAuditRecord channel. Review entries use the 30000 ms timeout call and other subtypes
        /// use the call without a timeout. Every failure, including the missing customer number and
        /// the non-success status thrown inside, surfaces as EPCSNetAuditException carrying the
        /// full inner chain.
        /// </summary>
        public virtual void AuditEntry(string AuditType, string AuditSubType, string AuditDetails)
        {
            try
            {
                if (string.IsNullOrEmpty(_customerNumber))
                {
                    throw new EPCSNetSignatureException($"Error in writing to EPCS Audit log: CustomerNumber is not set");
                }

                XDocument request = XDocument.Parse("<request/>");
                request.Root.Add(new XElement("action", "RecordAudit"));
                request.Root.Add(new XElement("RequestId", Guid.NewGuid().ToString()));
                request.Root.Add(new XElement("contents", AuditEntryEPCS(AuditType, AuditSubType, AuditDetails).ToString()));

                string syncReturn = string.Empty;
                // Subtypes are compared by enum name, so AuditSubTypeEnum values travel as text
                // such as "Review", not as numbers.
                if (AuditSubType == AuditSubTypeEnum.Review.ToString())
                {
                    syncReturn = CorepointClientUtil.SendSyncCorepointMessageWithTimeout(_serverContext, "eRxAuditRecord", request.ToString(), 30000);
                }
                else
                {
                    syncReturn = CorepointClientUtil.SendSyncCorepointMessage(_serverContext, "eRxAuditRecord", request.ToString());
                }

                XDocument response;
                try
                {
                    response = XDocument.Parse(syncReturn);
                }
                catch (Exception)
                {
                    throw new EPCSNetAuditException($"Exception in processing response: " + syncReturn);
                }

                if (XUtil.GetElementValue<string>(response, "//response/status", string.Empty) != "success")
                {
                    throw new EPCSNetSignatureException("Error in writing to EPCS Audit log.  " +
                        XUtil.GetElementValue<string>(response, "//response/contents", string.Empty) + " : " +
                        XUtil.GetElementValue<string>(response, "//response/error", string.Empty));
                }
            }
            catch (Exception Ex)
            {
                throw new EPCSNetAuditException(EPCSNet.GetFullExceptionMessage(Ex));
            }
        }

        /// <summary>
        /// Records that the derived item was shown for review. GenerateSignatureHTML and
        /// ClickWindowsLogin rely on it throwing so they can refuse to offer signing.
        /// </summary>
        public void MarkReviewed()
        {
            AuditEntry(AuditLabel, AuditSubTypeEnum.Review.ToString());
        }

        protected abstract XDocument AuditEntryEPCS(string AuditType, string AuditSubType, string AuditDetails);

        /// <summary>
        /// Script appended to the login button's success branch, letting a derived form unlock its
        /// own fields after the PRM login succeeds.
        /// </summary>
        protected virtual string HTMLLoginEnable
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// When true, the form adds a review button and keeps the signing rows hidden until it is
        /// clicked.
        /// </summary>
        protected virtual bool HTMLRequireButton
        {
            get { return false; }
        }

        /// <summary>
        /// When true, the signing rows stay hidden until the agreement checkbox is clicked, and the
        /// agreement text is read from the signer's EPCS context.
        /// </summary>
        protected virtual bool HTMLDisplayEPCSAgreement
        {
            get { return false; }
        }

        protected abstract string HTMLDisplayTitle { get; }

        protected abstract string HTMLDisplayNotice { get; }

        /// <summary>
        /// EPCSNetPropertyName is both the id suffix for every element and the name of the script
        /// object whose methods call back into EnterPinType, EnterWindowsAuthenticationPassword,
        /// EnterAuthenticationPassword, EnterAuthenticationPin and ClickWindowsLogin. Using it in
        /// both places lets several forms share a page. The table has five columns: label, field,
        /// spacer, label, field.
        /// </summary>
        public string GenerateSignatureHTML(string EPCSNetPropertyName)
        {
            List<PinTypeEnum> pinTypes = new List<PinTypeEnum>();
            foreach (PinTypeEnum pinType in Enum.GetValues(typeof(PinTypeEnum)))
            {
                pinTypes.Add(pinType);
            }

            StringBuilder html = new StringBuilder();

            // When the signer is the logged-on user, the review is audited at once. Otherwise
            // ClickWindowsLogin audits it after the extra login succeeds. An audit failure returns
            // an error paragraph instead of the form, so signing cannot start unaudited.
            if (!RequireWindowsAuthentication)
            {
                try
                {
                    MarkReviewed();
                }
                catch (Exception ex)
                {
                    return $"<p>Exception writing EPCS Audit entry.  Unable to request signature at this time. <br> ({ex.Message})";
                }
            }

            // With no extra login and no PIN type there is nothing to enter, so no form is
            // produced after the review audit.
            if ((!RequireWindowsAuthentication) &&
                (this.PinType == PinTypeEnum.None))
            {
                return string.Empty;
            }

            html.Append("<table class='blueHeader std' cellpadding='0' cellspacing='0' width='100%'>");
            html.Append("<tr height='26'>");
            html.Append($"<td nowrap class='std' align='center' colspan='5'>");
            html.Append($"<font size='+1'>" + HTMLDisplayTitle + "</font>");
            html.Append($"</td>");
            html.Append($"</tr>");

            if (HTMLRequireButton)
            {
                html.Append($"<tr id='RowRequest1{EPCSNetPropertyName}' height='26'>");
                html.Append($"<td class='std' align='center' colspan='5'>");
                html.Append($"&nbsp;");
                html.Append($"</td>");
                html.Append($"</tr>");

                html.Append($"<tr height='26'>");
                html.Append($"<td id='RowRequest2{EPCSNetPropertyName}' nowrap class='std' align='center' colspan='5'>");
                html.Append($"<input type='button' " + "onclick='"
                + $"document.getElementById(\"RowRequest1{EPCSNetPropertyName}\").style.visibility=\"hidden\";"
                + $"document.getElementById(\"RowRequest2{EPCSNetPropertyName}\").style.visibility=\"hidden\";"
                + $"document.getElementById(\"RowRequest1{EPCSNetPropertyName}\").style.display=\"none\";"
                + $"document.getElementById(\"RowRequest2{EPCSNetPropertyName}\").style.display=\"none\";"
                + $"document.getElementById(\"RowSign1{EPCSNetPropertyName}\").style.visibility=\"visible\";"
                + $"document.getElementById(\"RowSign2{EPCSNetPropertyName}\").style.visibility=\"visible\";"
                + $"document.getElementById(\"RowSign3{EPCSNetPropertyName}\").style.visibility=\"visible\";"
                + $"document.getElementById(\"RowSign1{EPCSNetPropertyName}\").style.display=\"block\";"
                + $"document.getElementById(\"RowSign2{EPCSNetPropertyName}\").style.display=\"block\";"
                + $"document.getElementById(\"RowSign3{EPCSNetPropertyName}\").style.display=\"block\";"
                + $"' "
                + $"value='Provider Review and Sign' />");
                html.Append($"</td>");
                html.Append($"</tr>");
            }

            // The three RowSign rows start visible only when neither the review button nor the
            // agreement gates them. Their ids match the ids that those controls' scripts reveal.
            html.Append($"<tr id='RowSign1{EPCSNetPropertyName}' height='26' style='"
                + ((!HTMLRequireButton) && (!HTMLDisplayEPCSAgreement) ? "visibility:visible;display:block;" : "visibility:hidden;display:none;")
                + $"'>");
            html.Append($"<td nowrap class='std' align='right'>");
            html.Append($"<font color='white'>Provider: &nbsp;");
            html.Append($"</td>");
            html.Append($"<td nowrap class='std' align='left'>");
            html.Append($"<input type='text' id='signerName{EPCSNetPropertyName}' name='signerName{EPCSNetPropertyName}' readonly style='background-color:#C1C1C1' value='{System.Net.WebUtility.HtmlEncode(_signerFirstName + " " + _signerLastName)}' title='{System.Net.WebUtility.HtmlEncode(_signerFirstName + " " + _signerLastName)}' size='33' />");
            html.Append($"</td>");
            html.Append($"<td nowrap class='std' align='right'>");
            html.Append($"&nbsp; &nbsp;");
            html.Append($"</td>");
            html.Append($"<td nowrap class='std' align='right'>");

            if (this.PinType != PinTypeEnum.None)
            {
                html.Append($"<font color='white'>EPCS PIN Type: &nbsp;");
                html.Append($"</td>");
                html.Append($"<td nowrap class='std' align='left' nowrap>");

                // One radio per PIN type that EPCSNetDevice reports as selectable, leaving out
                // SelfSigned. The show and hide choices in each radio's script are worked out here
                // on the server for that radio's type. Clicking a radio calls EnterPinType, which
                // swaps the device, and then clears the fields the page shows.
                foreach (PinTypeEnum pinType in pinTypes)
                {
                    if ((pinType != PinTypeEnum.SelfSigned) &&
                        EPCSNetDevice.DeviceIsSelectable(pinType))
                    {
                        // Radios are disabled while an extra login is pending; the login button's
                        // script re-enables the USB and HID radios.
                        html.Append($"<input type='radio' id='{pinType}Check{EPCSNetPropertyName}' name='codeType{EPCSNetPropertyName}' value='{pinType}' " +
                            $"{((this.PinType == pinType) ? "checked " : "")}{((RequireWindowsAuthentication) ? "disabled " : "")}onclick='"
                            + $"{EPCSNetPropertyName}.EnterPinType(this.value);"
                            + $"document.getElementById(\"devicePass{EPCSNetPropertyName}\").value=\"\";"
                            + $"document.getElementById(\"deviceDiv1{EPCSNetPropertyName}\").style.visibility=\"" + ((DeviceHasPassword(pinType)) ? "visible" : "hidden") + $"\";"
                            + $"document.getElementById(\"deviceDiv2{EPCSNetPropertyName}\").style.visibility=\"" + ((DeviceHasPassword(pinType)) ? "visible" : "hidden") + $"\";"
                            + $"document.getElementById(\"deviceDiv1{EPCSNetPropertyName}\").style.display=\"" + ((DeviceHasPassword(pinType)) ? "block" : "none") + $"\";"
                            + $"document.getElementById(\"deviceDiv2{EPCSNetPropertyName}\").style.display=\"" + ((DeviceHasPassword(pinType)) ? "block" : "none") + $"\";"
                            + $"document.getElementById(\"deviceCode{EPCSNetPropertyName}\").value=\"\";"
                            + $"document.getElementById(\"deviceDiv3{EPCSNetPropertyName}\").style.visibility=\"" + ((EPCSNetDevice.DeviceHasPin(pinType)) ? "visible" : "hidden") + $"\";"
                            + $"document.getElementById(\"deviceDiv4{EPCSNetPropertyName}\").style.visibility=\"" + ((EPCSNetDevice.DeviceHasPin(pinType)) ? "visible" : "hidden") + $"\";"
                            + $"document.getElementById(\"deviceDiv3{EPCSNetPropertyName}\").style.display=\"" + ((EPCSNetDevice.DeviceHasPin(pinType)) ? "block" : "none") + $"\";"
                            + $"document.getElementById(\"deviceDiv4{EPCSNetPropertyName}\").style.display=\"" + ((EPCSNetDevice.DeviceHasPin(pinType)) ? "block" : "none") + $"\";"
                            + $"'/>");
                        html.Append($" {EPCSNetDevice.DevicePinTypeName(pinType)}" + $" &nbsp; &nbsp; ");
                    }
                }
            }

            html.Append($"</td>");
            html.Append($"</tr>");

            html.Append($"<tr id='RowSign2{EPCSNetPropertyName}' height='26' style='"
                + ((!HTMLRequireButton) && (!HTMLDisplayEPCSAgreement) ? "visibility:visible;display:block;" : "visibility:hidden;display:none;")
                + $"'>");
            html.Append($"<td nowrap class='std' align='right'>");
            html.Append((RequireWindowsAuthentication) ? ($"<font color='white'>PRM Password: &nbsp;") : "");
            html.Append($"</td>");
            html.Append($"<td nowrap class='std' align='left'>");
            // Each key press sends the whole field value to the server object, so the stored
            // password always matches what is typed.
            html.Append((RequireWindowsAuthentication) ? ($"<input type='password' id='WindowsAuthenticationPassword{EPCSNetPropertyName}' name='WindowsAuthenticationPassword{EPCSNetPropertyName}' onkeyup='" +
                $"{EPCSNetPropertyName}.EnterWindowsAuthenticationPassword(this.value);' size='33' />") : "");
            html.Append($"</td>");
            html.Append($"<td nowrap class='std' align='right'>");
            html.Append($"&nbsp; &nbsp;");
            html.Append($"</td>");

            if (this.PinType != PinTypeEnum.None)
            {
                html.Append($"<td nowrap class='std' align='right'>");
                // Visibility follows DeviceHasPassword for the PIN type current when the form is
                // built; later radio clicks change it in the page.
                html.Append($"<div id='deviceDiv1{EPCSNetPropertyName}' style='" + ((DeviceHasPassword(this.PinType)) ? "visibility:visible;display:block;" : "visibility:hidden;display:none;") + $"'>");
                html.Append($"<font color='white'>Password: &nbsp;");
                html.Append($"</div>");
                html.Append($"</td>");

                html.Append($"<td nowrap class='std' align='left'>");
                html.Append($"<div id='deviceDiv2{EPCSNetPropertyName}' style='" + ((DeviceHasPassword(this.PinType)) ? "visibility:visible;display:block;" : "visibility:hidden;display:none;") + $"'>");
                // Device password and PIN fields stay read-only and grey while an extra login is
                // pending. The login script unlocks them.
                html.Append($"<input type='password' id='devicePass{EPCSNetPropertyName}' name='devicePass{EPCSNetPropertyName}' "
                + $"{((RequireWindowsAuthentication) ? "readonly " : "")}" + $"{((RequireWindowsAuthentication) ? "style='background-color:#C1C1C1' " : "style='background-color:white' ")}onkeyup='" +
                $"{EPCSNetPropertyName}.EnterAuthenticationPassword(this.value);' size='33' />");
                html.Append($"</div>");
                html.Append($"</td>");
            }

            html.Append($"</tr>");

            html.Append($"<tr id='RowSign3{EPCSNetPropertyName}' height='26' style='"
                + ((!HTMLRequireButton) && (!HTMLDisplayEPCSAgreement) ? "visibility:visible;display:block;" : "visibility:hidden;display:none;")
                + $"'>");
            html.Append($"<td nowrap class='std' align='right'>");
            html.Append($"</td>");
            html.Append($"<td nowrap class='std' align='left'>");
            // The page script treats an empty string from ClickWindowsLogin as success. It then
            // hides the button, locks the PRM password, unlocks the device controls, runs
            // HTMLLoginEnable and reveals the notice. Any other text is shown in an alert.
            html.Append((RequireWindowsAuthentication) ? ($"<input type='button' "
                + "onclick='"
                + $"loginError = {EPCSNetPropertyName}.ClickWindowsLogin();"
                + $"if (loginError == \"\") {{"
                + $"this.style.visibility=\"hidden\";"
                + $"this.style.display=\"none\";"
                + $"document.getElementById(\"WindowsAuthenticationPassword{EPCSNetPropertyName}\").readOnly=true;"
                + $"document.getElementById(\"{PinTypeEnum.USB}Check{EPCSNetPropertyName}\").disabled=false;"
                + $"document.getElementById(\"{PinTypeEnum.HID}Check{EPCSNetPropertyName}\").disabled=false;"
                + $"document.getElementById(\"devicePass{EPCSNetPropertyName}\").readOnly=false;"
                + $"document.getElementById(\"deviceCode{EPCSNetPropertyName}\").readOnly=false;"
                + $"document.getElementById(\"WindowsAuthenticationPassword{EPCSNetPropertyName}\").style.backgroundColor=0xC1C1C1;"
                + $"document.getElementById(\"devicePass{EPCSNetPropertyName}\").style.backgroundColor=\"white\";"
                + $"document.getElementById(\"deviceCode{EPCSNetPropertyName}\").style.backgroundColor=\"white\";"
                + HTMLLoginEnable
                + (string.IsNullOrEmpty(HTMLDisplayNotice) ? "" : $"document.getElementById(\"RowSignNotice{EPCSNetPropertyName}\").style.visibility=\"visible\";")
                + (string.IsNullOrEmpty(HTMLDisplayNotice) ? "" : $"document.getElementById(\"RowSignNotice{EPCSNetPropertyName}\").style.display=\"block\";")
                + "} else {"
                + $"alert(\"Provider PRM Login failure.  Unable to request provider signature. \" + loginError);"
                + "}"
                + "'"
                + $" value='PRM Login' />") : "");
            html.Append($"</td>");
            html.Append($"<td nowrap class='std' align='right'>");
            html.Append($"&nbsp; &nbsp;");
            html.Append($"</td>");

            if (this.PinType != PinTypeEnum.None)
            {
                html.Append($"<td nowrap class='std' align='right'>");
                html.Append($"<div id='deviceDiv3{EPCSNetPropertyName}' style='" + ((EPCSNetDevice.DeviceHasPin(this.PinType)) ? "visibility:visible;display:block;" : "visibility:hidden;display:none;") + $"'>");
                html.Append($"<font color='white'>Pin Code: &nbsp;");
                html.Append($"</div>");
                html.Append($"</td>");

                html.Append($"<td nowrap class='std' align='left'>");
                html.Append($"<div id='deviceDiv4{EPCSNetPropertyName}' style='" + ((EPCSNetDevice.DeviceHasPin(this.PinType)) ? "visibility:visible;display:block;" : "visibility:hidden;display:none;") + $"'>");
                html.Append($"<input type='text' id='deviceCode{EPCSNetPropertyName}' name='deviceCode{EPCSNetPropertyName}' "
                    + $"{((RequireWindowsAuthentication) ? "readonly " : "")}" + $"{((RequireWindowsAuthentication) ? "style='background-color:#C1C1C1' " : "style='background-color:white' ")}onkeyup='" +
                $"{EPCSNetPropertyName}.EnterAuthenticationPin(this.value);' size='33' />");
                html.Append($"</div>");
                html.Append($"</td>");
            }

            html.Append($"</tr>");

            // The context comes from SignerProviderEPCSInfo, so this option needs an instance
            // built from ProviderEPCSInfo. The agreement text is inserted as stored, and a missing
            // parameter leaves it empty.
            if (HTMLDisplayEPCSAgreement)
            {
                ListProductParameter labelParameter = new ListProductParameterFactory(SignerProviderEPCSInfo.Context).
                    FindObject(new Guid("28F89E81-8FE5-444E-9ED3-483BD77FB97E"));

                html.Append($"<tr id='RowSignAgreement2{EPCSNetPropertyName}' height='26'>");
                html.Append($"<td class='std' align='center' colspan='5'>");
                html.Append($"&nbsp;");
                html.Append($"</td>");
                html.Append($"</tr>");

                html.Append($"<tr id='RowSignAgreement2{EPCSNetPropertyName}' height='26' style='visibility:visible;display:block;'>");
                html.Append($"<td class='std' style='font-size:small' align='left' colspan='5'>");
                html.Append((labelParameter == null) ? string.Empty : labelParameter.StringValue);
                html.Append($"<p>");
                // Clicking the checkbox reveals the three signing rows, the same ones the review
                // button would show.
                html.Append($"<input type='checkbox' id='RowSignAgreementCheckbox{EPCSNetPropertyName}' "
                    + $"onclick='document.getElementById(\"RowSignAgreementCheckbox{EPCSNetPropertyName}\").checked=\"true\";" +
                    $"document.getElementById(\"RowSignAgreementCheckbox{EPCSNetPropertyName}\").readonly=\"true\";" +
                    $"document.getElementById(\"RowSignAgreementCheckbox{EPCSNetPropertyName}\").enabled=\"true\";" +
                    "document.getElementById(\"RowSign1" + $"{EPCSNetPropertyName}" + "\").style.visibility=\"visible\";" +
                    "document.getElementById(\"RowSign2" + $"{EPCSNetPropertyName}" + "\").style.visibility=\"visible\";" +
                    "document.getElementById(\"RowSign3" + $"{EPCSNetPropertyName}" + "\").style.visibility=\"visible\";" +
                    "document.getElementById(\"RowSign1" + $"{EPCSNetPropertyName}" + "\").style.display=\"block\";" +
                    "document.getElementById(\"RowSign2" + $"{EPCSNetPropertyName}" + "\").style.display=\"block\";" +
                    "document.getElementById(\"RowSign3" + $"{EPCSNetPropertyName}" + "\").style.display=\"block\";" +
                    "' "
                + $"/>");
                html.Append($" Provider agrees to meet these requirements");
                html.Append($"</p>");
                html.Append($"</td>");
                html.Append($"</tr>");

                html.Append($"<tr id='RowSignAgreement2{EPCSNetPropertyName}' height='26'>");
                html.Append($"<td class='std' align='center' colspan='5'>");
                html.Append($"&nbsp;");
                html.Append($"</td>");
                html.Append($"</tr>");
            }

            if (!string.IsNullOrEmpty(HTMLDisplayNotice))
            {
                // Shown at once when no extra login is needed. Otherwise it stays hidden until the
                // login button's script reveals it.
                html.Append($"<tr id='RowSignNotice{EPCSNetPropertyName}' height='26' style='" + (!RequireWindowsAuthentication ? "visibility:visible;display:block;" : "visibility:hidden;display:none;") + "'>");
                html.Append($"<td class='std' align='left' colspan='5'>");
                html.Append(HTMLDisplayNotice);
                html.Append($"</td>");
                html.Append($"</tr>");
            }

            html.Append("</table>");

            return html.ToString();
        }

        /// <summary>
        /// Runs ServerWindowsAuthentication.AuthenticateUser remotely with the logged-on domain,
        /// the signer's user name and the entered password. It gets back success, an exception type
        /// name and a message. Remote errors are rethrown by RethrowRemoteSignatureException and
        /// caught here, so every outcome becomes a returned string, and only a successful login
        /// followed by a successful Review audit returns empty.
        /// </summary>
        public string ClickWindowsLogin()
        {
            try
            {
                Tuple<bool, string, string> loginResults = SyncTaskManagerClient.StartSyncTaskWithMethod<Tuple<bool, string, string>>(
                    _serverContext, typeof(cyviRix.EPCS.ServerWindowsAuthentication), "AuthenticateUser",
                    new Object[] {
                        _loggedOnUserDomain, _signerUserName, ConvertToUnsecureString(_WindowsAuthenticationPassword),
                        string.Empty });
                RethrowRemoteSignatureException(loginResults.Item2, loginResults.Item3);
                if (!loginResults.Item1)
                {
                    return "Incorrect PRM Login";
                }
            }
            catch (Exception ex)
            {
                return $"Exception in PRM Login: " + ex.Message;
            }

            try
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.Review.ToString());
            }
            catch (Exception ex)
            {
                return $"Exception writing EPCS Audit entry.  Unable to request signature at this time. (" + ex.Message + ")";
            }

            return string.Empty;
        }

        /// <summary>
        /// Unknown names throw ArgumentException from Enum.Parse. A valid name different from the
        /// current type replaces the device.
        /// </summary>
        public void EnterPinType(string pinType)
        {
            this.PinType = (PinTypeEnum)System.Enum.Parse(typeof(PinTypeEnum), pinType);
        }

        /// <summary>
        /// Empty input stores null, so HasAllAuthenticationInput reports the extra password as
        /// missing again.
        /// </summary>
        public void EnterWindowsAuthenticationPassword(string WindowsAuthenticationPassword)
        {
            _WindowsAuthenticationPassword = ConvertToSecureString(WindowsAuthenticationPassword);
        }

        /// <summary>
        /// Goes through Device, so the value lands on the device for the PIN type selected at that
        /// moment; changing the type later drops it.
        /// </summary>
        public void EnterAuthenticationPassword(string AuthenticationPassword)
        {
            Device.EnterAuthenticationPassword(AuthenticationPassword);
        }

        /// <summary>
        /// Stored on the current device only, like the password; selecting another PIN type
        /// discards it with the old device.
        /// </summary>
        public void EnterAuthenticationPin(string AuthenticationPin)
        {
            Device.EnterAuthenticationPin(AuthenticationPin);
        }
    }
}

/*
 * Builds, signs and audits a vouch in which an existing signer grants EPCS rights for a target
 * provider. The constructor asks base-class checks whether the vouching user may enable EPCS for
 * that provider and whether this is a first-EPCS case, and throws if either fails. Sign validates
 * the signer and then the target, joins both sets of identity fields into one string keyed by the
 * signer's PersonUid, and passes it to SignTwoFactorAuthentication, auditing success or the kind
 * of failure. Finish only writes a Grant audit entry. AuditEntryEPCS builds the XML that each
 * audit call records, reading the target info stored at construction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using cyviRix.Prm.BusinessObject;
using cyviRix.Framework.Util;
using cyviRix.Framework.Context;
using cyviRix.Framework.Interfaces;
using AppService.Core.Models.EPCS;


namespace cyviRix.EPCS
{
    /*
     * This class follows a protocol for obtaining EPCS rights for a user.  The signer is a user that already has EPCS rights for a targetProviderUid.
     * Using that authentication, vouch for a new user to receive EPCS rights at targetProviderUid.
     */
    public class EPCSNetVouchUserPRM : EPCSNet
    {
        /// <summary>
        /// Target provider data set at construction. Validation, the signed string, the challenge
        /// text and the audit XML all read it at call time, and SetAuthenticationUser can change
        /// it.
        /// </summary>
        private ProviderEPCSInfo _targetProviderEPCSInfo;

        /// <summary>
        /// Overload taking a ProviderEPCS, which is converted to a ProviderEPCSInfo.
        /// </summary>
        public EPCSNetVouchUserPRM(
            PRMServerContext serverContext,
            string customerNumber,
            string signingInstance,
            string loggedOnUserName,
            string loggedOnUserDomain,
            string loggedOnUserWorkstation,
            Guid userPRMUid,
            UserPRM vouchUserPRM,
            ProviderEPCS providerEPCS) : this(serverContext, customerNumber, signingInstance, loggedOnUserName, loggedOnUserDomain, loggedOnUserWorkstation, userPRMUid, vouchUserPRM, ProviderEPCSToInfo(providerEPCS))
        {
        }

        /*
         * The ParentContext here is for the PRM Server
         */
        public EPCSNetVouchUserPRM(
            PRMServerContext serverContext,
            string customerNumber,
            string signingInstance,
            string loggedOnUserName,
            string loggedOnUserDomain,
            string loggedOnUserWorkstation,
            Guid userPRMUid,
            UserPRM vouchUserPRM,
            ProviderEPCSInfo providerEPCSInfo
            ) : base(
                serverContext,
                customerNumber,
                signingInstance,
                PinTypeEnum.PIN,
                loggedOnUserName,
                loggedOnUserDomain,
                loggedOnUserWorkstation,
                userPRMUid,
                vouchUserPRM)
        {
            // Stored before the checks, but if either check throws, no instance is returned for an
            // unauthorized vouch.
            _targetProviderEPCSInfo = providerEPCSInfo;
            if (!CanEnableEPCS(vouchUserPRM, providerEPCSInfo.ProviderUid, serverContext))
                throw new EPCSNetSignatureException("User not authorized to enable EPCS for this provider.");
            // Both checks throw the same message, so a caller cannot tell which condition failed.
            if (!IsFirstEPCS(providerEPCSInfo.Context, providerEPCSInfo.ProviderUid))
                throw new EPCSNetSignatureException("User not authorized to enable EPCS for this provider.");
        }

        //  Validate the data for the target Provider
        private void ValidateData(ProviderEPCSInfo pcs)
        {
            string invalidRequest = "Invalid request for signing enable EPCS";

            // Fields are checked in order and the first null or empty one throws. A value made
            // only of spaces passes.
            if (string.IsNullOrEmpty(pcs.FirstName))
                throw new EPCSNetSignatureException(invalidRequest + ".  Provider must have a First Name specified for the given SPI.");
            if (string.IsNullOrEmpty(pcs.LastName))
                throw new EPCSNetSignatureException(invalidRequest + ".  Provider must have a Last Name specified for the given SPI.");
            if (string.IsNullOrEmpty(pcs.AuthenticationUserName))
                throw new EPCSNetSignatureException(invalidRequest + ".  Provider must have an Device Authentication User Name specified for the given SPI.");
            if (string.IsNullOrEmpty(pcs.DEA))
                throw new EPCSNetSignatureException(invalidRequest + ".  Provider must have a DEA Number specified for the given SPI.");
        }

        //Validate data for the requesting user
        private void ValidateData(UserPRM usr)
        {
            string invalidRequest = "Invalid request for signing enable EPCS";

            // When signer and target provider are the same person, two extra conditions apply
            // before the general check below. The provider must still be a first EPCS, and a
            // product parameter found by a fixed key must exist.
            if (SignerUserPRM.PersonUid == _targetProviderEPCSInfo.ProviderUid)
            {
                if (!IsFirstEPCS(usr.Context, _targetProviderEPCSInfo.ProviderUid))
                    throw new EPCSNetSignatureException(invalidRequest);

                ListProductParameter parameter = new ListProductParameterFactory(usr.Context).FindObject(new object[] { "64FA9F11-D021-4B59-B7BC-12DB489DDB4D" });
                // Rejects a missing parameter and any BoolValueNull other than true.
                if ((parameter == null) || (parameter.BoolValueNull != true))
                    throw new EPCSNetSignatureException(invalidRequest);
            }

            // Runs for every signer, including the self-vouch case already checked above.
            if (!IsFirstEPCS(usr.Context, _targetProviderEPCSInfo.ProviderUid))
                throw new EPCSNetSignatureException(invalidRequest);
        }

        //  Assembles the data to be signed for EPCS granting
        private string SignerDataValue
        {
            get
            {
                // Values are appended with no separator. Reordering, adding or removing a field
                // changes every signature built from this string.
                StringBuilder sb = new StringBuilder();

                //  Add user signer data
                sb.Append(SignerSID(SignerUserPRM.Context, SignerUserPRM.PersonUid));
                sb.Append(SignerUserPRM.PersonUid.ToString());
                sb.Append(SignerUserPRM.Login);
                sb.Append(SignerUserPRM.Person.LastName);
                sb.Append(SignerUserPRM.Person.FirstName);
                // These two empty appends add no characters; they only keep the field layout
                // readable.
                sb.Append(string.Empty);    // MI's not supported for User Login
                sb.Append(string.Empty);    // suffix's not supported for User Login

                //  Add the provider data for enable
                sb.Append(SignerSID(SignerUserPRM.Context, _targetProviderEPCSInfo.ProviderUid));
                sb.Append(_targetProviderEPCSInfo.ProviderUid.ToString());
                sb.Append(_targetProviderEPCSInfo.LastName);
                sb.Append(_targetProviderEPCSInfo.FirstName);
                sb.Append(_targetProviderEPCSInfo.AuthenticationUserName);
                sb.Append(_targetProviderEPCSInfo.DEA);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Writes straight into the stored target info, which is the object given to the
        /// info-taking constructor. Calling this before Sign changes validation, the signed data
        /// and the audit.
        /// </summary>
        public void SetAuthenticationUser(string authenticationUserName)
        {
            _targetProviderEPCSInfo.AuthenticationUserName = authenticationUserName;
        }

        public override string ChallengeText()
        {
            // For example, FirstName "Ann" and LastName "Lee" give "Grant EPCS rights to Ann Lee".
            return "Grant EPCS rights to " + _targetProviderEPCSInfo.FirstName + " " + _targetProviderEPCSInfo.LastName;
        }

        //  Sign the vouch for granting EPCS rights
        public override XElement Sign()
        {
            try
            {
                // Signer checks run before target field checks. Their EPCSNetSignatureException
                // falls to the general catch below and is audited as FailSign.
                ValidateData(SignerUserPRM);
                ValidateData(_targetProviderEPCSInfo);
                Dictionary<Guid, string> dictionaryUidToSignValues = new Dictionary<Guid, string>();
                // The dictionary holds a single entry for the signer's uid, and element [0] of the
                // returned collection is the result.
                dictionaryUidToSignValues.Add(SignerUserPRM.PersonUid, SignerDataValue);
                XElement results = SignTwoFactorAuthentication(dictionaryUidToSignValues)[0];
                // The Signed audit is written only after signing has returned without throwing.
                AuditEntry(AuditLabel, AuditSubTypeEnum.Signed.ToString(), string.Empty);
                return results;
            }
            catch (EPCSNetPRMLoginException ex)
            {
                // The login-specific exceptions are caught before the general Exception so each
                // gets its own audit subtype before being rethrown.
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailPRMLogin.ToString(), ex.Message);
                throw ex;
            }
            catch (EPCSNetTFALoginException ex)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailTFALogin.ToString(), ex.Message);
                throw ex;
            }
            catch (Exception ex)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailSign.ToString(), "Exception in attempting to sign: " + GetFullExceptionMessage(ex));
                throw ex;
            }
        }

        /// <summary>
        /// Writes a Grant audit and returns true. If that write throws, a FailGrant audit is
        /// attempted with the full message and the exception is rethrown.
        /// </summary>
        public override bool Finish()
        {
            try
            {
                // No need to enable EPCS for device, user, and provider as this is the first vouch. (Grant)
                AuditEntry(AuditLabel, AuditSubTypeEnum.Grant.ToString(), string.Empty);
                return true;
            }
            catch (Exception ex)
            {
                AuditEntry(AuditLabel, AuditSubTypeEnum.FailGrant.ToString(), "Failure in writing Audit: " + GetFullExceptionMessage(ex));
                throw ex;
            }
        }

        #region abstract implementations
        /// <summary>
        /// Label used as the audit type for every entry this class writes.
        /// </summary>
        protected override string AuditLabel { get { return "EnableEPCSFirstVouch"; } }
        /// <summary>
        /// Provider, visit and patient uids are reported as Guid.Empty for this flow; the target
        /// provider appears in the audit XML instead.
        /// </summary>
        protected override Guid AuditProviderUid { get { return Guid.Empty; } }
        protected override Guid AuditVisitUid { get { return Guid.Empty; } }
        protected override Guid AuditPatientUid { get { return Guid.Empty; } }

        protected override XDocument AuditEntryEPCS(string AuditType, string AuditSubType, string AuditDetails)
        {
            // UTC time, later formatted with the current culture's short date and short time
            // patterns, so the text depends on server culture.
            DateTime dt = DateTime.UtcNow;

            XDocument auditDataDoc = XDocument.Parse("<EPCS/>");
            auditDataDoc.Root.Add(new XElement("Details", AuditDetails));
            auditDataDoc.Root.Add(new XElement("TransmitStatus", string.Empty));
            auditDataDoc.Root.Add(new XElement("PinType", PinType.ToString()));
            auditDataDoc.Root.Add(new XElement("Provider",
                new XElement("ProviderUid", _targetProviderEPCSInfo.ProviderUid.ToString()),
                new XElement("LastName", _targetProviderEPCSInfo.LastName),
                new XElement("FirstName", _targetProviderEPCSInfo.FirstName),
                new XElement("AuthenticationUserName", _targetProviderEPCSInfo.AuthenticationUserName),
                new XElement("DEA", _targetProviderEPCSInfo.DEA)));
            // FirstVouch records the signer, while the outer UserPRMUid element below comes from
            // the base UserPRMUid.
            auditDataDoc.Root.Add(new XElement("FirstVouch",
                new XElement("UserPRMUid", SignerUserPRM.PersonUid.ToString()),
                new XElement("LastName", SignerUserPRM.Person.LastName),
                new XElement("FirstName", SignerUserPRM.Person.FirstName)));

            XDocument auditResultsDoc = XDocument.Parse("<results/>");
            // AuditData holds auditDataDoc serialized as a string, so its XML is stored as escaped
            // text inside the element, not as child elements.
            auditResultsDoc.Root.Add(new XElement("eRxAudit",
                    new XElement("AuditType", AuditType),
                    new XElement("AuditSubType", AuditSubType),
                    new XElement("UserName", LoggedOnUserName),
                    new XElement("Domain", LoggedOnUserDomain),
                    new XElement("Workstation", LoggedOnUserWorkstation),
                    new XElement("UserPRMUid", UserPRMUid.ToString()),
                    new XElement("UserPRMUserName", UserPRMUserName),
                    new XElement("SignerUserName", SignerUserName),
                    new XElement("CustomerNumber", CustomerNumber),
                    new XElement("SigningInstance", SigningInstance),
                    new XElement("ReportedDateTime", dt.ToShortDateString() + " " + dt.ToShortTimeString()),
                    new XElement("AuditData", auditDataDoc.ToString())));

            return auditResultsDoc;
        }

        protected override string HTMLDisplayTitle { get { return "User Vouch for Enabling EPCS"; } }
        protected override string HTMLDisplayNotice { get { return string.Empty; } }

        #endregion
    }
}

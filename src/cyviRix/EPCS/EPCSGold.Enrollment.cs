/*
 * Four EPCSGold operations that each check the caller's rights and, where relevant, the provider's
 * data, then build an EpcsRequest object and send it to an external EPCS service. The request is
 * serialized into the text of a <contents> element inside a <request> envelope that also carries
 * an action name and a fresh RequestId. Every operation sends that envelope synchronously through
 * _corepointClientUtil on the "eRxOneTimePassword" channel with a 30000 ms timeout. It logs the
 * exchange with LogCorepointSync and deserializes /response/contents into a typed response.
 * InvitePrescriber and AddInactiveGrant use the "-WS" action, check the status and error fields,
 * and write a "FailInvite" audit entry on failure; only InvitePrescriber stores the result and
 * audits success. POBLogin and LogicalAccessControl use the "-UI" action and return the
 * EpcsUIResponse, and every operation turns a failure inside its try block into an
 * EPCSGoldException.
 */
using CaldeTro;
using cyviRix.Framework;
using cyviRix.Framework.Context;
using cyviRix.Framework.Xml;
using cyviRix.FrameworkBO.Util;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.NonEntityObjects;
using log4net;
using Neo.Core;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Xml.Linq;

namespace cyviRix.EPCS
{
    public partial class EPCSGold
    {
        /// <summary>
        /// Sends an invite for every distinct DEA number the provider holds under this NPI and
        /// returns "Invite Status: " plus the status of the single prescriber sent. Failed checks
        /// before the try block throw without an audit entry; failures inside it are audited.
        /// </summary>
        public string InvitePrescriber(UserPRM user, ProviderDirectory providerDirectory, string email)
        {
            // The null tests come first, so the later member accesses never run on a null user or
            // directory. Beyond that, the caller must be a clinical administrator or be allowed to
            // enable EPCS for this specific provider.
            if (user == null || providerDirectory == null || !(IsClinicalAdministrator(user) || CanEnableEPCSGold(user, providerDirectory.ProviderUid)))
                throw new EPCSGoldException("User not authorized to invite for EPCS");

            // No request is sent while _customerNumber is empty, because the audit entries written
            // later depend on it, as the message states.
            if (String.IsNullOrEmpty(_customerNumber))
                throw new EPCSGoldException("Error in writing to EPCS Audit log: CustomerNumber is not set");

            var integrationPartner = new ListIntegrationPartnerFactory(providerDirectory.Context).FindObject(SystemGuid.ListIntegrationPartnerSurescriptseRxServiceUid);
            // With ?. and ?? false, a missing partner record (null) lets the call continue; only a
            // record that exists and is flagged Inactive blocks it.
            if (integrationPartner?.Inactive ?? false)
                throw new EPCSGoldException("Surescripts eRx integration partner not active");

            if (providerDirectory.ProviderUid == Guid.Empty)
                throw new EPCSGoldException("Provider not found");
            if (providerDirectory.Inactive)
                throw new EPCSGoldException("Provider Directory inactive");
            if (String.IsNullOrEmpty(providerDirectory.NPI))
                throw new EPCSGoldException("Provider NPI not set");
            // Collects the distinct, non-empty DEA numbers across all matching directory entries,
            // not only the one passed in.
            var existingDeaList = new List<string>();

            // Matches every active directory entry for the same provider and NPI, so DEA numbers
            // stored on sibling entries are included in the invite.
            var providerDirectories = new ProviderDirectoryFactory(providerDirectory.Context).Find("ProviderUid = {0} and NPI = {1} and Inactive = {2}", providerDirectory.ProviderUid, providerDirectory.NPI, false);
            if (providerDirectories.Count() == 0)
                throw new EPCSGoldException("Provider Directory not found for specified NPI");

            foreach (ProviderDirectory pd in providerDirectories)
            {
                // Deduplicates and skips blanks: entries with DEA "A", "", and "A" produce the
                // list ["A"].
                if (!string.IsNullOrEmpty(pd.DEANumber) && !existingDeaList.Contains(pd.DEANumber))
                    existingDeaList.Add(pd.DEANumber);
            }

            // An invite needs at least one DEA number, so a provider whose matching entries all
            // lack one is rejected here.
            if (existingDeaList.Count() == 0)
                throw new EPCSGoldException("Provider Directory does not contain DEANumber");

            var deas = new List<EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestDea>();
            foreach (var dea in existingDeaList)
            {
                deas.Add(new EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestDea()
                {
                    DeaNumber = dea
                });
            }

            // From here on, any exception, including the service's own error reports thrown below,
            // is audited as "FailInvite" and rethrown with an "Invite Failed: " prefix.
            try
            {
                // The header date is the current UTC time with a literal Z, for example
                // "2024-01-02T03:04:05Z". The organization id comes from SetOrganization, whereas
                // the UI operations below call GetOrganization.
                EpcsRequest request = new EpcsRequest
                {
                    EpcsRequestHeader = new EpcsRequestEpcsRequestHeader
                    {
                        Date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        SourceOrganizationId = SetOrganization(providerDirectory.Context)
                    },
                    EpcsRequestBody = new EpcsRequestEpcsRequestBody
                    {
                        Item = new EpcsRequestEpcsRequestBodyWsInvitePrescriberRequest
                        {
                            PrescriberInviteRequestList = new EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequest[]
                            {
                                new EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequest()
                                {
                                    // Gender maps ANSICode "M" to M and "F" to F; any other code,
                                    // or a null Gender, gives U. A database-null Birthdate is sent
                                    // as null, otherwise as yyyyMMdd, so 5 March 1970 becomes
                                    // "19700305". Address1, Address2 and City pass through
                                    // ChopString with 35 before BlankIsNull. The zip code loses
                                    // its dashes, turning "12345-6789" into "123456789". Token
                                    // mailing fields are always null here.
                                    Npi                = providerDirectory.NPI,
                                    Firstname          = BlankIsNull(providerDirectory.FirstName),
                                    Lastname           = BlankIsNull(providerDirectory.LastName),
                                    Middlename         = BlankIsNull(providerDirectory.MiddleName),
                                    Suffix             = BlankIsNull(providerDirectory.Suffix),
                                    Prefix             = BlankIsNull(providerDirectory.Prefix),
                                    Gender             = (providerDirectory.Provider.Person.Gender?.ANSICode == "M")
                                                            ? EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestGender.M
                                                            : (providerDirectory.Provider.Person.Gender?.ANSICode == "F")? EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestGender.F
                                                            : EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestGender.U,
                                    Dateofbirth        = providerDirectory.Provider.Person.IsDBNullValue("Birthdate")
                                                                ? null : providerDirectory.Provider.Person.Birthdate.ToString("yyyyMMdd"),
                                    DeaList            = deas.ToArray(),
                                    PrimaryAddressline1    = BlankIsNull(ChopString(providerDirectory.Address.Address1, 35)),
                                    PrimaryAddressline2    = BlankIsNull(ChopString(providerDirectory.Address.Address2, 35)),
                                    PrimaryCity            = BlankIsNull(ChopString(providerDirectory.Address.City, 35)),
                                    PrimaryState           = BlankIsNull(providerDirectory.Address.State),
                                    PrimaryZipcode         = BlankIsNull(providerDirectory.Address.Zip?.Replace("-","")),
                                    SocialSecurityNumber   = BlankIsNull(providerDirectory.SocialSecurityStripDashes),
                                    Email                  = email,
                                    TokenMailingAddressline1 = null,
                                    TokenMailingAddressline2 = null,
                                    TokenMailingCity         = null,
                                    TokenMailingState        = null,
                                    TokenMailingZipcode      = null,
                                    SendingHardToken         = EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestSendingHardToken.n,
                                    SendingHardTokenSpecified= false,
                                    InPersonIDP              = EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestInPersonIDP.n,
                                    InPersonIDPSpecified     = false,
                                }
                            },
                        }
                    }
                };

                // The serialized request is later added as a string, so XElement stores it as
                // escaped text inside <contents> rather than as nested elements.
                var reqXml = new XmlHelper<EpcsRequest>().Serialize(request);

                // A new GUID per call gives each envelope its own RequestId.
                var requestId = Guid.NewGuid().ToString();
                // The resulting envelope is
                // <request><action>eRxCaldeTro-WS</action><RequestId>…</RequestId><contents>…</contents></request>.
                var xdoc = XDocument.Parse("<request/>");
                xdoc.Root.Add(new XElement("action", "eRxCaldeTro-WS"));
                xdoc.Root.Add(new XElement("RequestId", requestId));
                xdoc.Root.Add(new XElement("contents", reqXml));

                // Send to Corepoint
                var xmlResponse = _corepointClientUtil.SendSyncCorepointMessageWithTimeout(_serverContext, "eRxOneTimePassword", xdoc.ToString(), 30000);
                // Logging happens before the response is checked, so null and failed responses are
                // recorded too.
                LogCorepointSync(_serverContext, "eRxOneTimePassword", "EPCSGold: WSInvitePrescriberRequest", xdoc.ToString(), xmlResponse);

                if (xmlResponse == null)
                    throw new EPCSGoldException("Get Prescriber Status did not return result");

                var xResponse = XDocument.Parse(xmlResponse);
                // Only an exact "success" status continues; any other value throws with the text
                // of /response/error as the message.
                if (XUtil.GetElementValue<string>(xResponse, "/response/status") != "success")
                    throw new EPCSGoldException(XUtil.GetElementValue<string>(xResponse, "/response/error"));

                // /response/contents holds the response XML as a string, which is deserialized
                // into EpcsResponse. Its body Item is then cast to the invite response type; an
                // Item of another type raises InvalidCastException, which the catch below audits.
                EpcsResponseEpcsResponseBodyWsInvitePrescriberResponse inviteResponse = (EpcsResponseEpcsResponseBodyWsInvitePrescriberResponse)XElementObjectSerializer.FromXmlString<EpcsResponse>(XUtil.GetElementValue<string>(xResponse, "/response/contents")).EpcsResponseBody.Item;

                // The first item carrying an Error ends the call with "code - text" before
                // SetProviderEPCS runs, so the provider record is not updated for a rejected
                // invite.
                foreach (var item in inviteResponse.PrescriberStatusResponseList)
                {
                    if (item.Error != null)
                        throw new EPCSGoldException(item.Error.ErrorCode + " - " + item.Error.ErrorText);
                }

                // Stores the invite outcome and the email used on the provider's EPCS data, and
                // only then writes the success audit entry.
                SetProviderEPCS(providerDirectory.Context, inviteResponse, email);

                AuditEntryEPCSGold(AuditEntryEPCSGold_EnableEPCS_XML(user.Context, user, providerDirectory, email, "Invite"));

                // Index 0 is the lone prescriber built above; the request list always has exactly
                // one entry.
                return "Invite Status: " + inviteResponse.PrescriberStatusResponseList[0].Status.ToString();
            }
            catch(Exception exc)
            {
                // The audit reason prefers the inner exception's message when there is one,
                // matching the text of the exception thrown next.
                AuditEntryEPCSGold(AuditEntryEPCSGold_EnableEPCS_XML(user.Context, user, providerDirectory, email, "FailInvite", exc.InnerException?.Message ?? exc.Message));

                throw new EPCSGoldException("Invite Failed: " + ((exc.InnerException == null) ? exc.Message : exc.InnerException.Message));
            }
        }

        /// <summary>
        /// Registers only this directory entry's own DEA number under its NPI, unlike
        /// InvitePrescriber, which gathers DEA numbers from all matching entries. It returns an
        /// empty string on success and audits only failures.
        /// </summary>
        public string AddInactiveGrant(UserPRM user, ProviderDirectory providerDirectory)
        {
            if (user == null || providerDirectory == null || !(IsClinicalAdministrator(user) || CanEnableEPCSGold(user, providerDirectory.ProviderUid)))
                throw new EPCSGoldException("User not authorized to add inactive provider for EPCS");

            if (String.IsNullOrEmpty(_customerNumber))
                throw new EPCSGoldException("Error in writing to EPCS Audit log: CustomerNumber is not set");

            var integrationPartner = new ListIntegrationPartnerFactory(providerDirectory.Context).FindObject(SystemGuid.ListIntegrationPartnerSurescriptseRxServiceUid);
            if (integrationPartner?.Inactive ?? false)
                throw new EPCSGoldException("Surescripts eRx integration partner not active");

            if (providerDirectory.ProviderUid == Guid.Empty)
                throw new EPCSGoldException("Provider not found");
            if (providerDirectory.Inactive)
                throw new EPCSGoldException("Provider Directory inactive");
            if (String.IsNullOrEmpty(providerDirectory.NPI))
                throw new EPCSGoldException("Provider NPI not set");
            // A DEA number is mandatory here because it is the only one sent.
            if (String.IsNullOrEmpty(providerDirectory.DEANumber))
                throw new EPCSGoldException("Provider DEA not set");

            // Rejects a DEA that the directory already reports as being in grant status for EPCS,
            // before any message goes out.
            if (providerDirectory.IsEPCSGoldDEAInGrantStatus)
                throw new EPCSGoldException("Provider DEA already added for EPCS");

            var deas = new List<EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequestPrescriberDea>();
            deas.Add(new EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequestPrescriberDea()
            {
                DeaNumber = providerDirectory.DEANumber,
            });

            try
            {
                // The body carries one prescriber with its NPI and a one-element DEA list; no
                // name, address or email is included.
                EpcsRequest request = new EpcsRequest
                {
                    EpcsRequestHeader = new EpcsRequestEpcsRequestHeader
                    {
                        Date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        SourceOrganizationId = SetOrganization(providerDirectory.Context)
                    },
                    EpcsRequestBody = new EpcsRequestEpcsRequestBody
                    {
                        Item = new EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequest
                        {
                            PrescriberList = new EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequestPrescriber[]
                            {
                                new EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequestPrescriber()
                                {
                                    Npi            = providerDirectory.NPI,
                                    DeaList        = deas.ToArray()
                                }
                            },
                        }
                    }
                };

                var reqXml = new XmlHelper<EpcsRequest>().Serialize(request);

                var requestId = Guid.NewGuid().ToString();
                var xdoc = XDocument.Parse("<request/>");
                xdoc.Root.Add(new XElement("action", "eRxCaldeTro-WS"));
                xdoc.Root.Add(new XElement("RequestId", requestId));
                xdoc.Root.Add(new XElement("contents", reqXml));

                // Send to Corepoint
                var xmlResponse = _corepointClientUtil.SendSyncCorepointMessageWithTimeout(_serverContext, "eRxOneTimePassword", xdoc.ToString(), 30000);
                // Logged under the label "WSAddInactiveGrantRequest" with the full request and
                // response text.
                LogCorepointSync(_serverContext, "eRxOneTimePassword", "EPCSGold: WSAddInactiveGrantRequest", xdoc.ToString(), xmlResponse);

                if (xmlResponse == null)
                    throw new EPCSGoldException("Get Prescriber Status did not return result");

                var xResponse = XDocument.Parse(xmlResponse);
                if (XUtil.GetElementValue<string>(xResponse, "/response/status") != "success")
                    throw new EPCSGoldException(XUtil.GetElementValue<string>(xResponse, "/response/error"));

                // Same contents-string deserialization as in InvitePrescriber, cast to the
                // add-inactive-grant response type.
                EpcsResponseEpcsResponseBodyWsAddInactiveGrantResponse grantResponse = (EpcsResponseEpcsResponseBodyWsAddInactiveGrantResponse)XElementObjectSerializer.FromXmlString<EpcsResponse>(XUtil.GetElementValue<string>(xResponse, "/response/contents")).EpcsResponseBody.Item;

                // A null or empty ErrorList means success. Otherwise the loop throws on its first
                // iteration, so only the first error's "code - text" is reported.
                if (grantResponse.ErrorList != null && grantResponse.ErrorList.Count() > 0)
                    foreach (var item in grantResponse.ErrorList)
                        throw new EPCSGoldException(item.ErrorCode + " - " + item.ErrorText);

                return "";
            }
            catch (Exception exc)
            {
                // The failure audit uses "n/a" in place of an email and the same "FailInvite"
                // action as failed invites.
                AuditEntryEPCSGold(AuditEntryEPCSGold_EnableEPCS_XML(user.Context, user, providerDirectory, "n/a", "FailInvite", exc.InnerException?.Message ?? exc.Message));

                throw new EPCSGoldException("Invite Failed: " + ((exc.InnerException == null) ? exc.Message : exc.InnerException.Message));
            }
        }

        /// <summary>
        /// Launches the prescriber on-boarding UI. Only the provider themselves may call it, since
        /// ProviderUid must equal the user's PersonUid; there is no administrator path.
        /// </summary>
        public EpcsUIResponse POBLogin(UserPRM user, ProviderDirectory providerDirectory, bool closeWindowOnExit)
        {
            if (user == null || providerDirectory == null || providerDirectory.ProviderUid != user.PersonUid)
                throw new EPCSGoldException("User not authorized for Prescriber On-Boarding for this provider");
            // The provider must already have been invited (ID verified) before on-boarding can
            // start; this check runs before the customer-number and partner checks.
            if (!IsProviderInvited(user.Context, providerDirectory.ProviderUid))
                throw new EPCSGoldException("Provider has not been ID Verified");
            if (String.IsNullOrEmpty(_customerNumber))
                throw new EPCSGoldException("Error in writing to EPCS Audit log: CustomerNumber is not set");

            var integrationPartner = new ListIntegrationPartnerFactory(providerDirectory.Context).FindObject(SystemGuid.ListIntegrationPartnerSurescriptseRxServiceUid);
            if (integrationPartner?.Inactive ?? false)
                throw new EPCSGoldException("Surescripts eRx integration partner not active");

            // Unlike the WS operations, no status or error field is checked and no audit entry is
            // written; any exception is rethrown with the inner message when present and no
            // prefix.
            try
            {

                // The header takes its organization from GetOrganization on the user's context.
                // CloseWindowOnExit is sent as y or n, with its Specified flag set true.
                EpcsRequest request = new EpcsRequest
                {
                    EpcsRequestHeader = new EpcsRequestEpcsRequestHeader
                    {
                        Date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        SourceOrganizationId = GetOrganization(user.Context)
                    },
                    EpcsRequestBody = new EpcsRequestEpcsRequestBody
                    {
                        Item = new EpcsRequestEpcsRequestBodyUiLaunchPrescriberAreaRequest()
                        {
                            CloseWindowOnExit = (closeWindowOnExit) ? EpcsRequestEpcsRequestBodyUiLaunchPrescriberAreaRequestCloseWindowOnExit.y
                                                                    : EpcsRequestEpcsRequestBodyUiLaunchPrescriberAreaRequestCloseWindowOnExit.n,
                            CloseWindowOnExitSpecified = true

                        }
                    }
                };

                var reqXml = new XmlHelper<EpcsRequest>().Serialize(request);

                var requestId = Guid.NewGuid().ToString();
                var xdoc = XDocument.Parse("<request/>");
                // The "-UI" action distinguishes these launch requests from the "-WS" service
                // calls on the same channel.
                xdoc.Root.Add(new XElement("action", "eRxCaldeTro-UI"));
                xdoc.Root.Add(new XElement("RequestId", requestId));
                xdoc.Root.Add(new XElement("contents", reqXml));

                // Send to Corepoint
                var xmlResponse = _corepointClientUtil.SendSyncCorepointMessageWithTimeout(_serverContext, "eRxOneTimePassword", xdoc.ToString(), 30000);
                LogCorepointSync(_serverContext, "eRxOneTimePassword", "EPCSGold: UILaunchPrescriberAreaRequest", xdoc.ToString(), xmlResponse);

                // The response is parsed directly and /response/contents is read as an
                // EpcsUIResponse, which is returned to the caller as is.
                var tokenResponse = XDocument.Parse(xmlResponse);

                return XElementObjectSerializer.FromXmlString<EpcsUIResponse>(XUtil.GetElementValue<string>(tokenResponse, "/response/contents"));
            }
            catch (Exception exc)
            {
                throw new EPCSGoldException((exc.InnerException == null) ? exc.Message : exc.InnerException.Message);
            }
        }

        /// <summary>
        /// Launches the logical access control UI. Within this method, providerDirectory is used
        /// only to decide authorization; the NPI sent comes from targetNPI.
        /// </summary>
        public EpcsUIResponse LogicalAccessControl(UserPRM user, ProviderDirectory providerDirectory, string targetNPI, bool closeWindowOnExit)
        {
            if (user == null)
                throw new EPCSGoldException("User not authorized for Logical Access Control for this provider");

            if (providerDirectory == null)
            {
                // With no directory, access needs either a clinical administrator for whom
                // IsFirstOrLastEPCSGold holds, or a user who is an EPCS gold provider. For
                // example, an administrator failing that test who is not such a provider is
                // rejected, while a non-administrator who is one is allowed.
                if ((!IsClinicalAdministrator(user) || !IsFirstOrLastEPCSGold(user.Context)) && !IsProviderEPCSGold(user.Context, user.PersonUid))
                    throw new EPCSGoldException("User not authorized for Logical Access Control for this provider");
            }
            else if (!CanEnableEPCSGold(user, providerDirectory.ProviderUid) && !CanRevokeEPCSGold(user, providerDirectory.ProviderUid))
                throw new EPCSGoldException("User not authorized for Logical Access Control for this provider");

            if (String.IsNullOrEmpty(_customerNumber))
                throw new EPCSGoldException("Error in writing to EPCS Audit log: CustomerNumber is not set");

            // The lookup uses user.Context because providerDirectory may be null on this path.
            var integrationPartner = new ListIntegrationPartnerFactory(user.Context).FindObject(SystemGuid.ListIntegrationPartnerSurescriptseRxServiceUid);
            if (integrationPartner?.Inactive ?? false)
                throw new EPCSGoldException("Surescripts eRx integration partner not active");

            try
            {

                // The reference number is a new GUID in "N" format, 32 hex digits with no hyphens.
                // An empty targetNPI sends null for both ValidatingPrescriberNpi and NpiList;
                // otherwise both carry it, the list with one entry. The approving staff name and
                // id come from the calling user, the id also in "N" format.
                EpcsRequest request = new EpcsRequest
                {
                    EpcsRequestHeader = new EpcsRequestEpcsRequestHeader
                    {
                        Date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        SourceOrganizationId = GetOrganization(user.Context)
                    },
                    EpcsRequestBody = new EpcsRequestEpcsRequestBody
                    {
                        Item = new EpcsRequestEpcsRequestBodyUiLaunchLogicalAccessRequest()
                        {
                            SourceTransactionReferenceNumber   = Guid.NewGuid().ToString("N"),
                            ValidatingPrescriberNpi            = string.IsNullOrEmpty(targetNPI) ? null : targetNPI,
                            ApprovedByStaffName                = user.Person.FullDisplayName,
                            ApprovedByStaffId                  = user.PersonUid.ToString("N"),
                            CloseWindowOnExit                  = (closeWindowOnExit) ? EpcsRequestEpcsRequestBodyUiLaunchLogicalAccessRequestCloseWindowOnExit.y
                                                                                     : EpcsRequestEpcsRequestBodyUiLaunchLogicalAccessRequestCloseWindowOnExit.n,
                            CloseWindowOnExitSpecified         = true,
                            NpiList                            = string.IsNullOrEmpty(targetNPI) ? null : new string[1] { targetNPI },
                        }
                    }
                };

                var reqXml = new XmlHelper<EpcsRequest>().Serialize(request);

                var requestId = Guid.NewGuid().ToString();
                var xdoc = XDocument.Parse("<request/>");
                xdoc.Root.Add(new XElement("action", "eRxCaldeTro-UI"));
                xdoc.Root.Add(new XElement("RequestId", requestId));
                xdoc.Root.Add(new XElement("contents", reqXml));

                // Send to Corepoint
                var xmlResponse = _corepointClientUtil.SendSyncCorepointMessageWithTimeout(_serverContext, "eRxOneTimePassword", xdoc.ToString(), 30000);
                // Logged under the label "UILaunchLogicalAccessRequest"; as in POBLogin, no status
                // check follows.
                LogCorepointSync(_serverContext, "eRxOneTimePassword", "EPCSGold: UILaunchLogicalAccessRequest", xdoc.ToString(), xmlResponse);

                var tokenResponse = XDocument.Parse(xmlResponse);

                return XElementObjectSerializer.FromXmlString<EpcsUIResponse>(XUtil.GetElementValue<string>(tokenResponse, "/response/contents"));
            }
            catch (Exception exc)
            {
                // Failures are not audited here; the exception message is the inner one when
                // present, otherwise the outer one.
                throw new EPCSGoldException((exc.InnerException == null) ? exc.Message : exc.InnerException.Message);
            }
        }
    }
}

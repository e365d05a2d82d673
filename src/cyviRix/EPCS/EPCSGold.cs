/*
 * Registers the practice as an organization with a remote EPCS web service, records each message
 * exchange as an already-processed outbound transmission, and classifies a provider's EPCS
 * progress from an XML document stored on ProviderEPCS. SetOrganization is the only instance
 * method; it needs the server context and message client passed to the constructor, builds a
 * serialized request, sends it synchronously, and validates the reply in two layers before saving.
 * The organization key it writes lives in a ListProductParameter found by a fixed Guid, which
 * GetOrganization reads back. The static Is… overloads are read-only checks that funnel into a few
 * XPath queries over the same NPIList structure.
 */
using System;
using System.Net.Cache;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Timers;
using System.Web;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using cyviRix.Framework.Context;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Framework.Xml;
using cyviRix.FrameworkBO.Services.NCPDP;
using cyviRix.FrameworkBO.Util;
using cyviRix.Prm.BusinessObject.NonEntityObjects;
using Neo.Core;
using Neo.Core.Util;
using Neo.Extensions;


namespace cyviRix.EPCS
{
    public partial class EPCSGold
    {
        readonly FrameworkBO.Services.NCPDP.IPrescribeService _prescribeService;

        /// <summary>
        /// Used by SetOrganization to open its own object context and to send and log the remote
        /// request.
        /// </summary>
        private PRMServerContext _serverContext;
        private FrameworkBO.Util.ICorepointClientUtil _corepointClientUtil;
        private string _customerNumber = string.Empty;
        private string _loggedOnUserName = string.Empty;
        private string _loggedOnUserDomain = string.Empty;
        private string _loggedOnUserWorkstation = string.Empty;

        /// <summary>
        /// Stores every argument as given, without checks, and creates its own PrescribeService.
        /// SetOrganization dereferences serverContext and corepointClientUtil, so it needs both to
        /// be non-null.
        /// </summary>
        public EPCSGold(PRMServerContext serverContext, FrameworkBO.Util.ICorepointClientUtil corepointClientUtil, string customerNumber, string loggedOnUserName, string loggedOnUserDomain, string loggedOnUserWorkstation)
        {
            _serverContext = serverContext;
            _corepointClientUtil = corepointClientUtil;
            _customerNumber = customerNumber;
            _loggedOnUserName = loggedOnUserName;
            _loggedOnUserDomain = loggedOnUserDomain;
            _loggedOnUserWorkstation = loggedOnUserWorkstation;

            _prescribeService = new FrameworkBO.Services.NCPDP.PrescribeService();
        }

        /// <summary>
        /// Cuts s to at most n characters. A null string or one no longer than n comes back
        /// unchanged, untrimmed. Example: ("123 Main St", 4) takes "123 " and trims it to "123".
        /// </summary>
        public static string ChopString(string s, int n)
        {
            if (s == null)
            {
                return s;
            }

            // A string of exactly n characters takes this branch, so its surrounding spaces are
            // kept.
            if (s.Length <= n)
            {
                return s;
            }

            // Trimming happens only when the string was cut, so the result may be shorter than n.
            return s.Substring(0, n).Trim();
        }

        /// <summary>
        /// Returns the StringValue of the first ListProductParameter named
        /// RegistrationCustomerNumber. It returns "" when no such row exists, and null if the row
        /// exists with a null value.
        /// </summary>
        public static string GetCustomerNumber(ObjectContext objectContext)
        {
            string customerNumber = "";

            // The query runs inside an ObjectContextUnloadType scope for ListProductParameter, and
            // the using block disposes that scope once the value has been read.
            using (new ObjectContextUnloadType(objectContext, typeof(Prm.BusinessObject.ListProductParameter)))
            {
                Prm.BusinessObject.ListProductParameter parameter = new Prm.BusinessObject.ListProductParameterFactory(objectContext).FindFirst("ParameterName = 'RegistrationCustomerNumber'");
                if (parameter != null) { customerNumber = parameter.StringValue; }
            }

            return customerNumber;
        }

        public static string GetOrganization(ObjectContext oc)
        {
            // Reads the organization search key that SetOrganization writes under the same fixed
            // Guid. It returns null when the parameter row does not exist.
            string organization = new Prm.BusinessObject.ListProductParameterFactory(oc).FindObject(Guid.Parse("3E15CBA0-DA47-46F2-A8C7-3E2DF1F715C4"))?.StringValue;

            return organization;
        }

        /// <summary>
        /// Writes one request/response pair as a TransmissionOutbound row with status Processed and
        /// every timestamp set to now. Each half is unwrapped as nested XML where possible and
        /// stored as raw text otherwise.
        /// </summary>
        public static void LogCorepointSync(PRMServerContext serverContext, string transmissionType, string description, string request, string response)
        {
            // Any failure, including opening the context or saving, is swallowed, so logging never
            // changes the caller's outcome.
            try
            {
                XDocument auditDoc = XDocument.Parse("<audit/>");

                try
                {
                    // Expects the shape SetOrganization sends, <request>…<contents>escaped
                    // XML</contents></request>. The text of contents is parsed again, and its root
                    // is embedded as real XML under <request>.
                    auditDoc.Root.Add(XElement.Parse("<request>" + XDocument.Parse(XDocument.Parse(request).XPathSelectElement("/request/contents").Value).Root.ToString() + "</request>"));
                }
                catch
                {
                    // Used when the request is not XML, has no /request/contents, or its contents
                    // text does not parse. The whole string is then stored as escaped element
                    // text.
                    auditDoc.Root.Add(new XElement("request", request));
                }

                try
                {
                    XDocument doc = XDocument.Parse(response);
                    // A reply with a contents element is unwrapped the same way as the request.
                    // Any other well-formed reply is embedded whole under <response>.
                    if (doc.XPathSelectElement("/response/contents") != null)
                    {
                        auditDoc.Root.Add(XElement.Parse("<response>" + XDocument.Parse(doc.XPathSelectElement("/response/contents").Value).Root.ToString() + "</response>"));
                    }
                    else
                    {
                        auditDoc.Root.Add(XElement.Parse("<response>" + doc.Root.ToString() + "</response>"));
                    }
                }
                catch
                {
                    // Also reached for a null response, because XDocument.Parse throws on null.
                    // The result is an empty <response/> element.
                    auditDoc.Root.Add(new XElement("response", response));
                }

                // With a client runtime context present, the default object context for the server
                // context is used. Otherwise a named database context is opened with NoAudit, so
                // this log write itself is not audited.
                using (ObjectContext oc = (ClientRuntimeContext.CurrentRuntimeContext != null) ? ObjectContextFactory.CreateDefaultObjectContext(serverContext) : serverContext.PrmDatabase.GetObjectContext("Corepoint Sync Logging").NoAudit())
                {
                    Prm.BusinessObject.TransmissionOutbound transmissionOutbound = new Prm.BusinessObject.TransmissionOutboundFactory(oc).CreateObject();
                    transmissionOutbound.Status = Prm.BusinessObject.TransmissionOutbound.Statuss.Processed;
                    transmissionOutbound.TransmissionType = transmissionType;
                    transmissionOutbound.Description = description;
                    transmissionOutbound.NumberOfTransmissionAttempts = 1;
                    transmissionOutbound.EnqueuedTimestamp = DateTime.Now;
                    transmissionOutbound.NextSendAttempt = DateTime.Now;
                    transmissionOutbound.LastTransmissionAttempt = DateTime.Now;
                    transmissionOutbound.SuccessfulTransmissionTimestamp = DateTime.Now;
                    transmissionOutbound.LastModifiedDate = DateTime.Now;
                    // The audit document is stored on one line, with no indentation.
                    transmissionOutbound.RawMessage = auditDoc.ToString(SaveOptions.DisableFormatting);
                    oc.SaveChanges();
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Ensures the organization exists at the remote service and returns its search key. If a
        /// key is already stored, the remote call is skipped. Otherwise the key is derived from the
        /// practice name and a Guid, and sent in a set-up request. The key parameter and the
        /// monitor job schedule are saved only after the reply is accepted.
        /// </summary>
        public string SetOrganization(ObjectContext oc)
        {
            if (!string.IsNullOrEmpty(GetOrganization(oc)))
            {
                return GetOrganization(oc);
            }

            // The lookups and edits below go through a separate context, oc2, chosen the same way
            // as in LogCorepointSync. Only the final read-back uses the caller's oc.
            using (ObjectContext oc2 = (ClientRuntimeContext.CurrentRuntimeContext != null) ? ObjectContextFactory.CreateDefaultObjectContext(_serverContext) : _serverContext.PrmDatabase.GetObjectContext("EPCSGold"))
            {
                bool testMode = new Prm.BusinessObject.ListIntegrationPartnerFactory(oc2).FindObject(Prm.BusinessObject.SystemGuid.ListIntegrationPartnerSurescriptseRxServiceUid).TestMode;

                // When this product parameter exists with BoolValue true, test mode is forced off,
                // whatever the integration partner's TestMode says.
                Prm.BusinessObject.ListProductParameter eprescribeEPCS = new Prm.BusinessObject.ListProductParameterFactory(oc2).FindObject(Guid.Parse("88225BD0-B7A7-459F-83DE-1B412EBF8D8A"));
                if (eprescribeEPCS != null && eprescribeEPCS.BoolValue)
                {
                    testMode = false;
                }

                // This is the same fixed Guid that GetOrganization reads. The row is created here
                // if missing, and its name is set on every call.
                Prm.BusinessObject.ListProductParameter organization = new Prm.BusinessObject.ListProductParameterFactory(oc2).FindObject(Guid.Parse("3E15CBA0-DA47-46F2-A8C7-3E2DF1F715C4"));
                if (organization == null)
                {
                    organization = new Prm.BusinessObject.ListProductParameterFactory(oc2).CreateObject(Guid.Parse("3E15CBA0-DA47-46F2-A8C7-3E2DF1F715C4"));
                }
                organization.ParameterName = "EPCS.DrFirst";
                // An existing GuidValue is kept. A new one is chosen only once: the integration
                // partner's system Guid in test mode, or a random Guid otherwise.
                if (organization.GuidValue == Guid.Empty)
                {
                    organization.GuidValue = (testMode) ? Prm.BusinessObject.SystemGuid.ListIntegrationPartnerSurescriptseRxServiceUid : Guid.NewGuid();
                }

                // Takes the first practice settings row. Its Name feeds the key, the name and the
                // label, and its MainAddress feeds the request body.
                Prm.BusinessObject.PracticeSettings practice = new Prm.BusinessObject.PracticeSettingsFactory(oc2).FindFirst("PracticeSettingsUid != {0}", null);
                // The key strips everything but ASCII letters and digits. Example: "St. Mary's
                // Clinic" becomes "StMarysClinic". The 27-character cap plus "_" plus the 32-digit
                // Guid in "N" format keeps the key at no more than 60 characters.
                string searchKey = (testMode) ? "QATest" : Regex.Replace(practice.Name, "[^A-Za-z0-9]", "");
                if (searchKey.Length > 27)
                {
                    searchKey = searchKey.Substring(0, 27);
                }
                searchKey = searchKey + "_" + organization.GuidValue.ToString("N");
                organization.StringValue = searchKey;

                // Unlike the key, the name keeps spaces. Example: "St. Mary's Clinic" becomes "St
                // Marys Clinic", capped at 300 characters.
                string organizationName = (testMode) ? "QA Test" : Regex.Replace(practice.Name, "[^A-Za-z0-9 ]", "");
                if (organizationName.Length > 300)
                {
                    organizationName = organizationName.Substring(0, 300);
                }

                string saPrefix = string.Empty;
                Prm.BusinessObject.ListProductParameterFactory parameterFactory = new Prm.BusinessObject.ListProductParameterFactory(oc2);
                // Scans active RegistrationCustomerLicense parameters in the order Find returns
                // them. For each, it reads the first /License/Account element, preferring SAP_ID
                // and falling back to AccountId. It stops at the first non-empty value. Each
                // XMLValue must parse, or the exception leaves the method before any save.
                foreach (Prm.BusinessObject.ListProductParameter parameter in parameterFactory.Find("ParameterName = {0} AND Inactive = {1}", "RegistrationCustomerLicense", false))
                {
                    XDocument doc = XDocument.Parse(parameter.XMLValue);
                    saPrefix = doc.XPathSelectElement("(/License/Account)[1]")?.Attribute("SAP_ID")?.Value;
                    if (string.IsNullOrEmpty(saPrefix))
                    {
                        saPrefix = doc.XPathSelectElement("(/License/Account)[1]")?.Attribute("AccountId")?.Value;
                    }

                    if (!string.IsNullOrEmpty(saPrefix))
                    {
                        break;
                    }
                }

                // Trim removes the leading space when no prefix was found, including a null one.
                // Example: prefix "A123" gives "A123 St Marys Clinic", and no prefix gives "St
                // Marys Clinic". The result is capped at 100 characters.
                string organizationLabel = (testMode) ? "QA Test" : (saPrefix + " " + Regex.Replace(practice.Name, "[^A-Za-z0-9 ]", "")).Trim();
                if (organizationLabel.Length > 100)
                {
                    organizationLabel = organizationLabel.Substring(0, 100);
                }

                try
                {
                    // Header Date is current UTC time with literal T and Z characters. Address
                    // lines and city are cut to 35 characters by ChopString. State is sent as
                    // stored, and the zip loses its dashes, so "12345-6789" becomes "123456789".
                    CaldeTro.EpcsRequest setUpOrganizationRequest = new CaldeTro.EpcsRequest()
                    {
                        EpcsRequestHeader = new CaldeTro.EpcsRequestEpcsRequestHeader()
                        {
                            Date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            SourceOrganizationId = searchKey
                        },
                        EpcsRequestBody = new CaldeTro.EpcsRequestEpcsRequestBody()
                        {
                            Item = new CaldeTro.EpcsRequestEpcsRequestBodyWsSetUpOrganizationStatusRequest()
                            {
                                OrganizationName = BlankIsNull(organizationName),
                                OrganizationLabel = BlankIsNull(organizationLabel),
                                Addressline1 = BlankIsNull(ChopString(practice.MainAddress.Address1, 35)),
                                Addressline2 = BlankIsNull(ChopString(practice.MainAddress.Address2, 35)),
                                City = BlankIsNull(ChopString(practice.MainAddress.City, 35)),
                                State = BlankIsNull(practice.MainAddress.State),
                                Zipcode = BlankIsNull(practice.MainAddress?.Zip?.Replace("-", ""))
                            }
                        }
                    };

                    // The serialized request goes into <contents> as element text, so it is
                    // escaped. LogCorepointSync parses that text again to embed it.
                    string soapMessage = new XmlHelper<CaldeTro.EpcsRequest>().Serialize(setUpOrganizationRequest);
                    string requestId = Guid.NewGuid().ToString();

                    XDocument transmitDocument = XDocument.Parse("<request/>");
                    transmitDocument.Root.Add(new XElement("action", "eRxCaldeTro-WS"), new XElement("RequestId", requestId), new XElement("contents", soapMessage));

                    // Synchronous send on the eRxOneTimePassword channel with a 30000 timeout
                    // argument. The raw reply string is checked below.
                    string res = _corepointClientUtil.SendSyncCorepointMessageWithTimeout(_serverContext, "eRxOneTimePassword", transmitDocument.ToString(), 30000);
                    // Logging happens before the reply is checked, so a null or failed reply is
                    // still recorded.
                    LogCorepointSync(_serverContext, "eRxOneTimePassword", "EPCSGold: WSSetUpOrganizationStatus", transmitDocument.ToString(), res);
                    if (res == null)
                    {
                        throw new EPCSGoldException("Create organization did not return result");
                    }

                    // First layer: the envelope's /response/status must be exactly "success".
                    // Otherwise /response/error is included in the exception.
                    XDocument d = XDocument.Parse(res);
                    if (XUtil.GetElementValue<string>(d, "/response/status") != "success")
                    {
                        throw new EPCSGoldException("Create organization returned failure: " + XUtil.GetElementValue<string>(d, "/response/error"));
                    }

                    // Second layer: /response/contents holds the service's own XML reply. Its body
                    // item is cast to the set-up-organization response type, so any other item
                    // type throws InvalidCastException.
                    CaldeTro.EpcsResponse drFirstResponse = XElementObjectSerializer.FromXmlString<CaldeTro.EpcsResponse>(XUtil.GetElementValue<string>(d, "/response/contents"));

                    CaldeTro.EpcsResponseEpcsResponseBodyWsSetUpOrganizationStatusResponse setUpOrganizationResponse = (CaldeTro.EpcsResponseEpcsResponseBodyWsSetUpOrganizationStatusResponse)drFirstResponse.EpcsResponseBody.Item;
                    // A non-Success status throws unless the error code is "302". With "302" the
                    // call falls through and is treated like a success, so the key and schedule
                    // are still saved.
                    if (setUpOrganizationResponse.OrganizationResponse.Status != CaldeTro._EpcsResponseOrganizationResponseStatus.Success)
                    {
                        if (setUpOrganizationResponse.OrganizationResponse?.Error?.ErrorCode != "302")
                        {
                            throw new EPCSGoldException("Create organization returned failure: " + setUpOrganizationResponse.OrganizationResponse?.Error?.ErrorCode + "-" + setUpOrganizationResponse.OrganizationResponse?.Error?.ErrorText);
                        }
                    }

                    // Sets the ERxMonitor job to the JobTimeIntervalMinutes time base with repeat
                    // interval "10". The single SaveChanges below commits this together with the
                    // organization parameter.
                    Prm.BusinessObject.JobSchedule jobSchedule = new Prm.BusinessObject.JobScheduleFactory(oc2).FindObject(Prm.BusinessObject.SystemGuid.JobScheduledERxMonitor);
                    jobSchedule.JobScheduleTimeBaseUid = Prm.BusinessObject.SystemGuid.JobTimeIntervalMinutes;
                    jobSchedule.JobRepeatInterval = "10";
                    oc2.SaveChanges();
                }
                catch (Exception)
                {
                    // Every exception from the request, the parse or the save reaches the caller
                    // unchanged, and oc2 is still disposed by the using block.
                    throw;
                }
            }

            // Read back through the caller's oc rather than oc2. The returned value depends on
            // what that context sees after oc2's save.
            return GetOrganization(oc);
        }

        /// <summary>
        /// Maps the exact upper-case status text to the generated enum. Matching is case-sensitive,
        /// so "enrolled", null or any unlisted text yields null.
        /// </summary>
        public static CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus? StringToPrescriberStatus(string prescriberStatus)
        {
            switch (prescriberStatus)
            {
                case "INVITED": return CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.INVITED;
                case "INVITEFAILED": return CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.INVITEFAILED;
                case "INVITEPENDING": return CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.INVITEPENDING;
                case "IDPFAILED": return CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.IDPFAILED;
                case "IDPVERIFIED": return CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.IDPVERIFIED;
                case "TOKENBOUND": return CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.TOKENBOUND;
                case "ENROLLED": return CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.ENROLLED;
                case "NPINOTFOUND": return CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.NPINOTFOUND;
                case "DISABLED": return CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.DISABLED;
                default: return null;
            }
        }

        /// <summary>
        /// True when the PrescriberStatus stored under the NPI element whose value attribute equals
        /// npi is any recognized status except NPINOTFOUND. Missing, inactive or null data returns
        /// false.
        /// </summary>
        public static bool IsProviderInvited(Prm.BusinessObject.ProviderEPCS pcs, string npi)
        {
            if (pcs == null)
            {
                return false;
            }

            if (pcs.Inactive)
            {
                return false;
            }

            // IsDBNullValue tests the stored column by name, so a database null is rejected before
            // DigitalSignatureXML is read.
            if (pcs.IsDBNullValue("DigitalSignatureXML"))
            {
                return false;
            }

            if (string.IsNullOrEmpty(npi))
            {
                return false;
            }

            try
            {
                // npi is placed verbatim inside a quoted XPath literal, and XPathSelectElement
                // takes only the first matching element. A document that fails to parse, or a
                // query that fails, lands in the catch and returns false.
                CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus? status = StringToPrescriberStatus(XDocument.Parse(pcs.DigitalSignatureXML).XPathSelectElement(string.Format(@"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{0}']/PrescriberStatus", npi))?.Value);
                if (status.HasValue &&
                    (status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.INVITED ||
                     status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.INVITEFAILED ||
                     status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.INVITEPENDING ||
                     status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.IDPFAILED ||
                     status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.IDPVERIFIED ||
                     status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.TOKENBOUND ||
                     status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.ENROLLED ||
                     status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.DISABLED)
                    )
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks each active ProviderDirectory row for the provider and returns true at the first
        /// NPI that passes the per-NPI check. The ProviderEPCS record is looked up by the same
        /// providerUid on every pass.
        /// </summary>
        public static bool IsProviderInvited(ObjectContext oc, Guid providerUid)
        {
            if (oc == null)
            {
                return false;
            }

            if (providerUid == Guid.Empty)
            {
                return false;
            }

            foreach (Prm.BusinessObject.ProviderDirectory pd in new Prm.BusinessObject.ProviderDirectoryFactory(oc).Find("ProviderUid = {0} AND Inactive = 0", providerUid))
            {
                if (IsProviderInvited(new Prm.BusinessObject.ProviderEPCSFactory(oc).FindObject(providerUid), pd.NPI))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up ProviderEPCS by the user's PersonUid and accepts a match under any NPIList
        /// child, because of the wildcard. Unlike the NPI overload, it does not check Inactive and
        /// has no catch, so malformed XML throws from XDocument.Parse.
        /// </summary>
        public static bool IsProviderInvited(Prm.BusinessObject.UserPRM user)
        {
            if (user == null)
            {
                return false;
            }

            Prm.BusinessObject.ProviderEPCS pcs = new Prm.BusinessObject.ProviderEPCSFactory(user.Context).FindObject(user.PersonUid);
            if (pcs == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(pcs.DigitalSignatureXML))
            {
                return false;
            }

            // The status set here is the same eight values accepted by the per-NPI overload: every
            // status but NPINOTFOUND.
            if (XDocument.Parse(pcs.DigitalSignatureXML).XPathSelectElement(@"/EnableEPCSSignature/EPCSGold/NPIList/*/PrescriberStatus[.='INVITED' or .='INVITEFAILED' or .='INVITEPENDING' or .='IDPFAILED' or .='IDPVERIFIED' or .='TOKENBOUND' or .='ENROLLED' or .='DISABLED']") != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same guards and lookup as IsProviderInvited for one NPI, but only the later stages
        /// count: IDPVERIFIED, TOKENBOUND, ENROLLED and DISABLED.
        /// </summary>
        public static bool IsProviderIDProofed(Prm.BusinessObject.ProviderEPCS pcs, string npi)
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

            if (string.IsNullOrEmpty(npi))
            {
                return false;
            }

            try
            {
                CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus? status = StringToPrescriberStatus(XDocument.Parse(pcs.DigitalSignatureXML).XPathSelectElement(string.Format(@"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{0}']/PrescriberStatus", npi))?.Value);
                if (status.HasValue &&
                    (status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.IDPVERIFIED ||
                     status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.TOKENBOUND ||
                     status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.ENROLLED ||
                     status == CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus.DISABLED)
                    )
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True if any active ProviderDirectory NPI for the provider passes the per-NPI ID-proofing
        /// check against the ProviderEPCS record keyed by providerUid.
        /// </summary>
        public static bool IsProviderIDProofed(Neo.Core.ObjectContext oc, Guid providerUid)
        {
            if (oc == null)
            {
                return false;
            }

            if (providerUid == Guid.Empty)
            {
                return false;
            }

            foreach (Prm.BusinessObject.ProviderDirectory pd in new Prm.BusinessObject.ProviderDirectoryFactory(oc).Find("ProviderUid = {0} AND Inactive = 0", providerUid))
            {
                if (IsProviderIDProofed(new Prm.BusinessObject.ProviderEPCSFactory(oc).FindObject(providerUid), pd.NPI))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Like the UserPRM overload of IsProviderInvited, this skips the Inactive check, matches
        /// any NPIList child, and lets parse errors propagate.
        /// </summary>
        public static bool IsProviderIDProofed(Prm.BusinessObject.UserPRM user)
        {
            if (user == null)
            {
                return false;
            }

            Prm.BusinessObject.ProviderEPCS pcs = new Prm.BusinessObject.ProviderEPCSFactory(user.Context).FindObject(user.PersonUid);
            if (pcs == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(pcs.DigitalSignatureXML))
            {
                return false;
            }

            if (XDocument.Parse(pcs.DigitalSignatureXML).XPathSelectElement(@"/EnableEPCSSignature/EPCSGold/NPIList/*/PrescriberStatus[.='IDPVERIFIED' or .='TOKENBOUND' or .='ENROLLED' or .='DISABLED']") != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when the matching NPI element has PrescriberStatus ENROLLED and a DEA child
        /// with text ACTIVE. Example: &lt;NPI
        /// value="123"&gt;&lt;PrescriberStatus&gt;ENROLLED&lt;/PrescriberStatus&gt;&lt;DEA&gt;ACTIVE&lt;/DEA&gt;&lt;/NPI&gt;
        /// passes for "123", and DEA "INACTIVE" fails.
        /// </summary>
        public static bool IsProviderEPCSGold(string digitalSignatureXML, string npi)
        {
            if (string.IsNullOrEmpty(digitalSignatureXML))
            {
                return false;
            }

            if (string.IsNullOrEmpty(npi))
            {
                return false;
            }

            try
            {
                // The ".." step climbs from the matched PrescriberStatus back to its NPI element,
                // so the DEA test applies to the same NPI entry.
                if (XDocument.Parse(digitalSignatureXML).XPathSelectElement(string.Format(@"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{0}']/PrescriberStatus[.='ENROLLED']/../DEA[.='ACTIVE']", npi)) != null)
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true if any NPI element qualifies. Each candidate is checked by the per-NPI
        /// overload, which parses the document again. An NPI with no value attribute passes null
        /// and counts as false.
        /// </summary>
        public static bool IsProviderEPCSGold(string digitalSignatureXML)
        {
            if (string.IsNullOrEmpty(digitalSignatureXML))
            {
                return false;
            }

            try
            {
                foreach (XElement npiNode in XDocument.Parse(digitalSignatureXML).XPathSelectElements(@"/EnableEPCSSignature/EPCSGold/NPIList/NPI"))
                {
                    if (IsProviderEPCSGold(digitalSignatureXML, npiNode.Attribute("value")?.Value))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Applies the stored-record guards: null, inactive or database-null XML all return false.
        /// It then delegates to the string overload for one NPI.
        /// </summary>
        public static bool IsProviderEPCSGold(Prm.BusinessObject.ProviderEPCS pcs, string npi)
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

            return IsProviderEPCSGold(pcs.DigitalSignatureXML, npi);
        }

        /// <summary>
        /// Same guards as the per-NPI record overload, then accepts any NPI in the document.
        /// </summary>
        public static bool IsProviderEPCSGold(Prm.BusinessObject.ProviderEPCS pcs)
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

            return IsProviderEPCSGold(pcs.DigitalSignatureXML);
        }

        /// <summary>
        /// Looks up ProviderEPCS by PersonUid and runs the ENROLLED plus ACTIVE DEA test across
        /// every NPIList child at once. There is no Inactive check and no catch, so malformed XML
        /// throws.
        /// </summary>
        public static bool IsProviderEPCSGold(Prm.BusinessObject.UserPRM user)
        {
            if (user == null)
            {
                return false;
            }

            Prm.BusinessObject.ProviderEPCS pcs = new Prm.BusinessObject.ProviderEPCSFactory(user.Context).FindObject(user.PersonUid);
            if (pcs == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(pcs.DigitalSignatureXML))
            {
                return false;
            }

            if (XDocument.Parse(pcs.DigitalSignatureXML).XPathSelectElement(@"/EnableEPCSSignature/EPCSGold/NPIList/*/PrescriberStatus[.='ENROLLED']/../DEA[.='ACTIVE']") != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up ProviderEPCS by providerUid. A missing record returns false through the record
        /// overload's null guard.
        /// </summary>
        public static bool IsProviderEPCSGold(Neo.Core.ObjectContext oc, Guid providerUid)
        {
            if (oc == null)
            {
                return false;
            }

            if (providerUid == Guid.Empty)
            {
                return false;
            }

            return IsProviderEPCSGold(new Prm.BusinessObject.ProviderEPCSFactory(oc).FindObject(providerUid));
        }

        /// <summary>
        /// ProviderEPCSInfo has no Inactive or database-null check here, only an empty-string test,
        /// before delegating to the string overload for one NPI.
        /// </summary>
        public static bool IsProviderEPCSGold(ProviderEPCSInfo pcs, string npi)
        {
            if (pcs == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(pcs.DigitalSignatureXML))
            {
                return false;
            }

            return IsProviderEPCSGold(pcs.DigitalSignatureXML, npi);
        }

        /// <summary>
        /// Empty or null XML returns false. Otherwise true if any NPI in the document is enrolled
        /// with an active DEA.
        /// </summary>
        public static bool IsProviderEPCSGold(ProviderEPCSInfo pcs)
        {
            if (pcs == null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(pcs.DigitalSignatureXML))
            {
                return false;
            }

            return IsProviderEPCSGold(pcs.DigitalSignatureXML);
        }
    }
}

/*
 * Looks up and builds GOLD EPCS signature-rights messages, asks an external prescriber-status
 * service about a batch of NPIs, and records the statuses it returns in each provider's
 * ProviderEPCS signature XML. SetTargetMessage reuses or creates one open ACTIVE_GOLD message for
 * a provider and fills it in. SetVouchMessage picks a GOLD message for a provider and NPI and can
 * turn it into a new INVITED message addressed to its signer. GetPrescriberStatus sends NPIs in
 * chunks of at most 100 through a synchronous Corepoint call and returns a map from NPI to status.
 * SetProviderEPCS writes each status into the EPCSGold/NPIList section of every active provider
 * with that NPI, then branches on the status: it may turn on EPCS Gold or raise a vouch message.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Xml.XPath;
using Neo.Core;
using AppService.Core;
using cyviRix.Framework.Context;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.Account;
using System.Xml.Serialization;
using cyviRix.Prm.BusinessObject.NonEntityObjects;
using FrameworkBO.Util;
using System.Linq;
using System.DirectoryServices.AccountManagement;

namespace cyviRix.EPCS
{
    public partial class EPCSGold
    {
        /// <summary>
        /// Matches only open messages: the query filters on no completer and no completion date,
        /// and the code then checks GOLD pin type, provider, NPI and the ACTIVE_GOLD state. If
        /// several match, the last one enumerated is kept. Every field below is overwritten either
        /// way, so repeated calls refresh one pending invite rather than adding more. This method
        /// makes no save call.
        /// </summary>
        public Message_EPCS_Signature_Rights SetTargetMessage(ProviderDirectory pd, string email, Guid vouchUid)
        {
            MessageFactory messageFactory = new MessageFactory(pd.Context);
            Message_EPCS_Signature_Rights message = null;
            foreach (Message m in messageFactory.Find("MessageTypeUid = {0} AND CompletedByUid = NULL AND DateCompleted = NULL", SystemGuid.EPCSSignatureRightsMessageType))
            {
                Message_EPCS_Signature_Rights msg = m as Message_EPCS_Signature_Rights;
                if (msg != null && msg.MessageDataXML.TargetEpcsPinType == MessageEpcsSignatureRightsData.EpcsPinType.GOLD && msg.MessageDataXML.ProviderUid == pd.ProviderUid && msg.MessageDataXML.NPI == pd.NPI && msg.MessageDataXML.CurrentState == MessageEpcsSignatureRightsData.EpcsSignatureRightsLifeCycleStates.ACTIVE_GOLD)
                {
                    // Keeps a match only when DateCompletedNull also has no value, on top of the
                    // DateCompleted = NULL filter in the query.
                    if (!msg.DateCompletedNull.HasValue)
                    {
                        message = msg;
                    }
                }
            }

            if (message == null)
            {
                // A new message gets a MessageUser row that links its MessageUid to the provider's
                // ProviderUid.
                message = pd.Context.CreateObject<Message_EPCS_Signature_Rights>();
                MessageUser mu = pd.Context.CreateObject<MessageUser>();
                mu.MessageUid = message.MessageUid;
                mu.UserUid = pd.ProviderUid;
            }
            message.MessageSubTypeUid = SystemGuid.EPCSSignatureRightsGrantSubType;
            // Name parts are joined with one space, so FirstName "A" and LastName "B" give "Invite
            // EPCS Rights for A B".
            message.Header = "Invite EPCS Rights for " + pd.FirstName + " " + pd.LastName;
            message.MessageDataXML.Action = MessageEpcsSignatureRightsData.EpcsSignatureRightsActions.GRANT_RIGHTS;
            message.MessageDataXML.ClinicalAdministratorPersonUid = vouchUid;
            message.MessageDataXML.ProviderUid = pd.ProviderUid;
            message.MessageDataXML.ProviderDirectoryUid = pd.ProviderDirectoryUid;
            message.MessageDataXML.ProviderDirectoryProviderName = pd.FirstName + " " + pd.LastName;
            message.MessageDataXML.IsFirstProviderEpcs = IsFirstEPCSGold(pd.Context, pd.ProviderUid);
            message.MessageDataXML.NPI = pd.NPI;
            // A null email throws here. The same trimmed value also becomes the authentication
            // user name.
            message.MessageDataXML.Email = email.Trim();
            message.MessageDataXML.TargetEpcsPinType = MessageEpcsSignatureRightsData.EpcsPinType.GOLD;
            message.MessageDataXML.AuthenticationUserName = email.Trim();
            message.MessageDataXML.CurrentState = MessageEpcsSignatureRightsData.EpcsSignatureRightsLifeCycleStates.ACTIVE_GOLD;
            // vouchUid is stored as both the clinical administrator and the signature person.
            // SetVouchMessage reads EpcsSignaturePersonUid to choose who receives the follow-up
            // INVITED message.
            message.MessageDataXML.EpcsSignaturePersonUid = vouchUid;
            message.LastModifiedDate = DateTime.Now;
            
            return message;
        }

        /// <summary>
        /// Scans every signature-rights message, newest first. Among GOLD matches for this provider
        /// and NPI, the first non-ACTIVE_GOLD message whose DateCompletedNull has no value is
        /// returned at once, ahead of any ACTIVE_GOLD match. Each ACTIVE_GOLD match overwrites the
        /// previous one, so the oldest is kept: with A (newest) and B (older), both ACTIVE_GOLD,
        /// the loop ends holding B.
        /// </summary>
        public Message_EPCS_Signature_Rights SetVouchMessage(ObjectContext oc, Guid providerUid, string npi)
        {
            Message_EPCS_Signature_Rights message = null;
            IEntityObjectList<Message> messageList = new MessageFactory(oc).Find("MessageTypeUid = {0}", SystemGuid.EPCSSignatureRightsMessageType);
            messageList.Sort("CreatedDateTime", SortDirection.DESC);
            foreach (Message m in messageList)
            {
                Message_EPCS_Signature_Rights msg = m as Message_EPCS_Signature_Rights;
                if (msg != null && msg.MessageDataXML.TargetEpcsPinType == MessageEpcsSignatureRightsData.EpcsPinType.GOLD && msg.MessageDataXML.ProviderUid == providerUid && msg.MessageDataXML.NPI == npi)
                {
                    if (msg.MessageDataXML.CurrentState == MessageEpcsSignatureRightsData.EpcsSignatureRightsLifeCycleStates.ACTIVE_GOLD)
                    {
                        message = msg;
                    }
                    else if (!msg.DateCompletedNull.HasValue)
                    {
                        return msg;
                    }
                }
            }

            // When the kept ACTIVE_GOLD message names a signer, a new INVITED message copies its
            // provider details and is linked to that signer, and the source message is left as it
            // is. Otherwise the ACTIVE_GOLD match itself is returned, or null when nothing
            // matched.
            if (message != null && message.MessageDataXML.EpcsSignaturePersonUid != System.Guid.Empty)
            {
                Message_EPCS_Signature_Rights m = oc.CreateObject<Message_EPCS_Signature_Rights>();
                m.MessageSubTypeUid = SystemGuid.EPCSSignatureRightsGrantSubType;
                m.Header = "Grant EPCS Rights for " + message.MessageDataXML.ProviderDirectoryProviderName;
                m.MessageDataXML.Action = MessageEpcsSignatureRightsData.EpcsSignatureRightsActions.GRANT_RIGHTS;
                m.MessageDataXML.ClinicalAdministratorPersonUid = message.MessageDataXML.ClinicalAdministratorPersonUid;
                m.MessageDataXML.ProviderUid = message.MessageDataXML.ProviderUid;
                m.MessageDataXML.ProviderDirectoryUid = message.MessageDataXML.ProviderDirectoryUid;
                m.MessageDataXML.ProviderDirectoryProviderName = message.MessageDataXML.ProviderDirectoryProviderName;
                m.MessageDataXML.IsFirstProviderEpcs = message.MessageDataXML.IsFirstProviderEpcs;
                // The argument is used here; it equals the source message's NPI because the loop
                // matched on it.
                m.MessageDataXML.NPI = npi;
                m.MessageDataXML.Email = message.MessageDataXML.Email;
                m.MessageDataXML.TargetEpcsPinType = MessageEpcsSignatureRightsData.EpcsPinType.GOLD;
                m.MessageDataXML.AuthenticationUserName = message.MessageDataXML.AuthenticationUserName;
                m.MessageDataXML.CurrentState = MessageEpcsSignatureRightsData.EpcsSignatureRightsLifeCycleStates.INVITED;
                m.LastModifiedDate = DateTime.Now;
                MessageUser mu = oc.CreateObject<MessageUser>();
                mu.MessageUid = m.MessageUid;
                mu.UserUid = message.MessageDataXML.EpcsSignaturePersonUid;
                return m;
            }
            return message;
        }

        /// <summary>
        /// Throws when the list is null or empty. The returned map holds one status per NPI, built
        /// from the service response, and SetProviderEPCS is called for each new entry.
        /// </summary>
        public Dictionary<string, string> GetPrescriberStatus(ObjectContext oc, List<string> npiList)
        {
            if (npiList == null || npiList.Count() == 0)
            {
                throw new EPCSGoldException("NPI not supplied");
            }

            var monitorResult = new Dictionary<string, string>();

            // Lists longer than 100 are split: the tail from index 100 goes through a recursive
            // call first, and this call handles the first 100. For 250 NPIs, this call sends 100
            // and recurses on 150, which sends 100 and recurses on 50. The tail's keys go into a
            // map that is still empty, so these Add calls cannot collide.
            if (npiList.Count() > 100)
            {
                foreach (KeyValuePair<string, string> kvp in GetPrescriberStatus(oc, npiList.GetRange(100, npiList.Count() - 100)))
                {
                    monitorResult.Add(kvp.Key, kvp.Value);
                }
                // Truncates the caller's own list to its first 100 entries, so the argument is
                // changed after the call.
                npiList.RemoveRange(100, npiList.Count() - 100);
            }
            
            // The header timestamp is UTC, written with a literal Z suffix. The source
            // organization comes from GetOrganization.
            CaldeTro.EpcsRequest request = new CaldeTro.EpcsRequest()
            {
                EpcsRequestHeader = new CaldeTro.EpcsRequestEpcsRequestHeader()
                {
                    Date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    SourceOrganizationId = GetOrganization(oc)
                },
                EpcsRequestBody = new CaldeTro.EpcsRequestEpcsRequestBody()
                {
                    Item = new CaldeTro.EpcsRequestEpcsRequestBodyWsGetPrescriberStatusRequest()
                    {
                        NpiList = npiList.ToArray()
                    }
                }
            };
            
            // The serialized request is added as the text of <contents>, so XDocument escapes it
            // inside the envelope. Each call gets a new Guid as RequestId.
            string req_contents = new XmlHelper<CaldeTro.EpcsRequest>().Serialize(request);
            string reqId = System.Guid.NewGuid().ToString();

            XDocument xmlDoc = XDocument.Parse("<request/>");
            xmlDoc.Root.Add(new XElement("action", "eRxCaldeTro-WS"));
            xmlDoc.Root.Add(new XElement("RequestId", reqId));
            xmlDoc.Root.Add(new XElement("contents", req_contents));
            // Synchronous call with timeout value 30000. It is logged before the null check, so a
            // call that returns nothing is still recorded.
            string answerXML = _corepointClientUtil.SendSyncCorepointMessageWithTimeout(_serverContext, "eRxOneTimePassword", xmlDoc.ToString(), 30000);

            LogCorepointSync(_serverContext, "eRxOneTimePassword", "EPCSGold: WSGetPrescriberStatus", xmlDoc.ToString(), answerXML);

            if (answerXML == null)
            {
                throw new EPCSGoldException("Get Prescriber Status did not return result");
            }

            XDocument xmlResponse = XDocument.Parse(answerXML);
            // A missing status element reads as an empty string, which counts as a failure below.
            string ackStatus = xmlResponse.GetElementValue<string>("/response/status", string.Empty);
            

            if (ackStatus != "success")
            {
                throw new EPCSGoldException(System.String.Concat("Get Prescriber Status returned failure: ", xmlResponse.GetElementValue<string>("/response/error", string.Empty)));
            }
            
            string contents = xmlResponse.GetElementValue<string>("/response/contents", string.Empty);
            // The response body Item is cast straight to the prescriber-status response type; any
            // other item type throws InvalidCastException.
            var response = XElementObjectSerializer.FromXmlString<CaldeTro.EpcsResponse>(contents);
            var wsResponse = (CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponse)response.EpcsResponseBody.Item;

            foreach (CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponse prescriberStatus in wsResponse.PrescriberStatusResponseList)
            {
                // change due to duplicate NPIs sent to EPCS monitoring from PRM
                if (!monitorResult.ContainsKey(prescriberStatus.Npi))
                {
                    // Only the first status for an NPI is kept and passed on. An NPI already
                    // filled in by a later chunk keeps that chunk's status.
                    monitorResult.Add(prescriberStatus.Npi, prescriberStatus.Status.ToString());
                    SetProviderEPCS(oc, prescriberStatus);
                }
            }

            return monitorResult;
        }

        /// <summary>
        /// Trims, and turns null, empty or whitespace-only input into null: "  " gives null, " x "
        /// gives "x".
        /// </summary>
        public static string BlankIsNull(string s)
        {
            if (String.IsNullOrEmpty(s?.Trim()))
            {
                return null;
            }
            return s.Trim();
        }

        /// <summary>
        /// For each NPI in an invite response, updates the ProviderEPCS record of every distinct
        /// active provider with that NPI. Records are created when missing and changed in the given
        /// ObjectContext; this method makes no save call.
        /// </summary>
        private void SetProviderEPCS(ObjectContext oc, CaldeTro.EpcsResponseEpcsResponseBodyWsInvitePrescriberResponse response, string email)
        {
            foreach (CaldeTro.EpcsResponseEpcsResponseBodyWsInvitePrescriberResponsePrescriberStatusResponse prescriberStatus in response.PrescriberStatusResponseList)
            {
                // Monitoring issue: duplicate NPIs sent to EPCS monitoring from PRM
                var providerList = new List<Guid>();
                ProviderDirectoryFactory pdFactory = new ProviderDirectoryFactory(oc);
                // Skips rows with an empty ProviderUid. A provider can have several active
                // directory rows with the same NPI, so uids are collected once each.
                foreach (ProviderDirectory pd in pdFactory.Find("ProviderUid != {0} and NPI = {1} and Inactive = {2}", Guid.Empty, prescriberStatus.Npi, false))
                {
                    if (!providerList.Contains(pd.ProviderUid))
                    {
                        providerList.Add(pd.ProviderUid);
                    }
                }

                foreach (Guid providerUid in providerList)
                {
                    ProviderEPCSFactory providerEPCSFactory = new ProviderEPCSFactory(oc);
                    ProviderEPCS providerEPCS = providerEPCSFactory.FindObject(providerUid);
                    // Empty DigitalSignatureXML is read as an empty signature document; malformed XML throws here.
                    XDocument DigSig = (providerEPCS != null) ? XDocument.Parse(string.IsNullOrEmpty(providerEPCS.DigitalSignatureXML) ? "<EnableEPCSSignature/>" : providerEPCS.DigitalSignatureXML) : null;
                    // Both flags are read before the record is created or its XML is changed, so
                    // they reflect the state on entry, including a null record.
                    bool epcsGoldSetStart = IsProviderEPCSGold(providerEPCS, prescriberStatus.Npi);
                    bool providerIdProofed = IsProviderIDProofed(providerEPCS, prescriberStatus.Npi);

                    // With no record, a new one gets "n/a" placeholders, names from the provider's
                    // person, and an empty <EnableEPCSSignature/> document.
                    if (providerEPCS == null)
                    {
                        DigSig = XDocument.Parse("<EnableEPCSSignature/>");
                        providerEPCS = providerEPCSFactory.CreateObject(providerUid);
                        providerEPCS.AuthenticationUserName = "n/a";
                        providerEPCS.LastName = providerEPCS.Provider.Person.LastName;
                        providerEPCS.FirstName = providerEPCS.Provider.Person.FirstName;
                        providerEPCS.DEA = "n/a";
                        providerEPCS.DigitalSignatureXML = DigSig.ToString();
                        providerEPCS.Inactive = false;
                    }

                    // Builds the path EPCSGold/NPIList/NPI[@value]/PrescriberStatus one step at a
                    // time. Each later lookup relies on the earlier steps having added their
                    // element, so the order of these checks matters.
                    if (DigSig.XPathSelectElement("/EnableEPCSSignature/EPCSGold") == null)
                    {
                        DigSig.Root.Add(new XElement("EPCSGold"));
                    }
                    if (DigSig.XPathSelectElement("/EnableEPCSSignature/EPCSGold/NPIList") == null)
                    {
                        DigSig.XPathSelectElement("/EnableEPCSSignature/EPCSGold").Add(new XElement("NPIList"));
                    }
                    if (DigSig.XPathSelectElement(string.Format("/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{0}']", prescriberStatus.Npi)) == null)
                    {
                        DigSig.XPathSelectElement("/EnableEPCSSignature/EPCSGold/NPIList").Add(new XElement("NPI", new XAttribute("value", prescriberStatus.Npi)));
                    }
                    if (DigSig.XPathSelectElement(string.Format("/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{0}']/PrescriberStatus", prescriberStatus.Npi)) == null)
                    {
                        DigSig.XPathSelectElement(string.Format("/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{0}']", prescriberStatus.Npi)).Add(new XElement("PrescriberStatus", prescriberStatus.Status.ToString()));
                    }
                    // The stored status text is replaced only when it differs from the response
                    // status.
                    if (DigSig.XPathSelectElement(string.Format("/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{0}']/PrescriberStatus", prescriberStatus.Npi)).Value != prescriberStatus.Status.ToString())
                    {
                        DigSig.XPathSelectElement(string.Format("/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{0}']/PrescriberStatus", prescriberStatus.Npi)).Value = prescriberStatus.Status.ToString();
                    }
                    
                    switch (prescriberStatus.Status)
                    {
                        case CaldeTro.EpcsResponseEpcsResponseBodyWsInvitePrescriberResponsePrescriberStatusResponseStatus.ENROLLED:
                            // ENROLLED removes every ProviderSignature and VouchSignature element
                            // under the root and saves the XML only if its text changed.
                            if (DigSig.XPathSelectElements("/EnableEPCSSignature/ProviderSignature").Count() != 0)
                            {
                                DigSig.XPathSelectElements("/EnableEPCSSignature/ProviderSignature").Remove();
                            }
                            if (DigSig.XPathSelectElements("/EnableEPCSSignature/VouchSignature").Count() != 0)
                            {
                                DigSig.XPathSelectElements("/EnableEPCSSignature/VouchSignature").Remove();
                            }
                            if (providerEPCS.DigitalSignatureXML != DigSig.ToString())
                            {
                                providerEPCS.DigitalSignatureXML = DigSig.ToString();
                            }
                            // The EPCS license total is read on every ENROLLED status.
                            int licenseCount = new LicenseVerification().GetLicenseCount(_serverContext.PrmDatabase, "EPCS");
                           
                            // Turns on EPCS Gold only if it was not already on at entry and the
                            // count for this NPI is below the total. With a total of 10, a count
                            // of 9 triggers it and a count of 10 does not.
                            if (!epcsGoldSetStart && (new LicenseVerification()).EPCSLicenseCounts(_serverContext.PrmDatabase, prescriberStatus.Npi) < licenseCount)
                            {
                                // Auto Set EPCS Gold if license is enough.
                                SetSurescriptsEPCS(oc, providerUid, prescriberStatus.Npi, true);
                            }
                            break;
                        case CaldeTro.EpcsResponseEpcsResponseBodyWsInvitePrescriberResponsePrescriberStatusResponseStatus.IDPVERIFIED:
                            // Identity-proofed but not enrolled: save the status, then raise a
                            // vouch request unless the provider was already marked proofed.
                            if (providerEPCS.DigitalSignatureXML != DigSig.ToString())
                            {
                                providerEPCS.DigitalSignatureXML = DigSig.ToString();
                            }

                            // The vouch message is raised only when the provider was not marked as
                            // proofed on entry.
                            if (!providerIdProofed)
                            {
                                // The returned message is not used; SetVouchMessage creates its
                                // objects in oc.
                                SetVouchMessage(oc, providerUid, prescriberStatus.Npi);
                            }

                            break;
                        default:
                            // Every other status is saved as it came.
                            if (providerEPCS.DigitalSignatureXML != DigSig.ToString())
                            {
                                // The XML is written back only when its text changed, as in the
                                // other branches.
                                providerEPCS.DigitalSignatureXML = DigSig.ToString();
                            }
                            break;
                    }
                }
            }
        }
    }
}

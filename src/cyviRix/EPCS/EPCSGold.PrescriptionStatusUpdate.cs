/*
 * Handles prescription status messages for EPCS Gold transmissions. UpdatePrescriptionStatus takes
 * an inbound message whose NCPDP SCRIPT XML is Base64 encoded in a Response/ParsedContent
 * envelope, checks and decodes it, and, if another sender produced it, forwards it as a
 * WsUpdatePrescriptionStatus request through a synchronous Corepoint call. InsertAuditQueued uses
 * IsVerifyOrStatusOrError to write a "Queued" audit entry. It does so when an inbound Verify,
 * Status or Error answers an EPCS Gold outbound transmission whose medication is in one of three
 * EPCS Gold states. CreateSendErrorMessage marks a medication and its outbound transmission as
 * failed and builds an NCPDP SCRIPT Error message for it.
 */
using CaldeTro;
using FrameworkBO.Util;
using cyviRix.Framework.Context;
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Framework.Util;
using cyviRix.Framework.Xml;
using cyviRix.FrameworkBO.Services.NCPDP;
using cyviRix.FrameworkBO.Util;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.NCPDP;
using cyviRix.Prm.BusinessObject.NonEntityObjects;
using Neo.Core;
using System;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace cyviRix.EPCS
{
    public partial class EPCSGold
    {
        /// <summary>
        /// 轉換並送到DrFirst進行更新。
        /// </summary>
        /// <param name="ib">Inbound 物件</param>
        /// <param name="ob">物件</param>
        /// <param name="RelVisitMedicationUid">處方Uid</param>
        public static EpcsResponse UpdatePrescriptionStatus(PRMServerContext serverContext, TransmissionData ib, TransmissionOutbound ob, Guid RelVisitMedicationUid)
        {
            // Each guard returns null instead of throwing, so a caller cannot tell which input was
            // missing.
            if (ib == null) { return null; }
            if (string.IsNullOrEmpty(ib.RawMessage)) { return null; }
            if (ob == null) { return null; }
            if (RelVisitMedicationUid == Guid.Empty) { return null; }
            if (string.IsNullOrEmpty(ob.TransmissionControlXML)) { return null; }
            // The IsEPCSGold element defaults to false when absent, so only transmissions
            // explicitly flagged true go on. This parse sits outside the try, so malformed control
            // XML throws to the caller rather than being logged.
            if (!XDocument.Parse(ob.TransmissionControlXML).GetElementValue<bool>("//IsEPCSGold", false)) { return null; }
            try
            {
                // The raw message is an XML envelope whose /Response/ParsedContent text is Base64.
                // The ?. gives null when that element is missing, which the next check turns into
                // a null result.
                string ssMessage = XDocument.Parse(ib.RawMessage).XPathSelectElement("/Response/ParsedContent")?.Value;
                if (string.IsNullOrEmpty(ssMessage)) { return null; }
                string productDataChangedResponse = Base64Tools.Base64Decode(ssMessage);
                // The decoded text is deserialized as an NCPDP SCRIPT 2017071 MessageType so its
                // header can be inspected before forwarding.
                cyviRix.Prm.BusinessObject.NonEntityObjects.NCPDP.V2017071SCRIPT.MessageType obj = XElementObjectSerializer.FromXmlString<cyviRix.Prm.BusinessObject.NonEntityObjects.NCPDP.V2017071SCRIPT.MessageType>(productDataChangedResponse);
                if (obj == null) { return null; }
                if (obj.Header == null) { return null; }
                if (obj.Header.SenderSoftware == null) { return null; }
                if (string.IsNullOrEmpty(obj.Header.SenderSoftware.SenderSoftwareDeveloper)) { return null; }
                // A message whose SenderSoftwareDeveloper contains "EPCSGold" is dropped. Only
                // messages from other senders reach the forwarding call.
                if (obj.Header.SenderSoftware.SenderSoftwareDeveloper.Contains("EPCSGold")) { return null; }

                // The decoded XML is passed on, not the Base64 form. The overload below encodes it
                // again with its own prefix.
                return UpdatePrescriptionStatus(serverContext, productDataChangedResponse);
            }
            catch (Exception ex)
            {
                // Any parse, deserialization or forwarding failure is written to the eRxService
                // logger, using the inner exception's message when there is one, and is reported
                // as null.
                Logging.LogMessage(Logging.GetLogger("eRxService"), "Exception in EPCSGold.GetPrescriptionStatus: " + (ex.InnerException?.Message ?? ex.Message) + "\n" + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Wraps messageXML in an EpcsRequest and sends it synchronously through Corepoint on the
        /// "eRxOneTimePassword" channel. The /response/contents of the reply is then deserialized
        /// as an EpcsResponse. It returns null for an empty reply, empty contents, or any
        /// exception.
        /// </summary>
        public static EpcsResponse UpdatePrescriptionStatus(PRMServerContext serverContext, string messageXML)
        {
            // With a client runtime context present, the default object context is created.
            // Otherwise one comes from the PRM database. It is disposed when the using block ends,
            // and here it only supplies the source organization ID.
            using (ObjectContext objContext = ClientRuntimeContext.CurrentRuntimeContext != null
                ? ObjectContextFactory.CreateDefaultObjectContext(serverContext, null)
                : serverContext.PrmDatabase.GetObjectContext("EPCSGold.UpdatePrescriptionStatus", true, null))
            {
                // The bare catch turns any serialization, transport or parse failure into a null
                // result, with nothing logged.
                try
                {
                    // 新增 Update Prescription Status Request 到 DrFirst
                    var request = new EpcsRequest()
                    {
                        EpcsRequestHeader = new EpcsRequestEpcsRequestHeader()
                        {
                            Date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                            SourceOrganizationId = GetOrganization(objContext),
                        },

                        EpcsRequestBody = new EpcsRequestEpcsRequestBody()
                        {
                            Item = new EpcsRequestEpcsRequestBodyWsUpdatePrescriptionStatusRequest()
                            {
                                SSMessage = @"[b64]"
                                          + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(messageXML)),
                            }
                        }
                    };
                    // The SSMessage value is the "[b64]" prefix followed by the message bytes in
                    // UTF-8, Base64 encoded.
                    string serializedRequest = new XmlHelper<EpcsRequest>().Serialize(request);

                    // Each call gets a new GUID as its request ID, so two calls never share one.
                    string requestId = Guid.NewGuid().ToString();
                    XDocument doc = XDocument.Parse("<request/>");
                    // This produces
                    // <request><action>eRxCaldeTro-WS</action><RequestId>…</RequestId><contents>…</contents></request>.
                    // The serialized request is added as element text, so XElement escapes its
                    // markup.
                    doc.Root.Add(new XElement("action", "eRxCaldeTro-WS"), new XElement("RequestId", requestId), new XElement("contents", serializedRequest));
                    string xmlStrUpdate = CorepointUtil.CallCorepointSync(serverContext.PrmDatabase, "eRxOneTimePassword", doc.ToString());
                    // Request and reply are logged before the reply is checked, so an empty reply
                    // is logged too.
                    LogCorepointSync(serverContext, "eRxOneTimePassword", "EPCSGold: WSUpdatePrescriptionStatusRequest", doc.ToString(),
                        xmlStrUpdate);

                    if (string.IsNullOrEmpty(xmlStrUpdate))
                    {
                        return null;
                    }

                    // A missing contents element yields the empty-string default, which the next
                    // check turns into null.
                    string contents = XDocument.Parse(xmlStrUpdate).GetElementValue("/response/contents", string.Empty);
                    if (string.IsNullOrEmpty(contents))
                    {
                        return null;
                    }

                    return XElementObjectSerializer.FromXmlString<EpcsResponse>(contents);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Decodes the same ParsedContent envelope with eRxNCPDPUtil.FromBase64 and loads the
        /// SCRIPT XML into an eRxMessageXML_V6R1 parser against the outbound transmission. It
        /// returns true only when the parsed MessageType is exactly "Verify", "Status" or "Error".
        /// A missing envelope element, an empty payload or any exception gives false.
        /// </summary>
        private static bool IsVerifyOrStatusOrError(IDBContext dbContext, TransmissionData td, TransmissionOutbound ob)
        {
            if (string.IsNullOrEmpty(td.RawMessage))
            {
                return false;
            }
            try
            {
                var outerDoc = new XmlDocument();
                outerDoc.LoadXml(td.RawMessage);
                XmlElement parsedContent = (XmlElement)outerDoc.SelectSingleNode("/Response/ParsedContent");
                if (parsedContent == null)
                {
                    return false;
                }
                string vxml = eRxNCPDPUtil.FromBase64(parsedContent.InnerText);
                if (string.IsNullOrEmpty(vxml))
                {
                    return false;
                }
                // The using disposes the parser once its MessageType has been read.
                using (eRxMessageXML_V6R1 er = new eRxMessageXML_V6R1())
                {
                    er.LoadXML(dbContext, ob, null, vxml, true, Logging.GetLogger("eRxService"));
                    return er.MessageType == "Verify" || er.MessageType == "Status" || er.MessageType == "Error";
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The inbound RequestId is taken as the uid of the outbound transmission it answers. The
        /// whole body is inside a try with an empty catch, so any failure ends the method silently
        /// without an audit entry.
        /// </summary>
        public static void InsertAuditQueued(IDBContext dbContext, TransmissionData ib)
        {
            try
            {
                if (ib == null) { return; }
                if (string.IsNullOrEmpty(ib.RawMessage)) { return; }
                if (string.IsNullOrEmpty(ib.RequestId)) { return; }
                // A RequestId that is not a GUID leaves the method without doing anything.
                if (Guid.TryParse(ib.RequestId, out Guid transmissionOutboundUid))
                {
                    TransmissionOutbound transmissionOutbound = new TransmissionOutboundFactory(ib.Context).FindObject(transmissionOutboundUid);
                    if (transmissionOutbound == null) { return; }
                    if (string.IsNullOrEmpty(transmissionOutbound.TransmissionControlXML)) { return; }
                    XDocument doc = XDocument.Parse(transmissionOutbound.TransmissionControlXML);
                    // As in UpdatePrescriptionStatus, only outbound transmissions flagged
                    // IsEPCSGold go on.
                    if (!doc.GetElementValue<bool>("//IsEPCSGold", false)) { return; }

                    RelVisitMedication rvm = null;
                    // The control XML root depends on the transmission type: NEWRX uses NewRx,
                    // REFRES uses RxRefill and CHGRES uses ChangeRx. Any other type leaves rvm
                    // null and returns below.
                    switch (transmissionOutbound.TransmissionType)
                    {
                        case "NEWRX":
                            if (doc.XPathSelectElement("/NewRx/RelVisitMedicationUid") != null)
                            {
                                rvm = new RelVisitMedicationFactory(transmissionOutbound.Context).FindObject(Guid.Parse(doc.XPathSelectElement("/NewRx/RelVisitMedicationUid").Value));
                            }

                            break;

                        case "REFRES":
                            if (doc.XPathSelectElement("/RxRefill/RelVisitMedicationUid") != null)
                            {
                                rvm = new RelVisitMedicationFactory(transmissionOutbound.Context).FindObject(Guid.Parse(doc.XPathSelectElement("/RxRefill/RelVisitMedicationUid").Value));
                            }

                            break;

                        case "CHGRES":
                            if (doc.XPathSelectElement("/ChangeRx/RelVisitMedicationUid") != null)
                            {
                                rvm = new RelVisitMedicationFactory(transmissionOutbound.Context).FindObject(Guid.Parse(doc.XPathSelectElement("/ChangeRx/RelVisitMedicationUid").Value));
                            }

                            break;

                        default:
                            break;
                    }
                    if (rvm == null) { return; }
                    // The inbound payload is parsed a second time here. Only Verify, Status or
                    // Error replies lead to the status change and the audit.
                    if (!IsVerifyOrStatusOrError(dbContext, ib, transmissionOutbound))
                    {
                        return;
                    }
                    // Only an InProcess transmission is moved to Complete. Any other status is
                    // left as it is.
                    if (transmissionOutbound.Status == TransmissionOutbound.Statuss.InProcess)
                    {
                        transmissionOutbound.Status = TransmissionOutbound.Statuss.Complete;
                    }
                    // The audit user is the provider named on the medication's SIG.
                    UserPRM user = new UserPRMFactory(rvm.Context).FindObject(rvm.MedicationSIG.ProviderUid);
                    // The audit is written only while the medication is in the EPCS Gold
                    // signature-required, awaiting or signed status.
                    if (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold0SignatureRequiredUid || rvm.eRxStatusUid == SystemGuid.eRxEPCSGold1AwaitUid || rvm.eRxStatusUid == SystemGuid.eRxEPCSGold2SignedUid)
                    {
                        // A new EPCSGold instance is built with a server context taken from the
                        // dbContext's port, server and database. The customer number comes from
                        // the inbound object's context, and the instance is labelled "JobTask"
                        // with this machine's name.
                        EPCSGold epcsGold = new cyviRix.EPCS.EPCSGold(new PRMServerContext(string.Empty, dbContext.Port, dbContext.Server, dbContext.Database, false), new cyviRix.FrameworkBO.Util.CorepointDirectClientUtil(), GetCustomerNumber(ib.Context), "JobTask", dbContext.Server, Environment.MachineName);
                        epcsGold.AuditEntryEPCSGold(epcsGold.AuditEntryEPCSGold_Medication_XML(user, rvm, "Queued"));
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds the outbound transmission first through the eRxRequest order uid, then through the
        /// medication uid, each passed through FilterTransmissionOutbound. It reloads the
        /// medication named in the control XML, marks it and the transmission as failed, and has
        /// the parser build an NCPDP Error message.
        /// </summary>
        public void CreateSendErrorMessage(RelVisitMedication rvm, string errorDescription)
        {
            if (rvm == null)
            {
                return;
            }
            TransmissionOutbound transmissionOutbound = null;
            // The order uid lookup runs only when the whole eRxRequest chain exists and the uid is
            // neither null nor Guid.Empty.
            if (transmissionOutbound == null && rvm.eRxRequest?.TransmissionInfo?.OrderUid != null && rvm.eRxRequest.TransmissionInfo.OrderUid != Guid.Empty)
            {
                transmissionOutbound = FilterTransmissionOutbound(new TransmissionOutboundFactory(rvm.Context).FindObject(rvm.eRxRequest.TransmissionInfo.OrderUid));
            }
            if (transmissionOutbound == null)
            {
                transmissionOutbound = FilterTransmissionOutbound(new TransmissionOutboundFactory(rvm.Context).FindObject(rvm.RelVisitMedicationUid));
            }
            if (transmissionOutbound == null) { return; }
            if (transmissionOutbound.TransmissionControlXML == null) { return; }
            XDocument doc = XDocument.Parse(transmissionOutbound.TransmissionControlXML);
            string pharmacyID = "";
            Guid messageType = Guid.Empty;
            switch (transmissionOutbound.TransmissionType)
            {
                case "NEWRX":
                    if (doc.XPathSelectElement("/NewRx/RelVisitMedicationUid") != null)
                    {
                        // The rvm parameter is replaced by the medication named in the control
                        // XML. If that lookup returns null, the check after the switch exits.
                        rvm = new RelVisitMedicationFactory(transmissionOutbound.Context).FindObject(Guid.Parse(doc.XPathSelectElement("/NewRx/RelVisitMedicationUid").Value));
                        if (rvm != null)
                        {
                            pharmacyID = rvm.Pharmacy?.MasterPharmacy?.PharmacyID;
                            // The message type is later the key for the TransmissionConfiguration
                            // lookup.
                            messageType = SystemGuid.eRxMessageType_new_rx;
                        }
                    }

                    break;

                case "REFRES":
                    if (doc.XPathSelectElement("/RxRefill/RelVisitMedicationUid") != null)
                    {
                        rvm = new RelVisitMedicationFactory(transmissionOutbound.Context).FindObject(Guid.Parse(doc.XPathSelectElement("/RxRefill/RelVisitMedicationUid").Value));
                        // The refill case also needs a MessageUid element. The found message is
                        // cast with as, so a message of another type gives null and skips the
                        // updates below.
                        var rxRefillRequest = new MessageFactory(transmissionOutbound.Context).FindObject(Guid.Parse(doc.XPathSelectElement("/RxRefill/MessageUid").Value)) as Message_Rx_Refill_Request;
                        MessageRxRefillData.RxRefillItem rxRefillItem = _prescribeService.GetRxRefillItem(transmissionOutbound);
                        if (rvm != null && rxRefillRequest != null)
                        {
                            pharmacyID = rvm.Pharmacy?.MasterPharmacy?.PharmacyID;
                            // All three cases set the new_rx message type, so the same
                            // transmission configuration is used for each.
                            messageType = SystemGuid.eRxMessageType_new_rx;

                            // 更新 WPF log
                            rxRefillItem.TransmissionInfo.SendResponse = errorDescription;
                            // The refill item's transmission info records the error text as both
                            // its send response and its process status.
                            rxRefillItem.TransmissionInfo.ProcessStatus = errorDescription;
                            // The message's data XML is flagged as changed after its item's
                            // transmission info is updated.
                            rxRefillRequest.MessageDataXML.SetChanged(true);
                        }
                    }

                    break;

                case "CHGRES":
                    if (doc.XPathSelectElement("/ChangeRx/RelVisitMedicationUid") != null)
                    {
                        rvm = new RelVisitMedicationFactory(transmissionOutbound.Context).FindObject(Guid.Parse(doc.XPathSelectElement("/ChangeRx/RelVisitMedicationUid").Value));
                        // The change case mirrors the refill case, using the ChangeRx MessageUid
                        // and Message_Electronic_Rx_Change_Request.
                        var electronicRxChangeRequest = new MessageFactory(transmissionOutbound.Context).FindObject(Guid.Parse(doc.XPathSelectElement("/ChangeRx/MessageUid").Value)) as Message_Electronic_Rx_Change_Request;
                        MessageChangeRxData.ChangeRxItem changeRxItem = _prescribeService.GetChangeRxItem(transmissionOutbound);
                        if (rvm != null && electronicRxChangeRequest != null)
                        {
                            pharmacyID = rvm.Pharmacy?.MasterPharmacy?.PharmacyID;
                            messageType = SystemGuid.eRxMessageType_new_rx;

                            // 更新 WPF log
                            changeRxItem.TransmissionInfo.SendResponse = errorDescription;
                            changeRxItem.TransmissionInfo.ProcessStatus = errorDescription;
                            electronicRxChangeRequest.MessageDataXML.SetChanged(true);
                        }
                    }
                    break;

                default:
                    break;
            }
            // The pharmacy ID is empty when the medication has no pharmacy or master pharmacy. In
            // that case, or when no case matched, nothing is changed.
            if (rvm == null || string.IsNullOrEmpty(pharmacyID) || messageType == Guid.Empty)
            {
                return;
            }
            // The medication gets the sent-failure eRx status, Completed status and the error text
            // as its status message.
            rvm.eRxStatusUid = SystemGuid.eRxSentFailureStatusUid;
            rvm.Status = RelVisitMedication.Statuss.Completed;
            rvm.StatusMessage = errorDescription;
            if (rvm.eRxRequest != null)
            {
                // The eRxRequest transmission info records the same error text and is flagged as
                // changed.
                rvm.eRxRequest.TransmissionInfo.SendResponse = errorDescription;
                rvm.eRxRequest.TransmissionInfo.ProcessStatus = errorDescription;
                rvm.eRxRequest.SetChanged(true);
            }

            // Without a current server context and database, only the medication and request
            // fields above are changed. The transmission stays untouched and no error message is
            // built.
            if (PRMServerContext.Current?.PrmDatabase != null)
            {
                TransmissionConfiguration configuration = new TransmissionConfigurationFactory(transmissionOutbound.Context).FindObject(messageType);
                // The attempt count is set to the configured MaxSendAttempts for the message type,
                // together with Failed status and the error text.
                transmissionOutbound.NumberOfTransmissionAttempts = configuration.MaxSendAttempts;
                transmissionOutbound.Status = TransmissionOutbound.Statuss.Failed;
                transmissionOutbound.LastError = errorDescription;
                DBContext dbContext = new DBContext(PRMServerContext.Current.PrmDatabase.Server, PRMServerContext.Current.PrmDatabase.Database);
                using (eRxMessageXML_V6R1 xml = new eRxMessageXML_V6R1())
                {
                    // Builds a SCRIPT 20170715 message addressed to the prescriber's SPI for the
                    // visit's service site, null if no directory entry, from the pharmacy ID.
                    // RelatesToMessageID and PrescriberOrderNumber both hold the outbound uid in
                    // "N" format, 32 hex digits without hyphens. The body is an Error with code
                    // Item4 and the given description.
                    cyviRix.Prm.BusinessObject.NCPDP.MessageType msg = new cyviRix.Prm.BusinessObject.NCPDP.MessageType()
                    {
                        DatatypesVersion = "20170715",
                        ECLVersion = "20170715",
                        StructuresVersion = "20170715",
                        TransactionDomain = TransactionDomain.SCRIPT,
                        TransactionVersion = "20170715",
                        TransportVersion = "20170715",
                        Header = new HeaderType()
                        {
                            To = new QualifiedAddress()
                            {
                                Value = ProviderDirectory.GetProviderDirectory(rvm.MedicationSIG?.Provider, rvm.Visit.ServiceSiteUid)?.SPI,
                                Qualifier = AddressTypeQualifier.SPI,
                            },
                            From = new QualifiedAddress()
                            {
                                Value = pharmacyID,
                                Qualifier = AddressTypeQualifier.SOSO,
                            },
                            MessageID = Guid.NewGuid().ToString("N"),
                            RelatesToMessageID = transmissionOutbound.TransmissionOutboundUid.ToString("N"),
                            SentTime = DateTime.Now,
                            PrescriberOrderNumber = transmissionOutbound.TransmissionOutboundUid.ToString("N"),
                        },
                        Body = new BodyType()
                        {
                            Item = new cyviRix.Prm.BusinessObject.NonEntityObjects.NCPDP.V2017071SCRIPT.Error()
                            {
                                Code = cyviRix.Prm.BusinessObject.NonEntityObjects.NCPDP.V2017071SCRIPT.TransactionErrorCode.Item4,
                                Description = errorDescription,
                            },
                        }
                    };

                    // The message is serialized to a string and loaded into the parser against the
                    // outbound transmission, which the next call needs before it can create the
                    // send error message.
                    xml.LoadXML(dbContext, transmissionOutbound, null, msg.ToString(), true, Logging.GetLogger("eRxService"));
                    xml.CreateSendErrorMessage(transmissionOutbound.Context, transmissionOutbound, transmissionOutbound, errorDescription);
                }
            }
        }
    }
}

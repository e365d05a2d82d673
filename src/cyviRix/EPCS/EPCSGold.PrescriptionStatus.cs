/*
 * Polls the EPCS Gold service for the status of prescriptions that are still in flight and
 * advances each medication record's eRx state from the reply. GetPrescriptionStatus picks records
 * in the awaiting, signed, queued or transmitted states and finds each one's outbound
 * transmission, first by the request's order uid and then by the record's own uid. It extracts an
 * order number from that transmission's raw message and sends all the numbers in one request,
 * wrapped in a request/action/RequestId/contents envelope, through _corepointClientUtil. The
 * reply's contents are deserialized to an EpcsResponse, and each status detail is matched back to
 * its record through an order-number dictionary, which writes audit entries and updates the
 * record's status fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using cyviRix.Framework;
using cyviRix.Framework.Context;
using cyviRix.Framework.Util;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.NonEntityObjects;
using CaldeTro;

namespace cyviRix.EPCS
{
    public partial class EPCSGold
    {
        /// <summary>
        /// Returns null when the input is null or empty, when no record yields an order number,
        /// when the reply or its contents are empty, or when any exception escapes. Otherwise it
        /// returns the parsed response, even one with no usable body. Records are changed in place
        /// and flagged with SetChanged(true); this method does not persist them.
        /// </summary>
        public EpcsResponse GetPrescriptionStatus(List<RelVisitMedication> rvmList)
        {
            // A null list returns null right away, before any lookup or request.
            if (rvmList == null)
                return null;

            // An empty list also returns null, so rvmList[0] below is always safe to read.
            if (rvmList.Count() == 0)
                return null;

            try
            {
                // Maps each order number to the first record that produced it. The status reply is
                // keyed by SourcePrescriptionId, and this dictionary is the only way to find the
                // record again.
                Dictionary<string, RelVisitMedication> dicOrders = new Dictionary<string, RelVisitMedication>();

                // Collects one request entry per record that has an order number. A number shared
                // by two records is added twice, while the dictionary keeps only the first record.
                List<EpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequestPrescriptionRequest>
                    prescriptionList =
                        new List<EpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequestPrescriptionRequest>();

                foreach (var rvm in rvmList)
                {
                    // Only these four EPCS Gold states are queried. Records in any other state,
                    // including signature-required and error, are not sent, and the loop leaves
                    // them untouched.
                    if (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold1AwaitUid ||
                        rvm.eRxStatusUid == SystemGuid.eRxEPCSGold2SignedUid ||
                        rvm.eRxStatusUid == SystemGuid.eRxEPCSGold3QueuedUid ||
                        rvm.eRxStatusUid == SystemGuid.eRxEPCSGold4TransmittedUid)
                    {
                        TransmissionOutbound to = null;

                        // The first lookup is used only when the request carries a
                        // TransmissionInfo with a non-empty OrderUid. Otherwise control goes
                        // straight to the fallback below.
                        if ((to == null) &&
                            (rvm.eRxRequest != null) &&
                            (rvm.eRxRequest.TransmissionInfo?.OrderUid != null) &&
                            (rvm.eRxRequest.TransmissionInfo.OrderUid != Guid.Empty))
                        {
                            // The factory is always built from the first record's Context, so
                            // every record in the list is looked up in that one context.
                            // FilterTransmissionOutbound may yield null, which triggers the
                            // fallback.
                            to = FilterTransmissionOutbound((new TransmissionOutboundFactory(rvmList[0].Context)).FindObject(rvm.eRxRequest.TransmissionInfo.OrderUid));
                        }

                        if (to == null)
                        {
                            // Fallback lookup keyed by the record's own RelVisitMedicationUid,
                            // used when there is no order uid or the first lookup found nothing.
                            to = FilterTransmissionOutbound((new TransmissionOutboundFactory(rvmList[0].Context)).FindObject(rvm.RelVisitMedicationUid));
                        }

                        if (to != null)
                        {
                            // The order number is read from the stored raw outbound message. A
                            // record with no transmission or an empty number is silently left out
                            // of the request.
                            var orderNumber = ExtractOrderNumber(to.RawMessage);

                            if (!String.IsNullOrEmpty(orderNumber))
                            {
                                prescriptionList.Add(
                                    new EpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequestPrescriptionRequest()
                                    {
                                        SourcePrescriptionId = orderNumber
                                    }
                                );

                                if (!dicOrders.ContainsKey(orderNumber))
                                {
                                    dicOrders.Add(orderNumber, rvm);
                                }
                            }
                        }
                    }

                }

                // If no record produced an order number, no request is sent and null is returned.
                if (prescriptionList.Count() == 0)
                    return null;

                // The header date uses the literal Z suffix. This is correct only because
                // DateTime.UtcNow is formatted. The organization id comes from the first record's
                // context.
                var epcsRequest = new EpcsRequest()
                {
                    EpcsRequestHeader = new EpcsRequestEpcsRequestHeader()
                    {
                        Date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        SourceOrganizationId = GetOrganization(rvmList[0].Context)
                    },
                    EpcsRequestBody = new EpcsRequestEpcsRequestBody()
                    {
                        Item = new EpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequest()
                        {
                            PrescriptionRequestList = prescriptionList.ToArray()
                        }
                    }
                };

                // The serialized request becomes the text of the contents element, so LINQ to XML
                // escapes it rather than nesting it as child elements.
                string requestMessageContentsXml = new XmlHelper<EpcsRequest>().Serialize(epcsRequest);
                // A fresh RequestId is made on every call, so two polls never share an id.
                string requestGuid = Guid.NewGuid().ToString();
                XDocument requestMessageDoc = XDocument.Parse("<request/>");
                requestMessageDoc.Root.Add(new XElement("action", "eRxCaldeTro-WS"),
                            new XElement("RequestId", requestGuid),
                            new XElement("contents", requestMessageContentsXml));
                // The call is synchronous on the "eRxOneTimePassword" channel using
                // _serverContext, and it blocks until a reply string or an empty result comes
                // back.
                string responseData = _corepointClientUtil.SendSyncCorepointMessage(_serverContext, "eRxOneTimePassword", requestMessageDoc.ToString());
                // The request and the raw reply are both logged under the WSGetPrescriptionStatus
                // label before the reply is inspected, so empty replies are recorded too.
                LogCorepointSync(_serverContext, "eRxOneTimePassword",
                    "EPCSGold: WSGetPrescriptionStatus", requestMessageDoc.ToString(), responseData);
                // An empty reply changes no record.
                if (string.IsNullOrEmpty(responseData))
                {
                    // nothing to do here.
                    return null;
                }

                //Get the order info details
                string orderData = XUtil.GetElementValue<string>(XDocument.Parse(responseData), "/response/contents", string.Empty);
                // A reply without /response/contents gives the string.Empty default, so it also
                // returns null with no record changed.
                if (string.IsNullOrEmpty(orderData))
                {
                    // nothing to do here.
                    return null;
                }

                // The null-conditional operators let a null object or body fall through to the
                // checks below instead of throwing.
                var eRxObject = XElementObjectSerializer.FromXmlString<EpcsResponse>(orderData);
                // The explicit cast throws InvalidCastException if Item is another response type.
                // The outer catch turns that into a logged null result.
                var responseBody = (EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponse)eRxObject?.EpcsResponseBody?.Item;
                // A response with no status body is handed back as-is and no record is updated.
                if (responseBody == null)
                    return eRxObject;

                // A missing list is treated the same as an empty one: the parsed response is
                // returned unchanged.
                if (responseBody.PrescriptionResponseList == null)
                    return eRxObject;

                // An empty status list leaves every record as it was.
                if (responseBody.PrescriptionResponseList.Count() == 0)
                    return eRxObject;


                // This check runs before any record is touched. A missing customer number
                // therefore throws, is caught by the outer handler, and returns null with no
                // record changed.
                if (String.IsNullOrEmpty(_customerNumber))
                {
                    throw new EPCSGoldException("Error in writing to EPCS Audit log: CustomerNumber is not set");
                }

                // Each prescription response is handled on its own, and the order of the reply is
                // kept.
                foreach (var orderInfo in responseBody.PrescriptionResponseList)
                {
                    // Ids that were never requested, or that map to nothing, are ignored.
                    var rvm = dicOrders.ContainsKey(orderInfo.SourcePrescriptionId) ? dicOrders[orderInfo.SourcePrescriptionId] : null;
                    if (rvm != null)
                    {
                        // The prescriber is resolved from the SIG's ProviderUid and is passed to
                        // every audit entry built for this record.
                        var prescriber = new UserPRMFactory(rvm.Context).FindObject(rvm.MedicationSIG.ProviderUid);

                        // Details are applied in list order, and each may move eRxStatusUid, so
                        // later details see the updated state. For example, RXSIGNED then
                        // RXTRANSMITTED on an awaiting record first writes "Signed" and moves it
                        // to signed; the second detail then writes "Queued" and "Send" and moves
                        // it to transmitted.
                        if ((orderInfo.PrescriptionStatusDetailList != null) && (orderInfo.PrescriptionStatusDetailList.Count() > 0))
                        {
                            foreach (var status in orderInfo.PrescriptionStatusDetailList)
                            {
                                // Labels without a case here fall out of the switch with no
                                // change.
                                switch (status.StatusLabel)
                                {
                                    // Received and canceled share one branch. It acts only on
                                    // signature-required or awaiting records and marks them unsent
                                    // without changing eRxStatusUid.
                                    case EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponsePrescriptionStatusDetailStatusLabel.RXRECEIVED:
                                    case EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponsePrescriptionStatusDetailStatusLabel.RXCANCELED:
                                        if ((rvm.eRxStatusUid == SystemGuid.eRxEPCSGold0SignatureRequiredUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold1AwaitUid))
                                        {
                                            // The send error message is created before the status
                                            // fields are overwritten. Successful is still set to
                                            // true in this branch.
                                            CreateSendErrorMessage(rvm, "EPCS Gold Rx Unsent");
                                            rvm.StatusMessage = "EPCS Gold Rx Unsent";
                                            rvm.eRxRequest.TransmissionInfo.ProcessStatus = rvm.StatusMessage;
                                            rvm.eRxRequest.TransmissionInfo.SendResponse = null;
                                            rvm.eRxRequest.TransmissionInfo.Successful = true;
                                            rvm.eRxRequest.SetChanged(true);
                                        }
                                        break;

                                    case EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponsePrescriptionStatusDetailStatusLabel.RXSIGNED:
                                        // Signing is accepted only from signature-required or
                                        // awaiting. A record that is already signed or further
                                        // along ignores a repeated RXSIGNED.
                                        if ((rvm.eRxStatusUid == SystemGuid.eRxEPCSGold0SignatureRequiredUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold1AwaitUid))
                                        {
                                            // The audit entry is written first, so if it throws,
                                            // eRxStatusUid is not advanced and the catch marks the
                                            // record SendError instead.
                                            try
                                            {
                                                AuditEntryEPCSGold(AuditEntryEPCSGold_Medication_XML(prescriber, rvm, "Signed"));
                                                rvm.eRxStatusUid = SystemGuid.eRxEPCSGold2SignedUid;
                                                rvm.Status = RelVisitMedication.Statuss.Active;
                                                rvm.StatusMessage = "EPCS Gold Signed";
                                                rvm.eRxRequest.TransmissionInfo.ProcessStatus = rvm.StatusMessage;
                                                rvm.eRxRequest.TransmissionInfo.SendResponse = null;
                                                rvm.eRxRequest.TransmissionInfo.Successful = true;
                                                rvm.eRxRequest.SetChanged(true);
                                            }
                                            catch (Exception xx)
                                            {
                                                // The catch uses the inner exception's message when
                                                // there is one, so the text shows the underlying
                                                // cause rather than the wrapper.
                                                rvm.Status = RelVisitMedication.Statuss.SendError;
                                                rvm.StatusMessage = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.TransmissionInfo.SendResponse = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.TransmissionInfo.ProcessStatus = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.SetChanged(true);
                                            }
                                        }
                                        break;

                                    case EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponsePrescriptionStatusDetailStatusLabel.RXINQUEUE:
                                        // Queued is accepted from any earlier state up to signed.
                                        // A queued or transmitted record ignores it.
                                        if ((rvm.eRxStatusUid == SystemGuid.eRxEPCSGold0SignatureRequiredUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold1AwaitUid) ||
                                            (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold2SignedUid))
                                        {
                                            // Same pattern as the signed branch: the audit is
                                            // written first, and a failure leaves the state
                                            // unchanged and records the error text.
                                            try
                                            {
                                                AuditEntryEPCSGold(AuditEntryEPCSGold_Medication_XML(prescriber, rvm, "Queued"));
                                                rvm.eRxStatusUid = SystemGuid.eRxEPCSGold3QueuedUid;
                                                rvm.Status = RelVisitMedication.Statuss.Active;
                                                rvm.StatusMessage = "EPCS Gold Signed";
                                                rvm.eRxRequest.TransmissionInfo.ProcessStatus = rvm.StatusMessage;
                                                rvm.eRxRequest.TransmissionInfo.SendResponse = null;
                                                rvm.eRxRequest.TransmissionInfo.Successful = true;
                                                rvm.eRxRequest.SetChanged(true);
                                            }
                                            catch (Exception xx)
                                            {
                                                rvm.Status = RelVisitMedication.Statuss.SendError;
                                                rvm.StatusMessage = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.TransmissionInfo.SendResponse = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.TransmissionInfo.ProcessStatus = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.SetChanged(true);
                                            }
                                        }
                                        break;

                                    case EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponsePrescriptionStatusDetailStatusLabel.RXTRANSMITTED:
                                        // Transmitted is accepted from every state before
                                        // transmitted, including queued.
                                        if ((rvm.eRxStatusUid == SystemGuid.eRxEPCSGold0SignatureRequiredUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold1AwaitUid) ||
                                            (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold2SignedUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold3QueuedUid))
                                        {
                                            try
                                            {
                                                // A record that never reached queued first gets a
                                                // "Queued" audit entry, so the audit trail always
                                                // has a Queued entry before Send.
                                                if ((rvm.eRxStatusUid == SystemGuid.eRxEPCSGold0SignatureRequiredUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold1AwaitUid) ||
                                                    (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold2SignedUid))
                                                {
                                                    AuditEntryEPCSGold(AuditEntryEPCSGold_Medication_XML(prescriber, rvm, "Queued"));
                                                }

                                                AuditEntryEPCSGold(AuditEntryEPCSGold_Medication_XML(prescriber, rvm, "Send"));
                                                rvm.eRxStatusUid = SystemGuid.eRxEPCSGold4TransmittedUid;
                                                // The status is set to Pending, not Active, once the
                                                // prescription has been transmitted.
                                                rvm.Status = RelVisitMedication.Statuss.Pending;
                                                rvm.StatusMessage = "EPCS Gold Transmitted";
                                                rvm.eRxRequest.TransmissionInfo.ProcessStatus = rvm.StatusMessage;
                                                rvm.eRxRequest.TransmissionInfo.SendResponse = null;
                                                rvm.eRxRequest.TransmissionInfo.Successful = true;
                                                rvm.eRxRequest.SetChanged(true);
                                            }
                                            catch (Exception xx)
                                            {
                                                rvm.Status = RelVisitMedication.Statuss.SendError;
                                                rvm.StatusMessage = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.TransmissionInfo.SendResponse = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.TransmissionInfo.ProcessStatus = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.SetChanged(true);
                                            }
                                        }
                                        break;

                                    case EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponsePrescriptionStatusDetailStatusLabel.RXDELIVEREDTOPHARMACY:
                                        // Delivery is accepted from every EPCS Gold state,
                                        // including transmitted and error, and moves the record
                                        // out of the EPCS Gold states entirely.
                                        if ((rvm.eRxStatusUid == SystemGuid.eRxEPCSGold0SignatureRequiredUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold1AwaitUid) ||
                                            (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold2SignedUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold3QueuedUid) ||
                                            (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold4TransmittedUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold5ErrorUid))
                                        {
                                            try
                                            {
                                                // As in the transmitted branch, a record that was
                                                // not yet queued gets the "Queued" audit entry
                                                // before the delivery response entry.
                                                if ((rvm.eRxStatusUid == SystemGuid.eRxEPCSGold0SignatureRequiredUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold1AwaitUid) ||
                                                    (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold2SignedUid))
                                                {
                                                    AuditEntryEPCSGold(AuditEntryEPCSGold_Medication_XML(prescriber, rvm, "Queued"));
                                                }

                                                AuditEntryEPCSGold(AuditEntryEPCSGold_Medication_XML(prescriber, rvm, "Response", "Rx Delivered To Pharmacy", "Rx Delivered"));
                                                // The record moves to the general sent-successful
                                                // eRx state with status Sent, so a later poll will
                                                // not query it again.
                                                rvm.eRxStatusUid = SystemGuid.eRxSentSuccessfulStatusUid;
                                                rvm.Status = RelVisitMedication.Statuss.Sent;
                                                rvm.StatusMessage = "EPCS Gold Rx Delivered";
                                                rvm.eRxRequest.TransmissionInfo.ProcessStatus = rvm.StatusMessage;
                                                rvm.eRxRequest.TransmissionInfo.SendResponse = null;
                                                rvm.eRxRequest.TransmissionInfo.Successful = true;
                                                rvm.eRxRequest.SetChanged(true);
                                            }
                                            catch (Exception xx)
                                            {
                                                rvm.Status = RelVisitMedication.Statuss.SendError;
                                                rvm.StatusMessage = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.TransmissionInfo.SendResponse = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.TransmissionInfo.ProcessStatus = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.SetChanged(true);
                                            }
                                        }
                                        break;

                                    case EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponsePrescriptionStatusDetailStatusLabel.RXERROR:
                                        // An error report is accepted from any state up to
                                        // transmitted, but not from the error state itself.
                                        if ((rvm.eRxStatusUid == SystemGuid.eRxEPCSGold0SignatureRequiredUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold1AwaitUid) ||
                                            (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold2SignedUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold3QueuedUid) ||
                                            (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold4TransmittedUid))
                                        {
                                            try
                                            {
                                                // A record that was never queued first gets the
                                                // "Queued" audit entry, then "FailSend" is written.
                                                if ((rvm.eRxStatusUid == SystemGuid.eRxEPCSGold0SignatureRequiredUid) || (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold1AwaitUid) ||
                                                    (rvm.eRxStatusUid == SystemGuid.eRxEPCSGold2SignedUid))
                                                {
                                                    AuditEntryEPCSGold(AuditEntryEPCSGold_Medication_XML(prescriber, rvm, "Queued"));
                                                }

                                                AuditEntryEPCSGold(AuditEntryEPCSGold_Medication_XML(prescriber, rvm, "FailSend", null, "Rx Error"));
                                                // The errored order leaves the in-flight states, so
                                                // later polls do not query it again; the send error
                                                // may then mark it failed.
                                                rvm.eRxStatusUid = SystemGuid.eRxEPCSGold5ErrorUid;
                                                // The send error message is raised after the state
                                                // change, and Successful is set to false, unlike
                                                // every other branch.
                                                CreateSendErrorMessage(rvm, "EPCS Gold Rx Error");
                                                rvm.StatusMessage = "EPCS Gold Rx Error";
                                                rvm.eRxRequest.TransmissionInfo.ProcessStatus = rvm.StatusMessage;
                                                rvm.eRxRequest.TransmissionInfo.SendResponse = null;
                                                rvm.eRxRequest.TransmissionInfo.Successful = false;
                                                rvm.eRxRequest.SetChanged(true);
                                            }
                                            catch (Exception xx)
                                            {
                                                rvm.Status = RelVisitMedication.Statuss.SendError;
                                                rvm.StatusMessage = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.TransmissionInfo.SendResponse = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.TransmissionInfo.ProcessStatus = "Error updating eRxAudit: " + (xx.InnerException != null ? xx.InnerException.Message : xx.Message);
                                                rvm.eRxRequest.SetChanged(true);
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                        else if (orderInfo.Error != null)
                        {
                            // When a response has no status details but carries an error, only a
                            // send error message is created, built as code, colon, space and text.
                            // The record's state fields are left unchanged.
                            CreateSendErrorMessage(rvm, orderInfo.Error.ErrorCode + ": " + orderInfo.Error.ErrorText);
                        }
                    }
                }

                // The parsed response is returned after all matched records have been updated in
                // memory.
                return eRxObject;
            }
            catch (Exception x)
            {
                // The inner exception's message is logged when present, with the stack trace.
                // Records already changed before the failure keep those in-memory changes even
                // though null is returned.
                Logging.LogMessage(Logging.GetLogger("eRxService"), "Exception in EPCSGold.GetPrescriptionStatus: " + ((x.InnerException != null) ? x.InnerException.Message : x.Message) + "\n" + x.StackTrace);
                return null;
            }
        }
    }
}

/*
 * Builds and sends EPCS requests through a synchronous messaging call: a drug check that offers
 * alternative NDCs for a medication, and a signing request that bundles outbound prescription
 * messages with audit XML for a prescriber to sign. Each request object is serialized to XML and
 * wrapped in a request envelope. The envelope holds an action, a fresh RequestId and the payload
 * under contents, and is sent on the "eRxOneTimePassword" channel and logged; the reply's
 * /response/contents text is then deserialized. The signing-request overloads narrow from patient
 * or visit to a medication list and then to (message, audit) pairs, marking each selected
 * medication as awaiting. A scheduled job loads medications in its own context, requests their
 * status and saves pending changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using cyviRix.Framework.NeoWrapper;
using cyviRix.FrameworkBO.Util;
using cyviRix.FrameworkBO.Services.NCPDP;
using cyviRix.Framework.Context;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using Neo.Core.Qualifiers;
using cyviRix.Framework.Xml;
using CaldeTro;
using cyviRix.Prm.BusinessObject.NonEntityObjects;

namespace cyviRix.EPCS
{
    /// <summary>
    /// Assists in communication with the DrFirst EPCS API (EPCSGold)
    /// </summary>
    public partial class EPCSGold
    {
        /// <summary>
        /// Returns true only when the list holds exactly one error and its code is "604"; a null
        /// list, an empty list or several errors all give false, even when one of them is "604".
        /// </summary>
        private bool IsErrorUnknownNDC(EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeError[] errorList)
        {
            if (errorList == null) { return false; }
            if (errorList.Count() != 1) { return false; }

            return errorList[0].ErrorCode == "604";
        }

        /// <summary>
        /// Uses the same single-error rule as IsErrorUnknownNDC, but matches code "613" and also
        /// requires a non-empty ErrorText, so a lone "613" entry with blank text is not accepted.
        /// </summary>
        private bool IsErrorSchedule0(EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeError[] errorList)
        {
            if (errorList == null) { return false; }
            if (errorList.Count() != 1) { return false; }
            if (String.IsNullOrEmpty(errorList[0].ErrorText)) { return false; }
            return errorList[0].ErrorCode == "613";
        }

        /// <summary>
        /// Sends the candidate NDCs for the medication's FDB_MEDID to the drug check. On the first
        /// acceptable reply item it overwrites rvm.MedicationSIG.NDC on the object and returns that
        /// item; nothing is saved here. It returns null when input is incomplete, no provider
        /// directory entry or candidates exist, the reply is empty, or no item qualifies. It also
        /// returns null on any exception, because the catch swallows every failure, including parse
        /// and cast errors.
        /// </summary>
        public EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusType GetEPCSDrugCheckNDC(ObjectContext scheduleEPCSContext, RelVisitMedication rvm)
        {
            if (rvm == null) { return null; }
            if (rvm.MedicationSIG == null) { return null; }
            // A zero FDB_MEDID or an empty current NDC leaves nothing to look up or compare
            // against, so the check is skipped.
            if (rvm.MedicationSIG.FDB_MEDID == 0) { return null; }
            if (String.IsNullOrEmpty(rvm.MedicationSIG.NDC)) { return null; }

            try
            {
                // The prescriber state sent with each drug comes from this entry's address, looked
                // up by the medication's provider and the visit's service site.
                var pd = ProviderDirectory.GetProviderDirectory(rvm.MedicationSIG.Provider, rvm.Visit.ServiceSiteUid);
                if (pd == null) { return null; }

                List<EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequestEPCSDrugPermissionStatusType> drugList = new List<EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequestEPCSDrugPermissionStatusType>();

                // Candidate NDCs come from a named query keyed by @medid. Each pair's Name is sent
                // as the NdcId, while its Value is what gets compared with the current NDC.
                var nvpList = new NameValuePairFactory(rvm.Context).FetchEntityList("LoadEPCSGoldUnknownNDC", new object[] { "@medid", rvm.MedicationSIG.FDB_MEDID });
                if (nvpList == null) { return null; }
                if (nvpList.Count() == 0) { return null; }

                foreach (var nvp in nvpList)
                {
                    // Pairs whose Value equals the medication's current NDC are not added.
                    if (nvp.Value != rvm.MedicationSIG.NDC)
                    {
                        drugList.Add(new EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequestEPCSDrugPermissionStatusType()
                        {
                            NcpdpId = rvm.MedicationSIG.Pharmacy.MasterPharmacy.PharmacyID,
                            DrugName = rvm.MedicationSIG.Name,
                            NdcId = nvp.Name,
                            PrescriberStateCode = pd.Address.State
                        });
                    }

                    // The count is checked after every pair, so collection stops at 50 entries and
                    // any further pairs are ignored.
                    if (drugList.Count() >= 50) { break; }
                }

                if (drugList.Count() == 0) { return null; }

                // In the custom format, T and Z are copied as literal characters around the UTC
                // time.
                var req = new EpcsRequest()
                {
                    EpcsRequestHeader = new EpcsRequestEpcsRequestHeader()
                    {
                        Date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        SourceOrganizationId = GetOrganization(rvm.Context)
                    },
                    EpcsRequestBody = new EpcsRequestEpcsRequestBody()
                    {
                        Item = new EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequest()
                        {
                            EPCSDrugCheckRequestListType = drugList.ToArray()
                        }
                    }
                };

                var reqDataRaw = new XmlHelper<EpcsRequest>().Serialize(req);
                var reqId = Guid.NewGuid().ToString();
                var reqData = XDocument.Parse("<request/>");
                reqData.Root.Add(
                    new XElement("action", "eRxCaldeTro-WS"),
                    new XElement("RequestId", reqId),
                    new XElement("contents", reqDataRaw)
                    );

                // This is a blocking call. The drug check and the signing request share the same
                // channel and are told apart only by the action element. The request and reply are
                // logged right after, even when the reply is empty.
                var reqRes = _corepointClientUtil.SendSyncCorepointMessage(_serverContext, "eRxOneTimePassword", reqData.ToString());
                LogCorepointSync(_serverContext, "eRxOneTimePassword", "EPCSGold: WSGetEPCSDrugCheckRequest", reqData.ToString(), reqRes);

                if (String.IsNullOrEmpty(reqRes)) { return null; }

                // A missing contents element yields an empty string rather than null.
                var resRaw = XUtil.GetElementValue<string>(XDocument.Parse(reqRes), "/response/contents", string.Empty);
                var resData = XElementObjectSerializer.FromXmlString<EpcsResponse>(resRaw);

                // The body item is cast to the drug-check response type; a reply carrying another
                // body type throws InvalidCastException, which the catch turns into null.
                foreach (var resItem in ((EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponse)resData.EpcsResponseBody.Item).EPCSDrugCheckResponseListType)
                {
                    // The first item in reply order that either succeeded or carries the single
                    // "613" error wins, and later items are not examined.
                    if (resItem.Status == EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeStatus.SUCCESS || IsErrorSchedule0(resItem.ErrorList))
                    {
                        rvm.MedicationSIG.NDC = resItem.NdcId;
                        return resItem;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the transmission only if it is of type NEWRX, REFRES or CHGRES, has a non-empty
        /// RawMessage, has COMPLETED status and was enqueued within the last 7 days; otherwise
        /// returns null.
        /// </summary>
        private TransmissionOutbound FilterTransmissionOutbound(TransmissionOutbound ob)
        {
            if (ob == null) { return null; }
            if (ob.TransmissionType != "NEWRX" && ob.TransmissionType != "REFRES" && ob.TransmissionType != "CHGRES") { return null; }
            if (String.IsNullOrEmpty(ob.RawMessage)) { return null; }
            if (ob.Status != TransmissionOutbound.Statuss.COMPLETED) { return null; }
            // The cutoff is local now minus 7 days: a message enqueued 8 days ago is dropped, one
            // from 6 days ago passes.
            if (ob.EnqueuedTimestamp < DateTime.Now.AddDays(-7)) { return null; }
            return ob;
        }

        /// <summary>
        /// Takes the medications that belong to pd's provider and are in the signature-required
        /// status. Each usable outbound message is paired with a "Review" audit XML, the medication
        /// is moved to the awaiting status, and the pairs go to the patient-level overload. Returns
        /// null if the user is not that provider, DEA EPCS is off for pd, the list is empty, or no
        /// medication yields a message.
        /// </summary>
        public EpcsUIResponse UILaunchSigningRequest(UserPRM user, ProviderDirectory pd, List<RelVisitMedication> rvmList, bool closeWindowOnExit)
        {
            if (user == null) { return null; }
            if (pd == null) { return null; }
            // Only the provider themself may launch signing; a user acting for another provider
            // gets null.
            if (user.PersonUid != pd.ProviderUid) { return null; }
            if (!pd.IsEPCSGoldDEAEnabled) { return null; }
            if (rvmList == null) { return null; }
            if (rvmList.Count() == 0) { return null; }

            var xmlList = new List<Tuple<String, XDocument>>();

            foreach (var rvm in rvmList)
            {
                if (rvm.MedicationSIG.ProviderUid == pd.ProviderUid && rvm.eRxStatusUid == SystemGuid.eRxEPCSGold0SignatureRequiredUid)
                {
                    TransmissionOutbound ob = null;
                    // The outbound transmission is looked up by the order UID on the eRx request's
                    // transmission info, using the first list item's context. A null or empty UID
                    // leaves ob null, and the medication is skipped.
                    if (ob == null && rvm.eRxRequest?.TransmissionInfo?.OrderUid != null && rvm.eRxRequest.TransmissionInfo.OrderUid != Guid.Empty)
                    {
                        ob = FilterTransmissionOutbound(new TransmissionOutboundFactory(rvmList[0].Context).FindObject(rvm.eRxRequest.TransmissionInfo.OrderUid));
                    }

                    if (ob != null)
                    {
                        // The customer number is checked only once a usable message is found, and
                        // the method throws instead of returning null. This aborts the whole call,
                        // while status changes already made to earlier medications stay on those
                        // objects.
                        if (String.IsNullOrEmpty(_customerNumber))
                        {
                            throw new EPCSGoldException("Error in writing to EPCS Audit log: CustomerNumber is not set");
                        }

                        xmlList.Add(new Tuple<string, XDocument>(
                            ob.RawMessage,
                            AuditEntryEPCSGold_Medication_XML(user, rvm, "Review", null, null)
                            ));
                        // The status is changed on the object only, before the request is sent, so
                        // it remains even if sending later returns null; it persists only when the
                        // owning context is saved.
                        rvm.eRxStatusUid = SystemGuid.eRxEPCSGold1AwaitUid;
                    }
                }
            }

            if (xmlList.Count() == 0) { return null; }
            // The patient is taken from the first medication in the list, so every pair is sent
            // under that patient.
            return UILaunchSigningRequest(user, pd, rvmList[0].Visit.Patient, xmlList, closeWindowOnExit);
        }

        public EpcsUIResponse UILaunchSigningRequest(UserPRM user, ProviderDirectory pd, Visit visit, bool closeWindowOnExit)
        {
            // All medications of the visit are passed on; the list overload does the filtering.
            return UILaunchSigningRequest(user, pd, visit.RelVisitMedicationVisit.ToList(), closeWindowOnExit);
        }

        public EpcsUIResponse UILaunchSigningRequest(UserPRM user, ProviderDirectory pd, Patient patient, bool closeWindowOnExit)
        {
            // Pre-filters to this patient's signature-required medications for this provider,
            // created within the last 7 days; the list overload then re-applies the provider and
            // status checks.
            var dq = new DynamicQualifier();
            dq.AppendCondition("Visit.PatientUid", DynamicQualifier.ComparisonType.Equals, patient.PersonUid);
            dq.AppendCondition("eRxStatusUid", DynamicQualifier.ComparisonType.Equals, SystemGuid.eRxEPCSGold0SignatureRequiredUid);
            dq.AppendCondition("MedicationSIG.ProviderUid", DynamicQualifier.ComparisonType.Equals, pd.ProviderUid);
            dq.AppendCondition("MedicationSIG.CreatedDateTime", DynamicQualifier.ComparisonType.GreaterThanOrEquals, DateTime.Now.AddDays(-7));

            var fs = new FetchSpecification<RelVisitMedication>(user.Context);
            fs.Qualifier = dq.Qualifer;

            var rvmList = fs.GetObjects();

            return UILaunchSigningRequest(user, pd, rvmList.ToList(), closeWindowOnExit);
        }

        /// <summary>
        /// Returns the OrderNumber attribute of the first Results/eRxOutbound element, otherwise of
        /// the first Results/MessageERxChangeRequest. If neither exists it returns a new GUID in
        /// 32-digit "N" form, so each prescription still gets an id. Malformed XML, or a matching
        /// element without OrderNumber, throws instead of falling back.
        /// </summary>
        public static string ExtractOrderNumber(string xmlExport)
        {
            var doc = XDocument.Parse(xmlExport);

            if (doc.XPathSelectElement("/Results/eRxOutbound") != null)
            {
                return doc.XPathSelectElement("/Results/eRxOutbound").Attribute("OrderNumber").Value;
            }
            else if (doc.XPathSelectElement("/Results/MessageERxChangeRequest") != null)
            {
                return doc.XPathSelectElement("/Results/MessageERxChangeRequest").Attribute("OrderNumber").Value;
            }
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Builds one signing request with a single patient block that holds every (message, audit)
        /// pair as a prescription, sends it and returns the deserialized UI response. Returns null
        /// when a guard fails or the reply is empty. This overload checks IsEPCSGoldEnabled, while
        /// the medication-list overload checks IsEPCSGoldDEAEnabled.
        /// </summary>
        public EpcsUIResponse UILaunchSigningRequest(UserPRM user, ProviderDirectory pd, Patient patient, List<Tuple<String,XDocument>> xmlExport, bool closeWindowOnExit)
        {
            if (user == null) { return null; }
            if (pd == null) { return null; }
            if (user.PersonUid != pd.ProviderUid) { return null; }
            if (!pd.IsEPCSGoldEnabled) { return null; }
            if (patient == null) { return null; }
            if (xmlExport == null) { return null; }
            if (xmlExport.Count == 0) { return null; }

            var prescriptionList = new List<EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionDataPrescription>();

            foreach (var export in xmlExport)
            {
                // Each message is parsed, rewritten without formatting, UTF-8 encoded and Base64
                // encoded. The prefix comes from a plain substring match on the eRxMessageTypeUid
                // attribute text: the first match wins, and anything else is labelled [NewRx]. A
                // null audit document leaves the audit field null.
                prescriptionList.Add(
                    new EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionDataPrescription
                    {
                        SourcePrescriptionId = ExtractOrderNumber(export.Item1),

                        // The messages and audit entries are sent as Base64 encoded data
                        SSMessage = ((export.Item1.Contains("eRxMessageTypeUid=\"5151d647-729f-40f1-afe3-f0cdf31f12a7\""))
                            ? $"[RxRenewal]{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(XDocument.Parse(export.Item1).ToString(SaveOptions.DisableFormatting)))}"
                            : (export.Item1.Contains("eRxMessageTypeUid=\"1c03a342-4fde-4dde-99cf-28bae7d1fa1a\""))
                                ? $"[RxChange]{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(XDocument.Parse(export.Item1).ToString(SaveOptions.DisableFormatting)))}"
                                : $"[NewRx]{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(XDocument.Parse(export.Item1).ToString(SaveOptions.DisableFormatting)))}"
                        ),
                        AprimaeRxAudit = (export.Item2 == null) ? null : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(export.Item2.ToString(SaveOptions.DisableFormatting))),
                    }
                    );
            }

            var req = new EpcsRequest()
            {
                EpcsRequestHeader = new EpcsRequestEpcsRequestHeader()
                {
                    Date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    SourceOrganizationId = GetOrganization(user.Context)
                },
                EpcsRequestBody = new EpcsRequestEpcsRequestBody()
                {
                    Item = new EpcsRequestEpcsRequestBodyUiLaunchSigningRequest()
                    {
                        SourceTransactionReferenceNumber = Guid.NewGuid().ToString("N"),
                        PrescriberNpi = pd.NPI,
                        CloseWindowOnExit = closeWindowOnExit ? EpcsRequestEpcsRequestBodyUiLaunchSigningRequestCloseWindowOnExit.y : EpcsRequestEpcsRequestBodyUiLaunchSigningRequestCloseWindowOnExit.n,
                        CloseWindowOnExitSpecified = true,
                        PatientPrescriptionDataList = new[]
                        {
                        new EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionData()
                        {
                            // Names and address lines pass through Scrub and then BlankIsNull;
                            // State and Zip skip Scrub, and Zip also has hyphens removed. Gender
                            // maps ANSI "F" and "M" directly and any other code to U.
                            // ExternalPatientId is the person UID as 32 hex digits.
                            Patient = new EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionDataPatient()
                            {
                                ExternalPatientId = patient.PersonUid.ToString("N"),
                                Firstname = BlankIsNull(_prescribeService.Scrub(patient.Person.FirstName)),
                                Lastname = BlankIsNull(_prescribeService.Scrub(patient.Person.LastName)),
                                Middlename = BlankIsNull(_prescribeService.Scrub(patient.Person.MiddleName)),
                                Suffix = BlankIsNull(_prescribeService.Scrub(patient.Person.Suffix)),
                                Prefix = BlankIsNull(_prescribeService.Scrub(patient.Person.Prefix)),
                                Gender = (patient.Person.Gender.ANSICode == "F") ? EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionDataPatientGender.F : (patient.Person.Gender.ANSICode == "M") ? EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionDataPatientGender.M : EpcsRequestEpcsRequestBodyUiLaunchSigningRequestPatientPrescriptionDataPatientGender.U,
                                Dateofbirth = patient.Person.Birthdate.ToString("yyyyMMdd"),
                                Addressline1 = BlankIsNull(_prescribeService.Scrub(patient.Person.Address1.Address1)),
                                Addressline2 = BlankIsNull(_prescribeService.Scrub(patient.Person.Address1.Address2)),
                                City = BlankIsNull(_prescribeService.Scrub(patient.Person.Address1.City)),
                                State = BlankIsNull(patient.Person.Address1.State),
                                Zipcode = BlankIsNull(patient.Person.Address1.Zip)?.Replace("-","")
                            },
                            PrescriptionList = prescriptionList.ToArray()
                        }
                    },
                        RoutePrescriptionViaEpcs = EpcsRequestEpcsRequestBodyUiLaunchSigningRequestRoutePrescriptionViaEpcs.y,
                        CompressResponseWithGzip = EpcsRequestEpcsRequestBodyUiLaunchSigningRequestCompressResponseWithGzip.y,
                        CompressResponseWithGzipSpecified = true,
                    }
                }
            };

            var reqDataRaw = new XmlHelper<EpcsRequest>().Serialize(req);
            var reqId = Guid.NewGuid().ToString();
            var reqData = XDocument.Parse("<request/>");
            // Same envelope as the drug check, but the action is "eRxCaldeTro-UI".
            reqData.Root.Add(
                new XElement("action", "eRxCaldeTro-UI"),
                new XElement("RequestId", reqId),
                new XElement("contents", reqDataRaw)
                );

            var reqRes = _corepointClientUtil.SendSyncCorepointMessage(_serverContext, "eRxOneTimePassword", reqData.ToString());
            LogCorepointSync(_serverContext, "eRxOneTimePassword", "EPCSGold: UILaunchSigningRequest", reqData.ToString(), reqRes);

            if (String.IsNullOrEmpty(reqRes)) { return null; }

            var resRaw = XUtil.GetElementValue<string>(XDocument.Parse(reqRes), "/response/contents", string.Empty);
            // The deserialized reply is returned as is, with no status inspection here.
            var resData = XElementObjectSerializer.FromXmlString<EpcsUIResponse>(resRaw);

            return resData;
        }

        public EpcsResponse GetPrescriptionStatus(Visit visit)
        {
            // A null visit gives null; otherwise status is requested for every medication of the
            // visit.
            if (visit == null) { return null; }

            return GetPrescriptionStatus(visit.RelVisitMedicationVisit.ToList());
        }

        /// <summary>
        /// Scheduled entry point that works in its own object context. Returns null if the
        /// organization is empty, the integration partner is missing or inactive, or the named
        /// query finds no medications; otherwise it returns the status response.
        /// </summary>
        public EpcsResponse PrescriptionStatusJob()
        {
            // With a client runtime context present, a default object context is created from the
            // server context; otherwise a named context comes from the PRM database. The using
            // block disposes it on every return path, including the early nulls.
            using (var scheduleEPCSContext = (ClientRuntimeContext.CurrentRuntimeContext != null)
                ? ObjectContextFactory.CreateDefaultObjectContext(_serverContext, null)
                : _serverContext.PrmDatabase.GetObjectContext("EPCSGold.UpdatePrescriptionStatus", true))
            {
                if (String.IsNullOrEmpty(GetOrganization(scheduleEPCSContext))) { return null; }

                var li = new ListIntegrationPartnerFactory(scheduleEPCSContext).FindObject(SystemGuid.ListIntegrationPartnerSurescriptseRxServiceUid);
                if (li == null || li.Inactive) { return null; }

                var rvmList = new RelVisitMedicationFactory(scheduleEPCSContext).FetchEntityList("LoadRelVisitMedicationEPCSGold");

                if (rvmList == null) { return null; }
                if (rvmList.Count == 0) { return null; }

                var resData = GetPrescriptionStatus(rvmList.ToList());

                // Saves only when the context tracks pending changes. An exception thrown earlier
                // skips the save entirely.
                if (scheduleEPCSContext.HasChanges)
                {
                    scheduleEPCSContext.SaveChanges();
                }

                return resData;
            }
        }
    }
}

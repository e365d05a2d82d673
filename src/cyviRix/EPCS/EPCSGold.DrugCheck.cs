/*
 * Asks an external EPCS drug-check service which controlled-substance schedule applies to each
 * pending medication, and caches the answers as ScheduleEPCS rows keyed by med id, prescriber
 * state and pharmacy ID. Candidates pass a chain of eligibility filters. Rows modified within the
 * last three days answer them from the cache, and only the rest trigger a request. The request
 * travels in an XML envelope over a synchronous message call, and matching response entries are
 * written back into the same object context that supplied the cached rows. After saving, the
 * method polls the caller's context for up to five seconds until a written row is visible.
 */
using CaldeTro;
using cyviRix.Framework;
using cyviRix.Framework.Context;
using cyviRix.Framework.NeoWrapper;
using cyviRix.Framework.Xml;
using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.NonEntityObjects;
using Neo.Core;
using Neo.Core.Qualifiers;
using Neo.Core.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace cyviRix.EPCS
{
    public partial class EPCSGold
    {
        /// <summary>
        /// Use EPCS GOLD to verify EPCS requirements
        /// </summary>
        public bool GetEPCSDrugCheckRequest(List<RelVisitMedication> relVisitMedications, bool forceEPCSDrugCheckRequest = false)
        {
            // A null or empty list returns false before any query or service call.
            if (relVisitMedications == null)
            {
                return false;
            }
            if (relVisitMedications.Count == 0)
            {
                return false;
            }
            try
            {
                // Collects the id of every ScheduleEPCS row written during this call; after
                // saving, these ids drive the wait for the rows to become visible in the caller's
                // context.
                List<Guid> eScheduleEPCSUids = new List<Guid>();
                List<RelVisitMedication> eRelVisitMedications = new List<RelVisitMedication>();
                //must add empty string for all states and all ncpdp
                List<string> eStates = new List<string>() { string.Empty };
                List<string> eNcpdpIDs = new List<string>() { string.Empty };
                // Maps provider uid to the directory entry resolved for it; the first entry found
                // for a provider is kept.
                Dictionary<Guid, ProviderDirectory> eProviderDictionary = new Dictionary<Guid, ProviderDirectory>();
                // One entry per eligible medication, holding pharmacy ID, drug name, NDC and
                // prescriber state; this array becomes the body of the drug-check request.
                List<EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequestEPCSDrugPermissionStatusType> drugCheckList = new List<EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequestEPCSDrugPermissionStatusType>();
                foreach (var rvm in relVisitMedications)
                {
                    // A medication is a candidate only if all of these hold. It is not yet
                    // prescribed or deleted, and its SIG was not administered, revised or given as
                    // a sample. It carries a med id and an NDC, with a name of at most 105 and an
                    // author code of at most 35 characters. It was created no earlier than seven
                    // days before today. It has an e-prescribing provider and a pharmacy whose
                    // master pharmacy sits under an active clearinghouse.
                    if (!rvm.Prescribed && !rvm.IsDelete && rvm.MedicationSIGUid != Guid.Empty && !rvm.MedicationSIG.IsAdministered &&
                        !rvm.MedicationSIG.IsRevised && !rvm.MedicationSIG.IsSampleGiven &&
                        rvm.MedicationSIG.FDB_MEDID != 0 && !string.IsNullOrEmpty(rvm.MedicationSIG.NDC)
                        && (rvm.MedicationSIG.IsDBNullValue(MedicationSIG.ColumnNames.Name) || rvm.MedicationSIG.Name.Length <= 105)
                        && (string.IsNullOrEmpty(rvm.MedicationSIG.AuthorCode) || rvm.MedicationSIG.AuthorCode.Length <= 35)
                        && rvm.MedicationSIG.CreatedDateTime.Date >= DateTime.Now.Date.AddDays(-7)
                        && rvm.MedicationSIG.ProviderUid != Guid.Empty && rvm.MedicationSIG.Provider.IsePrescribingEnabled
                        && rvm.MedicationSIG.PharmacyUid != Guid.Empty && rvm.MedicationSIG.Pharmacy.MasterPharmacyUid != Guid.Empty
                        && rvm.Pharmacy.MasterPharmacy.PharmacyClearinghouseUid != Guid.Empty
                        && !rvm.Pharmacy.MasterPharmacy.PharmacyClearinghouse.Inactive)
                    {
                        // Only presence matters here: any non-null service level passes, whatever
                        // its number.
                        int? serviceLevel = rvm.MedicationSIG.Pharmacy.MasterPharmacy.ServiceLevelCodeNull;
                        // The master pharmacy must also accept EPCS, carry an NPI and belong to
                        // the clearinghouse named by the system constant. If it is fax-only, its
                        // clearinghouse must not be set to inactivate fax-only pharmacies.
                        if (serviceLevel != null && rvm.MedicationSIG.Pharmacy.MasterPharmacy.IsEPCSPharmacy && !string.IsNullOrEmpty(rvm.MedicationSIG.Pharmacy.MasterPharmacy.NPI)
                            && rvm.MedicationSIG.Pharmacy.MasterPharmacy.PharmacyClearinghouseUid == SystemGuid.PharmacyClearinghouseSureScriptsUid
                            && (!rvm.MedicationSIG.Pharmacy.MasterPharmacy.IsFaxOnly || !rvm.MedicationSIG.Pharmacy.MasterPharmacy.PharmacyClearinghouse.InactivateFaxOnly)
                        )
                        {
                            // Medications with zero or several SIG details are skipped; only a
                            // single detail is checked field by field below.
                            if (rvm.MedicationSIG.SIGDetailMedicationSIG.Count == 1)
                            {
                                var sigDetail = rvm.MedicationSIG.FirstSIGDetail;
                                // The single detail needs a numeric quantity, a comment of at most
                                // 210 characters if present, and non-empty directions of at most
                                // 1000 characters. It must not be a user-defined drug.
                                if (!sigDetail.IsDBNullValue(SIGDetail.ColumnNames.Quantity) && RelVisitMedication.isQuantityNumeric(sigDetail.QuantityTrim, false)
                                    && (sigDetail.IsDBNullValue(SIGDetail.ColumnNames.Comment) || sigDetail.Comment.Length <= 210)
                                    && !string.IsNullOrEmpty(sigDetail.DirectionEPrescribe) && sigDetail.DirectionEPrescribe.Length <= 1000
                                    && !sigDetail.IsUserDefinedDrug)
                                {
                                    // For schedule "2" only an explicit refill count of zero
                                    // passes; a missing count or any positive count skips the
                                    // medication.
                                    if (rvm.MedicationSIG.ScheduleEPCS == "2")
                                    {
                                        short? refill = rvm.MedicationSIG.RefillQuantityNull;
                                        if (refill == null || rvm.MedicationSIG.RefillQuantity > 0)
                                        {
                                            continue;
                                        }
                                    }
                                    // The directory entry is looked up for the SIG's provider at
                                    // the visit's service site; its address state becomes the
                                    // prescriber state code that is sent and cached.
                                    var pd = ProviderDirectory.GetProviderDirectory(rvm.MedicationSIG.Provider, rvm.Visit.ServiceSiteUid);
                                    if (pd != null && IsEPCSGoldEnabled(pd, requireSurescriptsEPCSEnabled: true))
                                    {
                                        // States, pharmacy IDs and providers are kept unique, so
                                        // each value appears once in the cache query's OR lists. A
                                        // second medication sharing them still adds its own
                                        // request entry below.
                                        if (!eStates.Contains(pd.Address.State)) eStates.Add(pd.Address.State);
                                        if (!eNcpdpIDs.Contains(rvm.MedicationSIG.Pharmacy.MasterPharmacy.PharmacyID)) eNcpdpIDs.Add(rvm.MedicationSIG.Pharmacy.MasterPharmacy.PharmacyID);
                                        if (!eProviderDictionary.ContainsKey(pd.ProviderUid)) eProviderDictionary.Add(pd.ProviderUid, pd);
                                        eRelVisitMedications.Add(rvm);

                                        drugCheckList.Add(new CaldeTro.EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequestEPCSDrugPermissionStatusType()
                                        {
                                            NcpdpId = rvm.MedicationSIG.Pharmacy.MasterPharmacy.PharmacyID,
                                            DrugName = rvm.MedicationSIG.Name,
                                            NdcId = rvm.MedicationSIG.NDC,
                                            PrescriberStateCode = pd.Address.State
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                // When no medication passed every filter, false is returned without opening a
                // context or contacting the service.
                if (eRelVisitMedications.Count == 0)
                {
                    return false;
                }
                IEntityObjectList<ScheduleEPCS> scheduleEPCSList;
                // With a client runtime context present, the default object context is built from
                // the server context; otherwise a named context comes from PrmDatabase. Rows
                // fetched, created and saved below all live in this one context, which is disposed
                // on leaving the block.
                using (var objectContext = ClientRuntimeContext.CurrentRuntimeContext != null ? ObjectContextFactory.CreateDefaultObjectContext(_serverContext) : _serverContext.PrmDatabase.GetObjectContext("GenerateXMLClaims", true))
                {
                    DynamicQualifier dq = new DynamicQualifier();
                    // Narrows the fetch by the candidates' med ids, the collected prescriber
                    // states and the pharmacy IDs, with one OR list per column.
                    dq.AppendMultipleOrCondition(ScheduleEPCS.ColumnNames.medid, DynamicQualifier.ComparisonType.Equal,
                        eRelVisitMedications.Select(rvm => rvm.MedicationSIG.FDB_MEDID).ToArray());
                    // The state and pharmacy lists start with an empty string. Rows stored with an
                    // empty state and pharmacy ID are therefore fetched too; such rows are written
                    // further down for controlled drugs without a federal class.
                    dq.AppendMultipleOrCondition(ScheduleEPCS.ColumnNames.PrescriberStateCode, DynamicQualifier.ComparisonType.Equal, eStates.ToArray());
                    dq.AppendMultipleOrCondition(ScheduleEPCS.ColumnNames.PharmacyID, DynamicQualifier.ComparisonType.Equal, eNcpdpIDs.ToArray());
                    FetchSpecification<ScheduleEPCS> scheduleEPCSfetchSpec = new FetchSpecification<ScheduleEPCS>(objectContext);
                    scheduleEPCSfetchSpec.Qualifier = dq.Qualifer;
                    scheduleEPCSList = scheduleEPCSfetchSpec.GetObjects(false);
                    // Medications whose answer is already cached; they are removed from the work
                    // list after the loop, because removing them inside the foreach over that list
                    // would throw.
                    List<RelVisitMedication> cacheRelVisitMedications = new List<RelVisitMedication>();

                    // Starts from the caller's force argument; once true, the remaining checks in
                    // the loop are skipped and the drug-name lookup further down does not run.
                    bool forceNdcNotFound = forceEPCSDrugCheckRequest;
                    foreach (var rvm in eRelVisitMedications)
                    {
                        // A cache hit needs the same med id, the provider's state and the pharmacy
                        // ID, and a last-modified time after the start of the day three days back.
                        // For a call on day D at any hour, rows modified after midnight starting
                        // D-3 count, and older ones are refreshed.
                        ScheduleEPCS cachedSchedule = scheduleEPCSList.Where(x =>
                            x.medid == rvm.MedicationSIG.FDB_MEDID
                            && x.PrescriberStateCode == eProviderDictionary[rvm.MedicationSIG.ProviderUid].Address.State
                            && x.PharmacyID == rvm.MedicationSIG.Pharmacy.MasterPharmacy.PharmacyID
                            && x.LastModifiedDate > DateTime.Now.AddDays(-3).Date
                        ).FirstOrDefault();
                        if (cachedSchedule != null)
                        {
                            cacheRelVisitMedications.Add(rvm);
                        }
                        // A federal DEA class other than blank or "0" sets the flag.
                        if (!forceNdcNotFound && !string.IsNullOrWhiteSpace(rvm.MedicationSIG.FederalDEAClassCode) && rvm.MedicationSIG.FederalDEAClassCode != "0")
                        {
                            forceNdcNotFound = true;
                        }
                        // So does a fresh cached row for this medication whose schedule is above
                        // zero.
                        if (!forceNdcNotFound && cachedSchedule != null && cachedSchedule.Schedule > 0)
                        {
                            forceNdcNotFound = true;
                        }
                        // Any fetched row for the same med id with a positive schedule also sets
                        // it, whatever its state, pharmacy or age, including the empty-key rows.
                        if (!forceNdcNotFound && scheduleEPCSList.Where(x => x.medid == rvm.MedicationSIG.FDB_MEDID && x.Schedule > 0).FirstOrDefault() != null)
                        {
                            forceNdcNotFound = true;
                        }
                        // Any fetched row named "NDC NOT FOUND" sets the flag; that marker is
                        // written when the fallback NDC lookup supplied the answer. This check
                        // does not look at the current medication.
                        if (!forceNdcNotFound && scheduleEPCSList.Where(x => x.DrugName == "NDC NOT FOUND").FirstOrDefault() != null)
                        {
                            forceNdcNotFound = true;
                        }
                    }
                    foreach (var rvm in cacheRelVisitMedications)
                    {
                        eRelVisitMedications.Remove(rvm);
                    }
                    // Every candidate had a fresh cached answer, so nothing is sent and false is
                    // returned.
                    if (eRelVisitMedications.Count == 0)
                    {
                        return false;
                    }
                    if (!forceNdcNotFound)
                    {
                        // Drug-name uids built from each remaining medication's name id, without
                        // duplicates.
                        List<Guid> drugNameUids = new List<Guid>();
                        foreach (var rvm in eRelVisitMedications)
                        {
                            if (rvm.MedicationSIG.FDB_MNIDNull != null && rvm.MedicationSIG.FDB_MNID > 0)
                            {
                                // The decimal digits of the positive name id replace the same
                                // number of trailing characters in the text of Guid.Empty. An id
                                // of 1234 therefore gives a Guid whose text ends in 1234 with
                                // every other hex digit zero.
                                string drugNameId = Convert.ToUInt32(Math.Abs(rvm.MedicationSIG.FDB_MNID)).ToString();
                                string drugNameGuid = Guid.Empty.ToString();
                                Guid drugNameUid = new Guid(drugNameGuid.Substring(0, drugNameGuid.Length - drugNameId.Length) + drugNameId);
                                if (!drugNameUids.Contains(drugNameUid))
                                {
                                    drugNameUids.Add(drugNameUid);
                                }
                            }
                        }
                        // With no positive name id there is nothing to look up, and the flag stays
                        // false.
                        if (drugNameUids.Count > 0)
                        {
                            // Looks for any state-scheduled drug-name link with a schedule from 1
                            // to 5 inclusive in one of the collected states; the state list still
                            // includes the empty string.
                            DynamicQualifier dq2 = new DynamicQualifier();
                            dq2.AppendMultipleOrCondition(RelMedicationStateScheduledDrugName.ColumnNames.DrugNameUid, DynamicQualifier.ComparisonType.Equal, drugNameUids.ToArray());
                            dq2.AppendCondition("MedicationStateScheduled.Schedule",
                                DynamicQualifier.ComparisonType.GreaterThanOrEqual, 1);
                            dq2.AppendCondition("MedicationStateScheduled.Schedule",
                                DynamicQualifier.ComparisonType.LessThanOrEqual, 5);
                            dq2.AppendMultipleOrCondition("MedicationStateScheduled.State",
                                DynamicQualifier.ComparisonType.Equal, eStates.ToArray());
                            // This fetch runs in the first medication's own context, not in the
                            // cache context opened above.
                            FetchSpecification<RelMedicationStateScheduledDrugName> rmssdn = new FetchSpecification<RelMedicationStateScheduledDrugName>(relVisitMedications[0].Context);
                            rmssdn.Qualifier = dq2.Qualifer;
                            // A single row is enough, since only existence is tested.
                            rmssdn.FetchLimit = 1;
                            if (rmssdn.GetObjects(false).Count > 0)
                            {
                                forceNdcNotFound = true;
                            }
                        }
                    }
                    // The header carries the current UTC time in ISO 8601 form with a Z suffix and
                    // the organization read from the first medication's context.
                    EpcsRequest request = new EpcsRequest();
                    request.EpcsRequestHeader = new EpcsRequestEpcsRequestHeader()
                    {
                        Date = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                        SourceOrganizationId = GetOrganization(relVisitMedications[0].Context)
                    };
                    // The body holds all entries collected by the filter loop as one drug-check
                    // request.
                    request.EpcsRequestBody = new EpcsRequestEpcsRequestBody()
                    {
                        Item = new EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequest()
                        {
                            EPCSDrugCheckRequestListType = drugCheckList.ToArray()
                        }
                    };
                    // The serialized request becomes the text of the contents element, so it is
                    // escaped inside the envelope rather than nested as child elements.
                    string requestText = new XmlHelper<EpcsRequest>().Serialize(request);

                    string requestId = Guid.NewGuid().ToString();
                    XDocument xml = XDocument.Parse("<request/>");
                    xml.Root.Add(new XElement("action", "eRxCaldeTro-WS"));
                    xml.Root.Add(new XElement("RequestId", requestId));
                    xml.Root.Add(new XElement("contents", requestText));
                    string result = _corepointClientUtil.SendSyncCorepointMessage(_serverContext, "eRxOneTimePassword", xml.ToString());

                    // The exchange is logged before the result is inspected, so empty replies are
                    // recorded too.
                    LogCorepointSync(_serverContext, "eRxOneTimePassword", "EPCSGold: WSGetEPCSDrugCheckRequest", xml.ToString(), result);
                    // An empty reply returns false; no rows have been changed at this point.
                    if (string.IsNullOrEmpty(result))
                    {
                        return false;
                    }
                    // The reply is itself an XML envelope, and the text of /response/contents is
                    // parsed as the EpcsResponse.
                    var response = XElementObjectSerializer.FromXmlString<EpcsResponse>(XUtil.GetElementValue(XDocument.Parse(result), "/response/contents", string.Empty));
                    // The body item is cast to the drug-check response type; any other item type
                    // throws InvalidCastException, which the catch below rewraps.
                    foreach (var drugCheckResult in ((EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponse)response.EpcsResponseBody.Item).EPCSDrugCheckResponseListType)
                    {
                        foreach (var rvm in eRelVisitMedications)
                        {
                            // Results are matched back by pharmacy ID and NDC only, so one result
                            // updates every remaining medication that shares that pair.
                            if (rvm.MedicationSIG.Pharmacy.MasterPharmacy.PharmacyID == drugCheckResult.NcpdpId && rvm.MedicationSIG.NDC == drugCheckResult.NdcId)
                            {
                                ProviderDirectory pd = eProviderDictionary[rvm.MedicationSIG.ProviderUid];
                                EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusType checkResult = drugCheckResult;
                                // For a FAILED result reporting an unknown NDC,
                                // GetEPCSDrugCheckNDC is asked for a replacement result. When it
                                // returns null, the failed result is kept and goes on to the
                                // acceptance check below.
                                if (drugCheckResult.Status == EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeStatus.FAILED && IsErrorUnknownNDC(drugCheckResult.ErrorList))
                                {
                                    EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusType ndcDataResult = GetEPCSDrugCheckNDC(objectContext, rvm);
                                    if (ndcDataResult != null)
                                    {
                                        checkResult = ndcDataResult;
                                    }
                                }
                                // Only a success, or an error list accepted by IsErrorSchedule0,
                                // leads to a cache write; other failures leave the medication
                                // unrecorded.
                                if (checkResult.Status == EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeStatus.SUCCESS || IsErrorSchedule0(checkResult.ErrorList))
                                {
                                    short? sch = null;
                                    // Only the strings "0" to "6" map to a schedule; anything
                                    // else, including null, leaves sch null and nothing is stored.
                                    switch (checkResult.Schedule)
                                    {
                                        case "0":
                                            sch = 0;
                                            break;
                                        case "1":
                                            sch = 1;
                                            break;
                                        case "2":
                                            sch = 2;
                                            break;
                                        case "3":
                                            sch = 3;
                                            break;
                                        case "4":
                                            sch = 4;
                                            break;
                                        case "5":
                                            sch = 5;
                                            break;
                                        case "6":
                                            sch = 6;
                                            break;
                                        default:
                                            break;
                                    }
                                    // The result must also carry the same prescriber state as the
                                    // provider's directory address.
                                    if (sch != null && pd.Address.State == checkResult.PrescriberStateCode)
                                    {
                                        // Reuses any fetched row for this key regardless of age,
                                        // so an old row is updated in place. Otherwise a new row
                                        // is created and added to the list, so later results for
                                        // the same key find it.
                                        ScheduleEPCS schedule = scheduleEPCSList.Where(x => x.medid == rvm.MedicationSIG.FDB_MEDID && x.PrescriberStateCode == eProviderDictionary[rvm.MedicationSIG.ProviderUid].Address.State
                                            && x.PharmacyID == rvm.MedicationSIG.Pharmacy.MasterPharmacy.PharmacyID).FirstOrDefault();
                                        if (schedule == null)
                                        {
                                            schedule = new ScheduleEPCSFactory(objectContext).CreateObject();
                                            schedule.medid = rvm.MedicationSIG.FDB_MEDID;
                                            schedule.PrescriberStateCode = eProviderDictionary[rvm.MedicationSIG.ProviderUid].Address.State;
                                            schedule.PharmacyID = rvm.MedicationSIG.Pharmacy.MasterPharmacy.PharmacyID;
                                            scheduleEPCSList.Add(schedule);
                                        }
                                        schedule.Schedule = sch.Value;
                                        // The federal class is parsed as a number when present,
                                        // else 0.
                                        schedule.DEASchedule = !string.IsNullOrEmpty(rvm.MedicationSIG.FederalDEAClassCode) ? Int16.Parse(rvm.MedicationSIG.FederalDEAClassCode) : (short)0;
                                        // The minimum note length is stored only when the response
                                        // flags it as specified, else null.
                                        schedule.PharmacyNoteMinLengthNull = checkResult.PharmacyNoteMinLengthSpecified ? (short)checkResult.PharmacyNoteMinLength : (short?)null;
                                        schedule.PharmacyNotePrefix = checkResult.PharmacyNotePrefix;
                                        schedule.PharmacyNoteDescription = checkResult.PharmacyNoteDescription;
                                        // A reference check tells whether the fallback replaced
                                        // the service result. If it did, the name is set to the
                                        // "NDC NOT FOUND" marker that the cache checks look for on
                                        // later calls.
                                        schedule.DrugName = object.ReferenceEquals(checkResult, drugCheckResult) ? checkResult.DrugName : "NDC NOT FOUND";
                                        // A row written twice adds its id twice; the wait below
                                        // only needs one of them to appear.
                                        eScheduleEPCSUids.Add(schedule.ScheduleEPCSUid);
                                        // A positive schedule for a drug with no federal class
                                        // (blank or "0") also records a row keyed by med id with
                                        // empty state and pharmacy ID. The cache query fetches
                                        // that row through its empty-string entries.
                                        if (sch > 0)
                                        {
                                            if (string.IsNullOrWhiteSpace(rvm.MedicationSIG.FederalDEAClassCode) || rvm.MedicationSIG.FederalDEAClassCode == "0")
                                            {
                                                schedule = scheduleEPCSList.Where(x => x.medid == rvm.MedicationSIG.FDB_MEDID && x.PrescriberStateCode == string.Empty
                                                    && x.PharmacyID == string.Empty).FirstOrDefault();
                                                // That row is created only once; if it already
                                                // exists it is left as it was, and its id is not
                                                // added to the wait list.
                                                if (schedule == null)
                                                {
                                                    schedule = new ScheduleEPCSFactory(objectContext).CreateObject();
                                                    schedule.medid = rvm.MedicationSIG.FDB_MEDID;
                                                    schedule.PrescriberStateCode = string.Empty;
                                                    schedule.PharmacyID = string.Empty;
                                                    schedule.Schedule = sch.Value;
                                                    schedule.DEASchedule = !string.IsNullOrEmpty(rvm.MedicationSIG.FederalDEAClassCode) ? Int16.Parse(rvm.MedicationSIG.FederalDEAClassCode) : (short)0;
                                                    schedule.PharmacyNoteMinLengthNull = checkResult.PharmacyNoteMinLengthSpecified ? (short)checkResult.PharmacyNoteMinLength : (short?)null;
                                                    schedule.PharmacyNotePrefix = checkResult.PharmacyNotePrefix;
                                                    schedule.PharmacyNoteDescription = checkResult.PharmacyNoteDescription;
                                                    schedule.DrugName = checkResult.DrugName;
                                                    eScheduleEPCSUids.Add(schedule.ScheduleEPCSUid);
                                                    scheduleEPCSList.Add(schedule);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Saved only when something changed, so a call whose results matched nothing
                    // writes nothing.
                    if (objectContext.HasChanges)
                    {
                        objectContext.SaveChanges(true);
                    }
                }
                if (eScheduleEPCSUids.Count > 0)
                {
                    // Polls every 10 ms for up to five seconds, reloading ScheduleEPCS in the
                    // first medication's context, until at least one written row is visible there.
                    // If none appears in time, the method still returns true.
                    DateTime wait = DateTime.Now.AddSeconds(5);
                    while (wait > DateTime.Now)
                    {
                        Thread.Sleep(10);
                        using (var objAlwaysNew = new Neo.Core.Util.ObjectContextUnloadType(relVisitMedications[0].Context, new Type[] { typeof(ScheduleEPCS) }))
                        {
                            DynamicQualifier dq = new DynamicQualifier();
                            dq.AppendMultipleOrCondition(ScheduleEPCS.ColumnNames.ScheduleEPCSUid, DynamicQualifier.ComparisonType.Equal, eScheduleEPCSUids.ToArray());
                            FetchSpecification<ScheduleEPCS> efetchSpec = new FetchSpecification<ScheduleEPCS>(relVisitMedications[0].Context);
                            efetchSpec.Qualifier = dq.Qualifer;
                            if (efetchSpec.GetObjects(false).Count > 0)
                            {
                                break;
                            }
                        }
                    }
                }
                // True means the request was sent and a reply parsed, even if no result matched a
                // medication.
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a parse or cast error, is rethrown as EPCSGoldException.
                // It carries the inner exception's message when there is one, otherwise the
                // exception's own; the original exception is not attached.
                throw new EPCSGoldException(ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
        }
    }
}

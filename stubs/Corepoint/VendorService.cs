// Stand-in for the EPCS vendor's web service and UI (eRxCaldeTro-WS and eRxCaldeTro-UI), answered from the
// state it keeps: organisations, prescribers with their status and DEA grants, a drug schedule table by NDC and
// prescriptions with their status labels (none until the prescriber signs them). The UI launches answer a page of this stand-in; posting that page
// completes the step a person does at the vendor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml.Linq;
using System.Xml.Serialization;
using CaldeTro;
using StatusLabel = CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponsePrescriptionStatusDetailStatusLabel;

namespace Corepoint
{
    public class VendorService
    {
        private readonly string url;

        private readonly object state = new object();

        private readonly HashSet<string> organizations = new HashSet<string>();

        private readonly Dictionary<string, Prescriber> prescribers = new Dictionary<string, Prescriber>();

        private readonly Dictionary<string, string[]> drugs = new Dictionary<string, string[]>();

        private readonly Dictionary<string, List<StatusLabel>> prescriptions = new Dictionary<string, List<StatusLabel>>();

        private readonly Dictionary<string, UiSession> sessions = new Dictionary<string, UiSession>();

        private class Prescriber
        {
            public string Status = "INVITED";
            public Dictionary<string, string> Grants = new Dictionary<string, string>();
        }

        private class UiSession
        {
            public string Step;
            public string PrescriberNpi;
            public string[] Npis;
            public string[] Prescriptions;
        }

        public VendorService(string url)
        {
            this.url = url;
        }

        /// <summary>A drug of the schedule table: its NDC, schedule (0 to 6) and name.</summary>
        public void AddDrug(string ndc, string schedule, string name)
        {
            lock (state)
            {
                drugs[ndc] = new[] { schedule, name };
            }
        }

        /// <summary>The status labels a prescription has gone through.</summary>
        public List<string> PrescriptionLabels(string sourcePrescriptionId)
        {
            lock (state)
            {
                List<StatusLabel> labels;
                return prescriptions.TryGetValue(sourcePrescriptionId, out labels) ? labels.Select(l => l.ToString()).ToList() : new List<string>();
            }
        }

        public XElement WebService(string contents)
        {
            EpcsRequest request = Read<EpcsRequest>(contents);
            lock (state)
            {
                var setUp = request.EpcsRequestBody.Item as EpcsRequestEpcsRequestBodyWsSetUpOrganizationStatusRequest;
                object answer = setUp != null ? SetUpOrganization(request.EpcsRequestHeader.SourceOrganizationId) : Answer(request.EpcsRequestBody.Item);
                return Write(new EpcsResponse { EpcsResponseBody = new EpcsResponseEpcsResponseBody { Item = answer } });
            }
        }

        public XElement LaunchUI(string contents)
        {
            object item = Read<EpcsRequest>(contents).EpcsRequestBody.Item;
            UiSession session = new UiSession();
            var area = item as EpcsRequestEpcsRequestBodyUiLaunchPrescriberAreaRequest;
            var access = item as EpcsRequestEpcsRequestBodyUiLaunchLogicalAccessRequest;
            var signing = item as EpcsRequestEpcsRequestBodyUiLaunchSigningRequest;
            if (area != null)
            {
                session.Step = "Identity proofing";
            }
            else if (access != null)
            {
                session.Step = "Logical access approval";
                session.Npis = access.NpiList;
            }
            else if (signing != null)
            {
                session.Step = "Signing";
                session.PrescriberNpi = signing.PrescriberNpi;
                session.Prescriptions = signing.PatientPrescriptionDataList.SelectMany(d => d.PrescriptionList).Select(p => p.SourcePrescriptionId).ToArray();
            }
            else
            {
                throw new ArgumentException("Not a UI launch request");
            }
            string id = Guid.NewGuid().ToString("N");
            lock (state)
            {
                sessions[id] = session;
                foreach (string prescription in session.Prescriptions ?? new string[0])
                {
                    prescriptions[prescription] = new List<StatusLabel>();
                }
            }
            return Write(new EpcsUIResponse
            {
                URL = url + "ui/" + id,
                FormVariables = new[] { new EpcsUIResponseFormVariable { Name = "SessionId", Value = id } }
            });
        }

        /// <summary>The page of a UI session; a post (the form's fields) completes its step.</summary>
        public string Page(string id, string form)
        {
            UiSession session;
            lock (state)
            {
                if (!sessions.TryGetValue(id, out session))
                {
                    return Html("Unknown session", "This page has expired.");
                }
                if (form == null)
                {
                    string npiField = session.Step == "Identity proofing" ? "<label>NPI <input name=\"npi\"/></label>" : string.Empty;
                    string buttons = session.Step == "Logical access approval"
                        ? "<button type=\"submit\" name=\"action\" value=\"approve\">Approve</button><button type=\"submit\" name=\"action\" value=\"revoke\">Revoke</button>"
                        : "<button type=\"submit\">Complete</button>";
                    return Html(session.Step, "<form method=\"post\"><input type=\"hidden\" name=\"SessionId\" value=\"" + id + "\"/>" + npiField + buttons + "</form>");
                }
                return Html(session.Step, WebUtility.HtmlEncode(Complete(session, FormValue(form, "npi"), FormValue(form, "action"))));
            }
        }

        private string Complete(UiSession session, string npi, string action)
        {
            if (session.Step == "Identity proofing")
            {
                if (npi == null || !prescribers.ContainsKey(npi) || prescribers[npi].Status != "INVITED")
                {
                    return "No invitation is open for NPI " + npi + ".";
                }
                prescribers[npi].Status = "IDPVERIFIED";
                return "Identity of NPI " + npi + " verified.";
            }
            if (session.Step == "Logical access approval")
            {
                bool revoke = action == "revoke";
                var chosen = prescribers.Where(p => p.Value.Status == (revoke ? "ENROLLED" : "IDPVERIFIED") && (session.Npis == null || session.Npis.Contains(p.Key))).ToList();
                foreach (var prescriber in chosen)
                {
                    prescriber.Value.Status = revoke ? "DISABLED" : "ENROLLED";
                    foreach (string dea in prescriber.Value.Grants.Keys.ToList())
                    {
                        prescriber.Value.Grants[dea] = revoke ? "INACTIVE" : "ACTIVE";
                    }
                }
                return (revoke ? "Revoked: " : "Approved: ") + string.Join(", ", chosen.Select(p => p.Key)) + ".";
            }
            if (!prescribers.ContainsKey(session.PrescriberNpi ?? string.Empty) || prescribers[session.PrescriberNpi].Status != "ENROLLED")
            {
                return "Prescriber " + session.PrescriberNpi + " is not enrolled for EPCS.";
            }
            foreach (string prescription in session.Prescriptions)
            {
                prescriptions[prescription] = new List<StatusLabel> { StatusLabel.RXSIGNED, StatusLabel.RXINQUEUE, StatusLabel.RXTRANSMITTED };
            }
            return "Signed and sent: " + string.Join(", ", session.Prescriptions) + ".";
        }

        /// <summary>Registers an organisation by its id; one already registered answers error 302.</summary>
        private object SetUpOrganization(string organizationId)
        {
            var response = new EpcsResponseEpcsResponseBodyWsSetUpOrganizationStatusResponseOrganizationResponse { Status = _EpcsResponseOrganizationResponseStatus.Success };
            if (!organizations.Add(organizationId))
            {
                response.Status = _EpcsResponseOrganizationResponseStatus.Failure;
                response.Error = new EpcsResponseEpcsResponseBodyWsSetUpOrganizationStatusResponseOrganizationResponseError { ErrorCode = "302", ErrorText = "Organization already exists" };
            }
            return new EpcsResponseEpcsResponseBodyWsSetUpOrganizationStatusResponse { OrganizationResponse = response };
        }

        private object Answer(EpcsRequestEpcsRequestBodyWsInvitePrescriberRequest request)
        {
            var list = request.PrescriberInviteRequestList.Select(invite =>
            {
                Prescriber prescriber;
                if (!prescribers.TryGetValue(invite.Npi, out prescriber))
                {
                    prescriber = new Prescriber();
                    prescribers[invite.Npi] = prescriber;
                }
                foreach (var dea in invite.DeaList ?? new EpcsRequestEpcsRequestBodyWsInvitePrescriberRequestPrescriberInviteRequestDea[0])
                {
                    if (!prescriber.Grants.ContainsKey(dea.DeaNumber))
                    {
                        prescriber.Grants[dea.DeaNumber] = "INACTIVE";
                    }
                }
                return new EpcsResponseEpcsResponseBodyWsInvitePrescriberResponsePrescriberStatusResponse
                {
                    Npi = invite.Npi,
                    Status = (EpcsResponseEpcsResponseBodyWsInvitePrescriberResponsePrescriberStatusResponseStatus)Enum.Parse(
                        typeof(EpcsResponseEpcsResponseBodyWsInvitePrescriberResponsePrescriberStatusResponseStatus), prescriber.Status)
                };
            });
            return new EpcsResponseEpcsResponseBodyWsInvitePrescriberResponse { PrescriberStatusResponseList = list.ToArray() };
        }

        private object Answer(EpcsRequestEpcsRequestBodyWsGetPrescriberStatusRequest request)
        {
            var list = request.NpiList.Select(npi =>
            {
                Prescriber prescriber;
                prescribers.TryGetValue(npi, out prescriber);
                return new EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponse
                {
                    Npi = npi,
                    Status = (EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus)Enum.Parse(
                        typeof(EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus), prescriber == null ? "NPINOTFOUND" : prescriber.Status),
                    PrescriberGrantList = prescriber == null ? null : prescriber.Grants.Select(g => new EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponsePrescriberGrant
                    {
                        Npi = npi,
                        SetPrescriberGrantStatusAtOrg = new EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponsePrescriberGrantSetPrescriberGrantStatusAtOrg
                        {
                            DeaNumber = g.Key,
                            SetGrantStatus = (EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponsePrescriberGrantSetPrescriberGrantStatusAtOrgSetGrantStatus)Enum.Parse(
                                typeof(EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponsePrescriberGrantSetPrescriberGrantStatusAtOrgSetGrantStatus), g.Value)
                        }
                    }).ToArray()
                };
            });
            return new EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponse { PrescriberStatusResponseList = list.ToArray() };
        }

        private object Answer(EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequest request)
        {
            var errors = new List<EpcsResponseEpcsResponseBodyWsAddInactiveGrantResponseError>();
            foreach (var item in request.PrescriberList)
            {
                if (!prescribers.ContainsKey(item.Npi))
                {
                    errors.Add(new EpcsResponseEpcsResponseBodyWsAddInactiveGrantResponseError { ErrorCode = "404", ErrorText = "Prescriber " + item.Npi + " not found" });
                    continue;
                }
                foreach (var dea in item.DeaList)
                {
                    prescribers[item.Npi].Grants[dea.DeaNumber] = "INACTIVE";
                }
            }
            return new EpcsResponseEpcsResponseBodyWsAddInactiveGrantResponse { ErrorList = errors.Count == 0 ? null : errors.ToArray() };
        }

        private object Answer(EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequest request)
        {
            var list = request.EPCSDrugCheckRequestListType.Select(drug =>
            {
                var answer = new EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusType
                {
                    NcpdpId = drug.NcpdpId,
                    NdcId = drug.NdcId,
                    DrugName = drug.DrugName,
                    PrescriberStateCode = drug.PrescriberStateCode,
                    Status = EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeStatus.SUCCESS
                };
                string[] known;
                if (drug.NdcId != null && drugs.TryGetValue(drug.NdcId, out known))
                {
                    answer.Schedule = known[0];
                    answer.DrugName = known[1] ?? drug.DrugName;
                }
                else
                {
                    answer.Status = EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeStatus.FAILED;
                    answer.ErrorList = new[] { new EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponseEPCSDrugPermissionStatusTypeError { ErrorCode = "604", ErrorText = "Unknown NDC " + drug.NdcId } };
                }
                return answer;
            });
            return new EpcsResponseEpcsResponseBodyWsGetEPCSDrugCheckResponse { EPCSDrugCheckResponseListType = list.ToArray() };
        }

        private object Answer(EpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequest request)
        {
            var list = request.PrescriptionRequestList.Select(p =>
            {
                var answer = new EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponse { SourcePrescriptionId = p.SourcePrescriptionId };
                List<StatusLabel> labels;
                if (p.SourcePrescriptionId != null && prescriptions.TryGetValue(p.SourcePrescriptionId, out labels))
                {
                    answer.PrescriptionStatusDetailList = labels.Select(l => new EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponsePrescriptionStatusDetail { StatusLabel = l }).ToArray();
                }
                else
                {
                    answer.Error = new EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponsePrescriptionResponseError { ErrorCode = "404", ErrorText = "Prescription " + p.SourcePrescriptionId + " not found" };
                }
                return answer;
            });
            return new EpcsResponseEpcsResponseBodyWsGetPrescriptionStatusResponse { PrescriptionResponseList = list.ToArray() };
        }

        /// <summary>Records the status a SCRIPT message reports for the prescription it names; an Error makes it RXERROR.</summary>
        private object Answer(EpcsRequestEpcsRequestBodyWsUpdatePrescriptionStatusRequest request)
        {
            string text = request.SSMessage.StartsWith("[b64]") ? Encoding.UTF8.GetString(Convert.FromBase64String(request.SSMessage.Substring(5))) : request.SSMessage;
            XElement message = XElement.Parse(text);
            XElement header = message.Elements().FirstOrDefault(e => e.Name.LocalName == "Header");
            XElement body = message.Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
            string order = header == null ? null : header.Elements().Where(e => e.Name.LocalName == "PrescriberOrderNumber").Select(e => e.Value).FirstOrDefault();
            List<StatusLabel> labels;
            if (order != null && prescriptions.TryGetValue(order, out labels))
            {
                bool error = body != null && body.Elements().Any(e => e.Name.LocalName == "Error");
                labels.Add(error ? StatusLabel.RXERROR : StatusLabel.RXDELIVEREDTOPHARMACY);
            }
            return null;
        }

        private object Answer(object request)
        {
            if (request is EpcsRequestEpcsRequestBodyWsInvitePrescriberRequest) return Answer((EpcsRequestEpcsRequestBodyWsInvitePrescriberRequest)request);
            if (request is EpcsRequestEpcsRequestBodyWsGetPrescriberStatusRequest) return Answer((EpcsRequestEpcsRequestBodyWsGetPrescriberStatusRequest)request);
            if (request is EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequest) return Answer((EpcsRequestEpcsRequestBodyWsAddInactiveGrantRequest)request);
            if (request is EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequest) return Answer((EpcsRequestEpcsRequestBodyWsGetEPCSDrugCheckRequest)request);
            if (request is EpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequest) return Answer((EpcsRequestEpcsRequestBodyWsGetPrescriptionStatusRequest)request);
            if (request is EpcsRequestEpcsRequestBodyWsUpdatePrescriptionStatusRequest) return Answer((EpcsRequestEpcsRequestBodyWsUpdatePrescriptionStatusRequest)request);
            throw new ArgumentException("Unsupported request " + (request == null ? "(none)" : request.GetType().Name));
        }

        private static T Read<T>(string xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        private static XElement Write<T>(T value)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, value);
            return XElement.Parse(writer.ToString());
        }

        private static string Html(string title, string body)
        {
            return "<html><head><title>" + WebUtility.HtmlEncode(title) + "</title></head><body><h1>" + WebUtility.HtmlEncode(title) + "</h1>" + body + "</body></html>";
        }

        /// <summary>A field of a posted form (application/x-www-form-urlencoded); null when it is absent.</summary>
        private static string FormValue(string form, string name)
        {
            return form.Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2 && WebUtility.UrlDecode(pair[0]) == name)
                .Select(pair => WebUtility.UrlDecode(pair[1])).FirstOrDefault();
        }
    }
}

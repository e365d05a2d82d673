/*
 * Decides who may grant or revoke EPCS Gold, reads each provider's NPIs, and merges prescriber
 * status responses into the DigitalSignatureXML of ProviderEPCS records. The state these methods
 * share is the XML tree /EnableEPCSSignature/EPCSGold/NPIList/NPI[@value], whose NPI elements hold
 * a PrescriberStatus and DEA children: GetProviderNPIList and IsFirstOrLastEPCSGold read it, and
 * SetProviderEPCS writes it. The status queries collect NPIs through GetProviderNPIList and pass
 * them to the list overload of GetPrescriberStatus. SetProviderEPCS compares the provider's
 * earlier Gold and ID-proofed states with the new status. On a change it calls SetSurescriptsEPCS,
 * which flips IsEPCSEnabled on matching directory rows and sends an UpdateProviderLocation request
 * through the Corepoint client.
 */
using System;
using System.Collections.Generic;
using CaldeTro;
using FrameworkBO.Util;
using FrameworkBO.Util.NCPDPD;
using Neo.Core;
using Neo.Core.Util;
using cyviRix.Prm.BusinessObject;
using System.Xml.Linq;
using System.Xml.XPath;
using cyviRix.Framework.Context;
using System.Linq;

using StatusEnum = CaldeTro.EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponseStatus;

namespace cyviRix.EPCS
{
	public partial class EPCSGold
	{
		/// <summary>
		/// Returns true when no provider other than the target is EPCS Gold.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="targetProviderUid"></param>
		/// <returns></returns>
		public static bool IsFirstEPCSGold(ObjectContext context, Guid targetProviderUid)
		{
			using (ObjectContextUnloadType ct = new ObjectContextUnloadType(context, typeof(ProviderEPCS)))
			{
				// Every ProviderEPCS record except the target's is scanned, and the loop does not
				// stop early, so result only records whether any of them passed
				// IsProviderEPCSGold; with no other records the method returns true.
				var list = new ProviderEPCSFactory(context).Find("ProviderUid != {0}", targetProviderUid);
				bool result = false;
				foreach (var item in list)
				{
					if (IsProviderEPCSGold(item))
					{
						result = true;
					}
				}
				return !result;
			}
		}

		/// <summary>
		/// Counts active records that have an ENROLLED PrescriberStatus with an ACTIVE DEA. It
		/// returns false on a null context or as soon as a second match appears, and true for zero
		/// or one match. Example: records A and B both qualify, so count reaches 2 at B and the
		/// result is false.
		/// </summary>
		public static bool IsFirstOrLastEPCSGold(ObjectContext oc)
		{
			if (oc == null) { return false; }
			var list = new ProviderEPCSFactory(oc).Find("Inactive = 0");
			int count = 0;
			foreach (ProviderEPCS pe in list)
			{
				// The "/.." step climbs from PrescriberStatus to its parent, so the ENROLLED
				// status and the ACTIVE DEA must sit under the same NPI element, though "*"
				// accepts any child name of NPIList; XML that does not parse makes XDocument.Parse
				// throw.
				if (!string.IsNullOrEmpty(pe.DigitalSignatureXML)
					&& XDocument.Parse(pe.DigitalSignatureXML).XPathSelectElement("/EnableEPCSSignature/EPCSGold/NPIList/*/PrescriberStatus[.='ENROLLED']/../DEA[.='ACTIVE']") != null)
				{
					count++;
					if (count > 1)
					{
						return false;
					}
				}
			}
			return count <= 1;
		}

		public static bool IsClinicalAdministrator(UserPRM user)
		{
			// The group is looked up by its fixed system Guid and membership is tested by the
			// user's PersonUid, not by the UserPRM uid.
			return new ListUserGroupFactory(user.Context).FindObject(SystemGuid.USERGROUP_CLINICALADMINISTRATORS).HasUserInGroup(user.PersonUid);
		}

		/// <summary>
		/// A null context, an unknown user, an empty SID and an empty Login all throw the same
		/// EPCSGoldException message, so callers cannot tell them apart; Login is required but only
		/// SID is returned.
		/// </summary>
		public static string SignerSID(ObjectContext objectContext, Guid userPRMUid)
		{
			if (objectContext == null)
			{
				throw new EPCSGoldException("Provider user not found");
			}
			UserPRM usr = new UserPRMFactory(objectContext).FindObject(userPRMUid);
			if (usr == null)
			{
				throw new EPCSGoldException("Provider user not found");
			}
			if (string.IsNullOrEmpty(usr.SID))
			{
				throw new EPCSGoldException("Provider user not found");
			}

			if (string.IsNullOrEmpty(usr.Login))
			{
				throw new EPCSGoldException("Provider user not found");
			}
			return usr.SID;
		}

		/// <summary>
		/// A user can never enable themselves. While no provider other than the target is Gold,
		/// only a clinical administrator may enable; once one is, the acting user must be Gold.
		/// Example: if only the acting user U is Gold, IsFirstEPCSGold(target) is false and U's own
		/// record decides.
		/// </summary>
		public static bool CanEnableEPCSGold(UserPRM usr, Guid targetProviderUid)
		{
			if (targetProviderUid == usr.PersonUid)
			{
				return false;
			}
			if (IsFirstEPCSGold(usr.Context, targetProviderUid))
			{
				return IsClinicalAdministrator(usr);
			}
			else
			{
				using (ObjectContextUnloadType ct = new ObjectContextUnloadType(usr.Context, typeof(ProviderEPCS)))
				{
					return IsProviderEPCSGold(new ProviderEPCSFactory(usr.Context).FindFirst("ProviderUid = {0} ", usr.PersonUid));
				}
			}
		}

		/// <summary>
		/// Revoking needs both the acting user and the target to pass the Gold check; unlike
		/// enabling, the target may be the user, and administrator membership plays no part.
		/// </summary>
		public static bool CanRevokeEPCSGold(UserPRM usr, Guid targetProviderUid)
		{
			using (ObjectContextUnloadType ct = new ObjectContextUnloadType(usr.Context, typeof(ProviderEPCS)))
			{
				ProviderEPCS userPE = new ProviderEPCSFactory(usr.Context).FindFirst("ProviderUid = {0} ", usr.PersonUid);
				ProviderEPCS targetPE = new ProviderEPCSFactory(usr.Context).FindFirst("ProviderUid = {0} ", targetProviderUid);
				return IsProviderEPCSGold(userPE) && IsProviderEPCSGold(targetPE);
			}
		}

		/// <summary>
		/// Checks run in order: a null or inactive directory entry, the Surescripts EPCS flag
		/// (skipped when requireSurescriptsEPCSEnabled is false), a missing or inactive
		/// ProviderEPCS, then the Gold check for this entry's NPI alone, so one provider can be
		/// Gold under one NPI and not another.
		/// </summary>
		public static bool IsEPCSGoldEnabled(ProviderDirectory pd, bool requireSurescriptsEPCSEnabled = true)
		{
			if (pd == null)
			{
				return false;
			}
			if (pd.Inactive)
			{
				return false;
			}
			if (requireSurescriptsEPCSEnabled && !pd.IsEPCSEnabled)
			{
				return false;
			}
			ProviderEPCS pe = new ProviderEPCSFactory(pd.Context).FindObject(pd.ProviderUid);
			if (pe == null)
			{
				return false;
			}
			if (pe.Inactive)
			{
				return false;
			}
			return IsProviderEPCSGold(pe.DigitalSignatureXML, pd.NPI);
		}

		public static bool IsEPCSGoldEnabled(Provider provider, Guid serviceSiteUid, bool requireSurescriptsEPCSEnabled = true)
		{
			// A null directory lookup for the provider and site reaches the overload's null check
			// and yields false.
			return IsEPCSGoldEnabled(ProviderDirectory.GetProviderDirectory(provider, serviceSiteUid), requireSurescriptsEPCSEnabled);
		}

		/// <summary>
		/// NPIs from the XML come first in document order, without empty or missing value
		/// attributes or duplicates; active directory NPIs sorted ascending follow when asked for,
		/// skipping any already present. Example: XML holds 222 then 111 and the directory 111 and
		/// 333, giving [222, 111, 333]. A missing ProviderEPCS only empties the first part.
		/// </summary>
		public static List<string> GetProviderNPIList(Neo.Core.ObjectContext oc, Guid providerUid, bool includeProviderDirectory)
		{
			List<string> npiList = new List<string>();
			ProviderEPCS pe = new ProviderEPCSFactory(oc).FindObject(providerUid);
			if (!string.IsNullOrEmpty(pe?.DigitalSignatureXML))
			{
				foreach (XElement xele in XDocument.Parse(pe.DigitalSignatureXML).XPathSelectElements("/EnableEPCSSignature/EPCSGold/NPIList/NPI"))
				{
					string npi = xele.Attribute("value")?.Value;
					if (!string.IsNullOrEmpty(npi) && !npiList.Contains(npi))
					{
						npiList.Add(npi);
					}
				}
			}
			if (includeProviderDirectory)
			{
				var list = new ProviderDirectoryFactory(oc).Find("ProviderUid = {0} and Inactive = {1}", providerUid, false);
				list.Sort("NPI", SortDirection.Ascending);
				foreach (ProviderDirectory item in list)
				{
					if (!npiList.Contains(item.NPI))
					{
						npiList.Add(item.NPI);
					}
				}
			}
			return npiList;
		}

		public Dictionary<string, string> GetPrescriberStatus(Neo.Core.ObjectContext oc, Guid providerUid, bool includeProviderDirectory = false)
		{
			return GetPrescriberStatus(oc, GetProviderNPIList(oc, providerUid, includeProviderDirectory));
		}

		/// <summary>
		/// Merges the XML NPIs of every active ProviderEPCS into one list without duplicates before
		/// a single status request.
		/// </summary>
		public Dictionary<string, string> GetPrescriberStatus(Neo.Core.ObjectContext oc)
		{
			List<string> npis = new List<string>();
			var epcsList = new ProviderEPCSFactory(oc).Find("Inactive = {0}", false);
			foreach (ProviderEPCS epcs in epcsList)
			{
				List<string> epcsNPIList = GetProviderNPIList(oc, epcs.ProviderUid, false);
				foreach (string epcsNPI in epcsNPIList)
				{
					if (!string.IsNullOrEmpty(epcsNPI) && !npis.Contains(epcsNPI))
					{
						npis.Add(epcsNPI);
					}
				}
			}
			// Directory NPIs are added only when GetOrganization returns "QATest_" followed by the
			// Surescripts eRx service Guid in "N" format (32 digits, no hyphens); otherwise only
			// NPIs already in EPCS XML are queried.
			if (GetOrganization(oc) == "QATest_" + SystemGuid.ListIntegrationPartnerSurescriptseRxServiceUid.ToString("N"))
			{
				var pdList = new ProviderDirectoryFactory(oc).Find("Inactive = {0}", false);
				pdList.Sort("NPI", SortDirection.Ascending);
				foreach (ProviderDirectory pd in pdList)
				{
					if (!npis.Contains(pd.NPI))
					{
						npis.Add(pd.NPI);
					}
				}
			}
			return GetPrescriberStatus(oc, npis);
		}

		/// <summary>
		/// Applies a prescriber status response to the ProviderEPCS record of every
		/// provider whose active ProviderDirectory entries carry the response NPI,
		/// and enables or disables Surescripts EPCS when the EPCS Gold state changes.
		/// </summary>
		/// <param name="oc"></param>
		/// <param name="response"></param>
		public void SetProviderEPCS(Neo.Core.ObjectContext oc, EpcsResponseEpcsResponseBodyWsGetPrescriberStatusResponsePrescriberStatusResponse response)
		{
			// Collects the distinct providers that have active directory entries for the response
			// NPI, leaving out rows whose ProviderUid is Guid.Empty; each provider is then updated
			// on its own.
			List<Guid> providerUIDs = new List<Guid>();
			var pds = new ProviderDirectoryFactory(oc).Find("ProviderUid != {0} and NPI = {1} and Inactive = {2}", Guid.Empty, response.Npi, false);
			foreach (ProviderDirectory pd in pds)
			{
				if (!providerUIDs.Contains(pd.ProviderUid))
				{
					providerUIDs.Add(pd.ProviderUid);
				}
			}
			foreach (Guid pUID in providerUIDs)
			{
				ProviderEPCS pe = new ProviderEPCSFactory(oc).FindObject(pUID);
				// A null pe leaves xDoc null, and a record with empty XML starts from a bare root
				// element, so later XPath calls always have a document.
				XDocument xDoc = pe != null ? XDocument.Parse(string.IsNullOrEmpty(pe.DigitalSignatureXML) ? "<EnableEPCSSignature/>" : pe.DigitalSignatureXML) : null;
				// The prior Gold and ID-proofed states are taken before any edit, so the switch
				// below acts only on transitions.
				bool wasEPCSGold = IsProviderEPCSGold(pe, response.Npi);
				bool wasIDProofed = IsProviderIDProofed(pe, response.Npi);

				// if (pe is not null), DigitalSignatureXML has result
				// if status is not NPINOTFOUND, add result
				if (xDoc?.XPathSelectElement(string.Format("/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{0}']", response.Npi)) != null || response.Status != StatusEnum.NPINOTFOUND)
				{
					#region Build Base
					// This block runs when the NPI already has an entry or the status is not
					// NPINOTFOUND. An NPINOTFOUND for an unknown NPI changes nothing, and with no
					// record it never creates one; otherwise a missing record is created with
					// "n/a" placeholders and the person's names.
					if (pe == null)
					{
						xDoc = XDocument.Parse($"<EnableEPCSSignature/>");
						pe = new ProviderEPCSFactory(oc).CreateObject(pUID);
						pe.AuthenticationUserName = "n/a";
						pe.LastName = pe.Provider.Person.LastName;
						pe.FirstName = pe.Provider.Person.FirstName;
						pe.DEA = "n/a";
						pe.DigitalSignatureXML = xDoc.ToString();
						pe.Inactive = false;
					}
					// EPCSGold, NPIList and the NPI element are created in that order so each
					// later XPath has a parent to add to; PrescriberStatus is then created or
					// overwritten with the enum name.
					if (xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold") == null)
					{
						xDoc.Root.Add(new XElement("EPCSGold"));
					}
					if (xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold/NPIList") == null)
					{
						xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold").Add(new XElement("NPIList"));
					}
					if (xDoc.XPathSelectElement(string.Format("/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{0}']", response.Npi)) == null)
					{
						xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold/NPIList").Add(new XElement("NPI", new XAttribute("value", response.Npi)));
					}

					if (xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{response.Npi}']/PrescriberStatus") == null)
					{
						xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{response.Npi}']").Add(new XElement("PrescriberStatus", response.Status.ToString()));
					}
					if (xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{response.Npi}']/PrescriberStatus").Value != response.Status.ToString())
					{
						xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{response.Npi}']/PrescriberStatus").Value = response.Status.ToString();
					}
					// Every DEA already under this NPI starts in removeDEAs, keyed by its value
					// attribute; a DEA value repeated in the stored XML makes Dictionary.Add
					// throw.
					Dictionary<string, XElement> removeDEAs = new Dictionary<string, XElement>();
					foreach (var ele in xDoc.XPathSelectElements($"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{response.Npi}']/DEA"))
					{
						var dea = ele.Attribute("value")?.Value;
						if (!string.IsNullOrEmpty(dea))
						{
							removeDEAs.Add(dea, ele);
						}
					}
					if (response.PrescriberGrantList != null)
					{
						foreach (var grant in response.PrescriberGrantList)
						{
							if (grant.Npi == response.Npi && grant.SetPrescriberGrantStatusAtOrg != null)
							{
								string dea = grant.SetPrescriberGrantStatusAtOrg.DeaNumber;
								var enumSet = grant.SetPrescriberGrantStatusAtOrg.SetGrantStatus;
								string set = enumSet.ToString();

								// A grant whose DEA is already present updates that element's text
								// and strikes it from removeDEAs. Others are added, or updated if
								// an earlier grant in this response added them. Example: stored X
								// and Y with grants Y and Z update Y, add Z and leave X.
								if (removeDEAs.ContainsKey(dea))
								{
									if (removeDEAs[dea].Value != set)
									{
										removeDEAs[dea].Value = set;
									}
									removeDEAs.Remove(dea);
								}
								else
								{
									if (xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{response.Npi}']/DEA[@value = '{dea}']") == null)
									{
										xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{response.Npi}']").Add(new XElement("DEA", new XAttribute("value", dea), set));
									}
									if (xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{response.Npi}']/DEA[@value = '{dea}']").Value != set)
									{
										xDoc.XPathSelectElement($"/EnableEPCSSignature/EPCSGold/NPIList/NPI[@value = '{response.Npi}']/DEA[@value = '{dea}']").Value = set;
									}
								}
							}
						}
					}
					// Whatever is left had no grant for this NPI in the response, so it is
					// detached from the document.
					foreach (var removeDEA in removeDEAs.Keys)
					{
						removeDEAs[removeDEA].Remove();
					}
					#endregion

					// ENROLLED strips ProviderSignature and VouchSignature elements; with
					// IDPVERIFIED it saves the XML. ENROLLED turns Surescripts EPCS on when not
					// previously Gold. IDPVERIFIED sends a vouch message when not previously
					// ID-proofed, and turns EPCS off when previously Gold.
					switch (response.Status)
					{
						case StatusEnum.IDPVERIFIED:
						case StatusEnum.ENROLLED:
							// Remove Provider and Vouch signature if Enrolled
							if (response.Status == StatusEnum.ENROLLED)
							{
								if (xDoc.XPathSelectElements("/EnableEPCSSignature/ProviderSignature").Count() != 0)
								{
									xDoc.XPathSelectElements("/EnableEPCSSignature/ProviderSignature").Remove();
								}
								if (xDoc.XPathSelectElements("/EnableEPCSSignature/VouchSignature").Count() != 0)
								{
									xDoc.XPathSelectElements("/EnableEPCSSignature/VouchSignature").Remove();
								}
							}
							// The property is reassigned only when the serialized XML differs, so
							// a response that changes nothing leaves the record untouched.
							if (pe.DigitalSignatureXML != xDoc.ToString())
							{
								pe.DigitalSignatureXML = xDoc.ToString();
							}
							if (response.Status == StatusEnum.ENROLLED)
							{
								// The Grant and GrantComplete audit pair is written only when an
								// active directory row for this provider and NPI exists; EPCS is
								// switched on before the lookup either way.
								if (!wasEPCSGold)
								{
									SetSurescriptsEPCS(oc, pUID, response.Npi, true);
									// The true event was missed send audit for Grant + GrantComplete if ProviderDirectory exists
									ProviderDirectory pdReq = new ProviderDirectoryFactory(oc).FindFirst("ProviderUid = {0} AND NPI = {1} AND Inactive = {2}", pUID, response.Npi, false);
									if (pdReq != null)
									{
										AuditEntryEPCSGold(AuditEntryEPCSGold_EnableEPCS_XML(oc, null, pdReq, pe.AuthenticationUserName, "Grant", null, null));
										AuditEntryEPCSGold(AuditEntryEPCSGold_EnableEPCS_XML(oc, null, pdReq, pe.AuthenticationUserName, "GrantComplete", null, null));
									}
								}
							}
							else if (response.Status == StatusEnum.IDPVERIFIED)
							{
								if (pe.DigitalSignatureXML != xDoc.ToString())
								{
									pe.DigitalSignatureXML = xDoc.ToString();
								}
								if (!wasIDProofed)
								{
									// was not ID proofed--send vouch message
									SetVouchMessage(oc, pUID, response.Npi);
								}
								if (wasEPCSGold)
								{
									SetSurescriptsEPCS(oc, pUID, response.Npi, false);
									// The false event was missed send audit for Revoke + RevokeComplete if ProviderDirectory exists
									ProviderDirectory pdReq = new ProviderDirectoryFactory(oc).FindFirst("ProviderUid = {0} AND NPI = {1} AND Inactive = {2}", pUID, response.Npi, false);
									if (pdReq != null)
									{
										AuditEntryEPCSGold(AuditEntryEPCSGold_EnableEPCS_XML(oc, null, pdReq, pe.AuthenticationUserName, "Revoke", null, null));
										AuditEntryEPCSGold(AuditEntryEPCSGold_EnableEPCS_XML(oc, null, pdReq, pe.AuthenticationUserName, "RevokeComplete", null, null));
									}
								}
							}
							break;
						default:
							#region Revoked, New Record
							// Covers every other status, such as a revoked status or NPINOTFOUND
							// for an NPI already recorded: the XML is saved and, if the provider
							// was Gold, EPCS is switched off with a Revoke and RevokeComplete
							// audit pair.
							if (pe.DigitalSignatureXML != xDoc.ToString())
							{
								pe.DigitalSignatureXML = xDoc.ToString();
							}
							if (wasEPCSGold)
							{
								SetSurescriptsEPCS(oc, pUID, response.Npi, false);
								// If revoked and ProviderDirectory exists, generate audit for the false event
								ProviderDirectory pdReq = new ProviderDirectoryFactory(oc).FindFirst("ProviderUid = {0} AND NPI = {1} AND Inactive = {2}", pUID, response.Npi, false);
								if (pdReq != null)
								{
									AuditEntryEPCSGold(AuditEntryEPCSGold_EnableEPCS_XML(oc, null, pdReq, pe.AuthenticationUserName, "Revoke", null, null));
									AuditEntryEPCSGold(AuditEntryEPCSGold_EnableEPCS_XML(oc, null, pdReq, pe.AuthenticationUserName, "RevokeComplete", null, null));
								}
							}
							#endregion
							break;
					}
				}
			}
		}

		/// <summary>
		/// Only active rows for this provider and NPI with IsNewRxEnabled set are changed; other
		/// rows keep their EPCS flag.
		/// </summary>
		public void SetSurescriptsEPCS(Neo.Core.ObjectContext oc, Guid providerUid, string npi, bool epcsEnabled)
		{
			var list = new ProviderDirectoryFactory(oc).Find("ProviderUid = {0} AND NPI = {1} AND Inactive = 0", providerUid, npi);
			foreach (ProviderDirectory pd in list)
			{
				if (pd.IsNewRxEnabled)
				{
					SetSurescriptsEPCS(oc, pd, epcsEnabled);
				}
			}
		}

		public void SetSurescriptsEPCS(Neo.Core.ObjectContext oc, ProviderDirectory pd, bool epcsEnabled)
		{
			try
			{
				// When the flag already matches, no request is sent.
				if (pd.IsEPCSEnabled == epcsEnabled)
				{
					return;
				}
				// The flag is set on pd before the request is generated from pd; if anything below
				// throws, the catch flips it back to its earlier value.
				pd.IsEPCSEnabled = epcsEnabled;
				var tc = new TransmissionConfigurationFactory(pd.Context).FindObject(SystemGuid.TransmissionConfigurationeRxProviderDirectoryUid);
				// The generated request is serialized to text and placed in the contents element,
				// so it travels as escaped text inside the envelope, each call with fresh Guids
				// for the request and its RequestId.
				XDocument protocolSpecificXML = XDocument.Parse(new V6R1eProviderDirectoryCorepointXMLGenerator().GenerateProviderDirectoryRequest("UpdateProviderLocation", pd, Guid.NewGuid()).ToString());
				XDocument corepointRequest = XDocument.Parse("<request/>");
				corepointRequest.Root.Add(new XElement("action", "V6R1.eProviderDirectoryRequest.eRxService"),
				new XElement("RequestId", Guid.NewGuid().ToString()),
				new XElement("contents", protocolSpecificXML.ToString())
				);

				// The reply is only logged alongside the request; its content is not checked, so
				// only an exception undoes the flag change.
				string response = _corepointClientUtil.SendSyncCorepointMessage(_serverContext, "eRxProviderDirectory", corepointRequest.ToString());
				LogCorepointSync(_serverContext, "eRxProviderDirectory", "UpdateProviderLocation", corepointRequest.ToString(), response);
			}
			catch
			{
				pd.IsEPCSEnabled = !pd.IsEPCSEnabled;
			}
		}
	}
}

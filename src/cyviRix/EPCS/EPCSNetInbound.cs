/*
 * Audits one outbound prescription transmission. It reads the transmitted XML, rebuilds the fields
 * the prescriber signed, checks the attached digital signature, and writes one audit record
 * through a synchronous remote call. ExtractData fills the instance fields from one of three
 * sources: stored request data, the transmitted MedicationSIG and ProviderDirectory attributes for
 * a new prescription, or the namespaced MessageXML of a refill accept. VerifySignature checks the
 * RSA signature over the digest, then recomputes the digest from those fields in a fixed order.
 * AuditEntry, AuditEntryEPCS and AuditMedicationXML serialize the same fields into the audit
 * request, and failures in writing the audit surface as EPCSNetAuditException.
 */
using cyviRix.Framework.Interfaces;
using cyviRix.Framework.Xml;
using cyviRix.FrameworkBO.Util;
using cyviRix.Prm.BusinessObject;
using Neo.Core;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace cyviRix.EPCS
{
  /// <summary>
  /// Each instance lives for exactly one audit: all work runs in the private constructor, and the
  /// fields are filled once by ExtractData and then only read.
  /// </summary>
  public class EPCSNetInbound
  {
    /// <summary>
    /// True when the transmitted XML holds eRxOutbound/MessageERxRefillRequest. It selects the
    /// refill branch of ExtractData when no stored request data exists, and it becomes "1" in the
    /// eRxRefillAccept audit element.
    /// </summary>
    private bool _IsRefillAccept = false;
    
    /// <summary>
    /// Constructing the object is the whole operation, and the instance is discarded. Only
    /// SuccessfulNull == true counts as a successful send; null and false both lead to a
    /// FailResponse entry. Exceptions raised while writing the audit itself are not caught here and
    /// reach the caller.
    /// </summary>
    public static void Audit(IDBContext dbContext, string TransmitXML, string SendResponse, bool? SuccessfulNull)
    {
      new EPCSNetInbound(dbContext, TransmitXML, SendResponse, SuccessfulNull);
    }
    /// <summary>
    /// All extracted fields start empty, so a value that is never found appears as an empty audit
    /// element and adds nothing to the recomputed digest.
    /// </summary>
    private string _CustomerNumber = string.Empty;
    private string _SigningInstance = string.Empty;
    private string _SignerUserName = string.Empty;
    /// <summary>
    /// Digest, signature and certificate are kept exactly as they appear in the XML, as base64
    /// text, and are decoded only inside VerifySignature.
    /// </summary>
    private string _Digest = string.Empty;
    private string _Signature = string.Empty;
    private string _PublicKey = string.Empty;
    private string _ControlledScheduleTag = string.Empty;
    /// <summary>
    /// Left empty when the medication has no controlled schedule tag, which makes the constructor
    /// skip auditing entirely.
    /// </summary>
    private string _DEASchedule = string.Empty;
    private string _RelVisitMedicationUid = string.Empty;
    private string _PatientUid = string.Empty;
    private string _ProviderUid = string.Empty;
    private string _PrescriberSPI = string.Empty;
    private string _PharmacyNCPDP = string.Empty;
    private string _PharmacyName = string.Empty;
    private string _PrescriberDEA = string.Empty;
    private string _PrescriberSSN = string.Empty;
    private string _PrescriberLastName = string.Empty;
    private string _PrescriberFirstName = string.Empty;
    private string _PrescriberAddress1 = string.Empty;
    private string _PrescriberAddress2 = string.Empty;
    private string _PrescriberCity = string.Empty;
    private string _PrescriberState = string.Empty;
    private string _PrescriberZip = string.Empty;
    private string _PatientLastName = string.Empty;
    private string _PatientFirstName = string.Empty;
    private string _PatientAddress1 = string.Empty;
    private string _PatientAddress2 = string.Empty;
    private string _PatientCity = string.Empty;
    private string _PatientState = string.Empty;
    private string _PatientZip = string.Empty;
    private string _MedicationName = string.Empty;
    private string _MedicationStrength = string.Empty;
    private string _MedicationQuantity = string.Empty;
    private string _MedicationDirection = string.Empty;
    private string _MedicationWrittenDate = string.Empty;
    private string _MedicationEarliestFillDate = string.Empty;
    private string _MedicationRefillQualifier = string.Empty;
    /// <summary>
    /// The only field that can become null: the stored-data branch defaults it to null. Null then
    /// appends nothing to the digest input and produces an empty audit element.
    /// </summary>
    private string _MedicationRefillQuantity = string.Empty;
    private string _MedicationFillInstructions = string.Empty;
    private string _MedicationNDC = string.Empty;
    private string _MedicationMEDID = string.Empty;

    /// <summary>
    /// Extraction must run first, because the schedule gate and every later audit field depend on
    /// it. The send result is checked before the signature, so a failed send is recorded without
    /// any verification.
    /// </summary>
    private EPCSNetInbound(IDBContext dbContext, string TransmitXML, string SendResponse, bool? SuccessfulNull)
    {
      try
      {
        ExtractData(TransmitXML, dbContext);

        // A missing MedicationSIG, a missing tag, or a tag that ScheduleTag2Code maps to empty all
        // end here, with no audit written.
        if (string.IsNullOrEmpty(_DEASchedule))
          return;

        if (SuccessfulNull != true)
        {
          AuditEntry(dbContext, AuditLabel, EPCSNet.AuditSubTypeEnum.FailResponse.ToString(), string.Empty, SendResponse);
          return;
        }

        // VerifySignature also returns false when the digest, certificate or signature is absent,
        // so an unsigned transmission is recorded as a signature failure.
        if (VerifySignature())
          AuditEntry(dbContext, AuditLabel, EPCSNet.AuditSubTypeEnum.Response.ToString(), string.Empty, SendResponse);
        else
          AuditEntry(dbContext, AuditLabel, EPCSNet.AuditSubTypeEnum.FailResponse.ToString(), "Digital Signature does not verify for transmitted data", SendResponse);
      }
      catch(Exception ex)
      {
        // Any exception from parsing, lookup or verification lands here. The audit is still
        // written with whatever fields were filled before the throw, and this path does not check
        // the schedule gate. A parse failure of TransmitXML is therefore audited with all fields
        // empty.
        AuditEntry(dbContext, AuditLabel, EPCSNet.AuditSubTypeEnum.FailResponse.ToString(), "Exception in verifying transmission: " + ex.Message, SendResponse);
      }
    }

    /// <summary>
    /// Fills every field used for hashing and auditing. Stored request data takes priority. Without
    /// it, a new prescription is read from the transmitted attributes and a refill accept from the
    /// embedded MessageXML. Each branch returns before the next one can run.
    /// </summary>
    private void ExtractData(string TransmitXML, IDBContext dbContext)
    {
      //load and validate xml
      XDocument wXML = XDocument.Parse(TransmitXML);
      // Only the presence of the element matters here; its content is read later in the refill
      // branch.
      _IsRefillAccept = wXML.XPathSelectElement("//eRxOutbound/MessageERxRefillRequest") != null;

      // XPath returns the first match in document order, so the first
      // RelVisitMedication/MedicationSIG anywhere in the document is used.
      XElement xMedicationSIG = wXML.XPathSelectElement("//RelVisitMedication/MedicationSIG") ?? wXML.XPathSelectElement("//eRxOutbound/MessageERxRefillRequest/RelVisitMedication/MedicationSIG");

      if (xMedicationSIG == null) return;

      _ControlledScheduleTag = xMedicationSIG.GetAttributeValue<string>("ControlledScheduleTag", string.Empty);

      // Returning here leaves _DEASchedule empty, which the constructor treats as "do not audit".
      if (string.IsNullOrEmpty(_ControlledScheduleTag)) return;

      _DEASchedule = MedicationSIG.ScheduleTag2Code(_ControlledScheduleTag);

      // The ProviderDirectory is looked up in three places, in this order: under MedicationSIG,
      // under a change request, then under a refill request. The first one found supplies SPI, DEA
      // and SSN in the branches below.
      XElement xProviderDir = wXML.XPathSelectElement("//RelVisitMedication/MedicationSIG/ProviderDirectory") ?? wXML.XPathSelectElement("//MessageERxChangeRequest/ProviderDirectory") ?? wXML.XPathSelectElement("//eRxOutbound/MessageERxRefillRequest/ProviderDirectory");
      XElement xeRxOutbound = wXML.XPathSelectElement("//eRxOutbound");
      XElement xRelVisitMedication = wXML.XPathSelectElement("//RelVisitMedication");
      XElement xPharmacy = wXML.XPathSelectElement("//Pharmacy");
      XElement xProvider = wXML.XPathSelectElement("//Provider");
      XElement xPatient = wXML.XPathSelectElement("//Patient");

      // Customer number, signing instance and signer name go into the audit only; they are not
      // part of the signed data.
      _CustomerNumber = xRelVisitMedication.GetAttributeValue<string>("CustomerNumber", string.Empty);
      _SigningInstance = xRelVisitMedication.GetAttributeValue<string>("SigningInstance", string.Empty);
      _SignerUserName = xRelVisitMedication.GetAttributeValue<string>("SignerUserName", string.Empty);
      // When an eRxOutbound wrapper exists, the signature material is read from it. Otherwise it
      // is read from RelVisitMedication itself.
      if (xeRxOutbound != null)
      {
        _Digest = xeRxOutbound.GetAttributeValue<string>("DigitalSignatureDigestValue", string.Empty);
        _Signature = xeRxOutbound.GetAttributeValue<string>("DigitalSignatureSignatureValue", string.Empty);
        _PublicKey = xeRxOutbound.GetAttributeValue<string>("DigitalSignatureX509Data", string.Empty);
      }
      else
      {
        _Digest = xRelVisitMedication.GetAttributeValue<string>("DigitalSignatureDigestValue", string.Empty);
        _Signature = xRelVisitMedication.GetAttributeValue<string>("DigitalSignatureSignatureValue", string.Empty);
        _PublicKey = xRelVisitMedication.GetAttributeValue<string>("DigitalSignatureX509Data", string.Empty);
      }
      // Pharmacy and person identifiers are recorded in the audit but never hashed.
      _PharmacyNCPDP = xPharmacy.GetAttributeValue<string>("PharmacyID", string.Empty);
      _PharmacyName = xPharmacy.GetAttributeValue<string>("Name", string.Empty);
      _RelVisitMedicationUid = xRelVisitMedication.GetAttributeValue<string>("RelVisitMedicationUid", string.Empty);
      _ProviderUid = xProvider.GetAttributeValue<string>("PersonUid", string.Empty);
      _PatientUid = xPatient.GetAttributeValue<string>("PersonUid", string.Empty);

      //get the eRx request.  this is the SigningHash data
      RelVisitMedication tRelVisitMedication = null;
      Guid tRelVisitMedicationUid;
      // The stored request is looked up only when the uid is present and parses as a Guid;
      // otherwise extraction falls through to the transmitted XML.
      if(!string.IsNullOrEmpty(_RelVisitMedicationUid) && Guid.TryParse(_RelVisitMedicationUid, out tRelVisitMedicationUid))
      {
        using(ObjectContext wObjectContext = dbContext.GetObjectContext("EPCsNetInbound.ExtractData", true))
        {
          tRelVisitMedication = new RelVisitMedicationFactory(wObjectContext).FindObject(tRelVisitMedicationUid);
        }
      }

      // Stored MedicationDataValue XML, when present, supplies the signed fields for both new
      // prescriptions and refills, and the method returns afterwards.
      if (!string.IsNullOrEmpty(tRelVisitMedication?.eRxRequest?.MedicationDataValue))
      {
        // Each element below is found by a descendant search, so the first matching element
        // anywhere in the stored XML wins.
        XDocument tMedicationDataXML = XDocument.Parse(tRelVisitMedication.eRxRequest.MedicationDataValue);

        // SPI always comes from the transmitted ProviderDirectory, even in this branch, because
        // the stored data is not queried for it.
        _PrescriberSPI = xProviderDir.GetAttributeValue<string>("SPI", string.Empty);
        _PrescriberDEA = tMedicationDataXML.GetElementValue<string>("//PrescriberDEANumber", string.Empty);
        _PrescriberSSN = tMedicationDataXML.GetElementValue<string>("//PrescriberSocialSecurity", string.Empty);
        _PrescriberLastName = tMedicationDataXML.GetElementValue<string>("//PrescriberLastName", string.Empty);
        _PrescriberFirstName = tMedicationDataXML.GetElementValue<string>("//PrescriberFirstName", string.Empty);
        _PrescriberAddress1 = tMedicationDataXML.GetElementValue<string>("//PrescriberAddressLine1", string.Empty);
        _PrescriberAddress2 = tMedicationDataXML.GetElementValue<string>("//PrescriberAddressLine2", string.Empty);
        _PrescriberCity = tMedicationDataXML.GetElementValue<string>("//PrescriberCity", string.Empty);
        _PrescriberState = tMedicationDataXML.GetElementValue<string>("//PrescriberState", string.Empty);
        _PrescriberZip = tMedicationDataXML.GetElementValue<string>("//PrescriberZipCode", string.Empty);

        _PatientLastName = tMedicationDataXML.GetElementValue<string>("//PatientLastName", string.Empty);
        _PatientFirstName = tMedicationDataXML.GetElementValue<string>("//PatientFirstName", string.Empty);
        _PatientAddress1 = tMedicationDataXML.GetElementValue<string>("//PatientAddressLine1", string.Empty);
        _PatientAddress2 = tMedicationDataXML.GetElementValue<string>("//PatientAddressLine2", string.Empty);
        _PatientCity = tMedicationDataXML.GetElementValue<string>("//PatientCity", string.Empty);
        _PatientState = tMedicationDataXML.GetElementValue<string>("//PatientState", string.Empty);
        _PatientZip = tMedicationDataXML.GetElementValue<string>("//PatientZipCode", string.Empty);

        _MedicationName = tMedicationDataXML.GetElementValue<string>("//DrugDescription", string.Empty);
        _MedicationStrength = tMedicationDataXML.GetElementValue<string>("//DrugStrength", string.Empty);
        _MedicationQuantity = tMedicationDataXML.GetElementValue<string>("//Quantity", string.Empty);
        _MedicationDirection = tMedicationDataXML.GetElementValue<string>("//Directions", string.Empty);
        _MedicationWrittenDate = tMedicationDataXML.GetElementValue<string>("//WrittenDate", string.Empty);
        _MedicationEarliestFillDate = tMedicationDataXML.GetElementValue<string>("//EffectiveDate", string.Empty);
        _MedicationRefillQualifier = tMedicationDataXML.GetElementValue<string>("//RefillQualifier", string.Empty);
        // Defaults to null rather than empty. Both end up contributing nothing to the digest
        // input.
        _MedicationRefillQuantity = tMedicationDataXML.GetElementValue<string>("//RefillQuantity", null);
        _MedicationFillInstructions = tMedicationDataXML.GetElementValue<string>("//PharmacyNotes", string.Empty);
        
        // NDC and FDB_MEDID come from the transmitted MedicationSIG in every branch; they are
        // audited but not hashed.
        _MedicationNDC = xMedicationSIG.GetAttributeValue<string>("NDC", string.Empty);
        _MedicationMEDID = xMedicationSIG.GetAttributeValue<string>("FDB_MEDID", string.Empty);
        return;
      }

      //not a refill, new prescription
      if (!_IsRefillAccept)
      {
        // Quantity, directions and the fill comment of a new prescription come from the first
        // SIGDetail under MedicationSIG.
        XElement xSIGDetail = wXML.XPathSelectElement("//RelVisitMedication/MedicationSIG/SIGDetail");

        _PrescriberSPI = xProviderDir.GetAttributeValue<string>("SPI", string.Empty);
        _PrescriberDEA = xProviderDir.GetAttributeValue<string>("DEANumber", string.Empty);
        // The SSN keeps digits only, for example "123-45-6789" becomes "123456789".
        _PrescriberSSN = StripDashes(xProviderDir.GetAttributeValue<string>("SocialSecurity", string.Empty));
        _PrescriberLastName = xProviderDir.GetAttributeValue<string>("LastName", string.Empty);
        _PrescriberFirstName = xProviderDir.GetAttributeValue<string>("FirstName", string.Empty);
        _PrescriberAddress1 = xProviderDir.GetAttributeValue<string>("Address1", string.Empty);
        _PrescriberAddress2 = xProviderDir.GetAttributeValue<string>("Address2", string.Empty);
        _PrescriberCity = xProviderDir.GetAttributeValue<string>("City", string.Empty);
        _PrescriberState = xProviderDir.GetAttributeValue<string>("State", string.Empty);
        // For zip codes only dashes are removed: "12345-6789" becomes "123456789", while spaces or
        // other characters are kept.
        _PrescriberZip = xProviderDir.GetAttributeValue<string>("Zip", string.Empty)?.Replace("-", "");

        _PatientLastName = xPatient.GetAttributeValue<string>("LastName", string.Empty);
        _PatientFirstName = xPatient.GetAttributeValue<string>("FirstName", string.Empty);
        _PatientAddress1 = xPatient.GetAttributeValue<string>("Address1", string.Empty);
        _PatientAddress2 = xPatient.GetAttributeValue<string>("Address2", string.Empty);
        _PatientCity = xPatient.GetAttributeValue<string>("City", string.Empty);
        _PatientState = xPatient.GetAttributeValue<string>("State", string.Empty);
        _PatientZip = xPatient.GetAttributeValue<string>("Zip", string.Empty)?.Replace("-", "");

        _MedicationName = xMedicationSIG.GetAttributeValue<string>("Name", string.Empty);
        _MedicationStrength = xMedicationSIG.GetAttributeValue<string>("Strength", string.Empty);
        _MedicationQuantity = xSIGDetail.GetAttributeValue<string>("Quantity", string.Empty);
        _MedicationDirection = xSIGDetail.GetAttributeValue<string>("Direction", string.Empty);
        _MedicationWrittenDate = xMedicationSIG.GetAttributeValue<string>("WrittenDate", string.Empty);
        _MedicationEarliestFillDate = xMedicationSIG.GetAttributeValue<string>("EarliestFillDate", string.Empty);
        // The qualifier is "R" for a new prescription and "A" for a refill accept. Because it is a
        // constant, it must match the one the signer hashed.
        _MedicationRefillQualifier = "R";
        _MedicationRefillQuantity = xMedicationSIG.GetAttributeValue<string>("RefillQuantity", string.Empty);
        _MedicationFillInstructions = xSIGDetail.GetAttributeValue<string>("Comment", string.Empty);

        _MedicationNDC = xMedicationSIG.GetAttributeValue<string>("NDC", string.Empty);
        _MedicationMEDID = xMedicationSIG.GetAttributeValue<string>("FDB_MEDID", string.Empty);
        return;
      }

      //is a refill accept, extract data from MessageXML
      XDocument tRefillMessageXML = XDocument.Parse(wXML.XPathSelectElement("//eRxOutbound/MessageERxRefillRequest").GetAttributeValue<string>("MessageXML", string.Empty));
      XmlNamespaceManager tNSManager = tRefillMessageXML.GetDefaultNamespaceManager("x");

      // In a refill accept, SPI, DEA and SSN come from the transmitted ProviderDirectory. Names
      // and addresses come from the refill message.
      _PrescriberSPI = xProviderDir.GetAttributeValue<string>("SPI", string.Empty);
      _PrescriberDEA = xProviderDir.GetAttributeValue<string>("DEANumber", string.Empty);
      _PrescriberSSN = StripDashes(xProviderDir.GetAttributeValue<string>("SocialSecurity", string.Empty));
      _PrescriberLastName = tRefillMessageXML.GetElementValue<string>("//x:Prescriber/x:Name/x:LastName", tNSManager, string.Empty);
      _PrescriberFirstName = tRefillMessageXML.GetElementValue<string>("//x:Prescriber/x:Name/x:FirstName", tNSManager, string.Empty);
      _PrescriberAddress1 = tRefillMessageXML.GetElementValue<string>("//x:Prescriber/x:Address/x:AddressLine1", tNSManager, string.Empty);
      _PrescriberAddress2 = tRefillMessageXML.GetElementValue<string>("//x:Prescriber/x:Address/x:AddressLine2", tNSManager, string.Empty);
      _PrescriberCity = tRefillMessageXML.GetElementValue<string>("//x:Prescriber/x:Address/x:City", tNSManager, string.Empty);
      _PrescriberState = tRefillMessageXML.GetElementValue<string>("//x:Prescriber/x:Address/x:State", tNSManager, string.Empty);
      // The zip code is taken as written in the refill message, without removing dashes.
      _PrescriberZip = tRefillMessageXML.GetElementValue<string>("//x:Prescriber/x:Address/x:ZipCode", tNSManager, string.Empty);

      _PatientLastName = tRefillMessageXML.GetElementValue<string>("//x:Patient/x:Name/x:LastName", tNSManager, string.Empty);
      _PatientFirstName = tRefillMessageXML.GetElementValue<string>("//x:Patient/x:Name/x:FirstName", tNSManager, string.Empty);
      _PatientAddress1 = tRefillMessageXML.GetElementValue<string>("//x:Patient/x:Address/x:AddressLine1", tNSManager, string.Empty);
      _PatientAddress2 = tRefillMessageXML.GetElementValue<string>("//x:Patient/x:Address/x:AddressLine2", tNSManager, string.Empty);
      _PatientCity = tRefillMessageXML.GetElementValue<string>("//x:Patient/x:Address/x:City", tNSManager, string.Empty);
      _PatientState = tRefillMessageXML.GetElementValue<string>("//x:Patient/x:Address/x:State", tNSManager, string.Empty);
      _PatientZip = tRefillMessageXML.GetElementValue<string>("//x:Patient/x:Address/x:ZipCode", tNSManager, string.Empty);

      _MedicationName = tRefillMessageXML.GetElementValue<string>("//x:MedicationPrescribed/x:DrugDescription", tNSManager, string.Empty);
      _MedicationStrength = tRefillMessageXML.GetElementValue<string>("//x:MedicationPrescribed/x:DrugCoded/x:Strength", tNSManager, string.Empty);
      _MedicationQuantity = tRefillMessageXML.GetElementValue<string>("//x:MedicationPrescribed/x:Quantity/x:Value", tNSManager, string.Empty);
      _MedicationDirection = tRefillMessageXML.GetElementValue<string>("//x:MedicationPrescribed/x:Directions", tNSManager, string.Empty);
      // Written and earliest-fill dates always come from the transmitted MedicationSIG, never from
      // the refill message.
      _MedicationWrittenDate = xMedicationSIG.GetAttributeValue<string>("WrittenDate", string.Empty);
      _MedicationEarliestFillDate = xMedicationSIG.GetAttributeValue<string>("EarliestFillDate", string.Empty);
      _MedicationRefillQualifier = "A";
      // The refill quantity is the stored value plus one: "2" becomes "3". A missing attribute
      // gives an empty string, which Convert.ToInt16 rejects with a FormatException, and the
      // constructor then audits it as a failure. Values beyond the Int16 range throw an
      // OverflowException.
      _MedicationRefillQuantity = (Convert.ToInt16(xMedicationSIG.GetAttributeValue<string>("RefillQuantity", string.Empty)) + 1).ToString();
      _MedicationFillInstructions = tRefillMessageXML.GetElementValue<string>("//x:MedicationPrescribed/x:Note", tNSManager, string.Empty);

      _MedicationNDC = xMedicationSIG.GetAttributeValue<string>("NDC", string.Empty);
      _MedicationMEDID = xMedicationSIG.GetAttributeValue<string>("FDB_MEDID", string.Empty);
    }

    /// <summary>
    /// Passes only when two checks succeed. First, the certificate's RSA key must verify the
    /// signature over the transmitted digest. Second, a digest recomputed from the extracted fields
    /// must equal that same digest text.
    /// </summary>
    private bool VerifySignature()
    {
      if (string.IsNullOrEmpty(_Digest) && string.IsNullOrEmpty(_PublicKey) && string.IsNullOrEmpty(_Signature))
        return false;

      // If any one of the three values is missing, verification returns false.
      if (string.IsNullOrEmpty(_Digest) || string.IsNullOrEmpty(_PublicKey) || string.IsNullOrEmpty(_Signature))
        return false;

      // _PublicKey is base64 of the certificate bytes. Malformed base64 or certificate data
      // throws, and the constructor records the exception.
      X509Certificate2 publicKey = new X509Certificate2(Convert.FromBase64String(_PublicKey));

      // Only a key exposed as RSACryptoServiceProvider can be checked; any other key type counts
      // as a failed verification.
      RSACryptoServiceProvider tPublicKey = publicKey.PublicKey.Key as RSACryptoServiceProvider;
      if (tPublicKey == null)
        return false;

      // The decoded digest is passed as a precomputed SHA1 hash, so the signature is checked
      // against the digest itself and the data is not hashed again here.
      if (!tPublicKey.VerifyHash(Convert.FromBase64String(_Digest), CryptoConfig.MapNameToOID("SHA1"), Convert.FromBase64String(_Signature)))
        return false;

      // The fields are concatenated in a fixed order with no separators, and this order must match
      // the one the signer used. SPI, pharmacy, NDC, MEDID and the uids are not part of the signed
      // data.
      StringBuilder SigningHashValue = new StringBuilder();
      SigningHashValue.Append(_PrescriberDEA);
      SigningHashValue.Append(_PrescriberSSN);
      SigningHashValue.Append(_PrescriberLastName);
      SigningHashValue.Append(_PrescriberFirstName);
      SigningHashValue.Append(_PrescriberAddress1);
      SigningHashValue.Append(_PrescriberAddress2);
      SigningHashValue.Append(_PrescriberCity);
      SigningHashValue.Append(_PrescriberState);
      SigningHashValue.Append(_PrescriberZip);
      SigningHashValue.Append(_PatientLastName);
      SigningHashValue.Append(_PatientFirstName);
      SigningHashValue.Append(_PatientAddress1);
      SigningHashValue.Append(_PatientAddress2);
      SigningHashValue.Append(_PatientCity);
      SigningHashValue.Append(_PatientState);
      SigningHashValue.Append(_PatientZip);
      SigningHashValue.Append(_MedicationName);
      SigningHashValue.Append(_MedicationStrength);
      SigningHashValue.Append(_MedicationQuantity);
      SigningHashValue.Append(_MedicationDirection);
      SigningHashValue.Append(_MedicationWrittenDate);
      SigningHashValue.Append(_MedicationEarliestFillDate);
      SigningHashValue.Append(_MedicationRefillQualifier);
      SigningHashValue.Append(_MedicationRefillQuantity);
      SigningHashValue.Append(_MedicationFillInstructions);

      //hash value of the message must match the signed digest
      return HashValue(SigningHashValue.ToString()) == _Digest;
    }

    /// <summary>
    /// Passed as AuditType to every AuditEntry call from the constructor.
    /// </summary>
    private string AuditLabel => "Medication";

    /// <summary>
    /// Wraps the EPCS audit document in a RecordAudit request with a fresh RequestId and sends it
    /// synchronously to the eRxAuditRecord endpoint. Any response whose status is not exactly
    /// "success", including a missing status, counts as a failure.
    /// </summary>
    protected void AuditEntry(IDBContext dbContext, string AuditType, string AuditSubType, string AuditDetails, string TransmitStatus)
    {
      try
      {
        XDocument RequestXML = XDocument.Parse("<request/>");
        RequestXML.Root.Add(new XElement("action", "RecordAudit"));
        RequestXML.Root.Add(new XElement("RequestId", Guid.NewGuid().ToString()));
        // The audit document is added as text, so it travels escaped inside contents rather than
        // as nested elements.
        RequestXML.Root.Add(new XElement("contents", AuditEntryEPCS(AuditType, AuditSubType, AuditDetails, TransmitStatus).ToString()));

        XDocument ResponseXML = XDocument.Parse(CorepointUtil.CallCorepointSync(dbContext, "eRxAuditRecord", RequestXML.ToString()));

        // The thrown message joins the response contents and error text, so the receiver's
        // explanation is kept in the exception.
        if (ResponseXML.GetElementValue<string>("//response/status", string.Empty) != "success")
          throw new EPCSNetSignatureException("Error in writing to EPCS Audit log.  " + ResponseXML.GetElementValue<string>("//response/contents", string.Empty) + " : " + ResponseXML.GetElementValue<string>("//response/error", string.Empty));
      }
      catch (Exception ex)
      {
        // Every failure, including the status check above, is rethrown as EPCSNetAuditException
        // carrying only the original message.
        throw new EPCSNetAuditException(ex.Message);
      }
    }

    /// <summary>
    /// Builds a results root with a single eRxAudit element. AuditType is always the literal
    /// "Medication". UserName, Domain and Workstation describe the process running this code, not
    /// the prescriber. The EPCS block is embedded once more as serialized text.
    /// </summary>
    private XDocument AuditEntryEPCS(string AuditType, string AuditSubType, string AuditDetails, string TransmitStatus)
    {
      // The time is taken once in UTC and formatted with the current culture's short date and time
      // patterns.
      DateTime now = DateTime.UtcNow;

      XDocument ret = XDocument.Parse("<results/>");
      XDocument auditdata = XDocument.Parse("<EPCS/>");
      auditdata.Root.Add(new XElement("Details", AuditDetails));
      auditdata.Root.Add(new XElement("TransmitStatus", TransmitStatus));
      auditdata.Root.Add(new XElement("PinType", ""));
      // PinType and AuthenticationUserName are always written empty.
      auditdata.Root.Add(new XElement("Provider", new XElement("ProviderUid", _ProviderUid), new XElement("LastName", _PrescriberLastName), new XElement("FirstName", _PrescriberFirstName), new XElement("AuthenticationUserName", ""), new XElement("DEA", _PrescriberDEA)));
      auditdata.Root.Add(AuditMedicationXML());

      ret.Root.Add(new XElement("eRxAudit",
          new XElement("AuditType", "Medication"),
          new XElement("AuditSubType", AuditSubType),
          new XElement("UserName", Environment.UserName),
          new XElement("Domain", Environment.UserDomainName),
          new XElement("Workstation", Environment.MachineName),
          new XElement("SignerUserName", _SignerUserName),
          new XElement("ProviderUid", _ProviderUid),
          new XElement("PatientUid", _PatientUid),
          new XElement("RelVisitMedicationUid", _RelVisitMedicationUid),
          new XElement("FDB_MEDID", _MedicationMEDID),
          new XElement("NDC", _MedicationNDC),
          new XElement("CustomerNumber", _CustomerNumber),
          new XElement("SigningInstance", _SigningInstance),
          new XElement("ReportedDateTime", now.ToShortDateString() + " " + now.ToShortTimeString()),
          new XElement("AuditData", auditdata.ToString())));
      return ret;
    }

    /// <summary>
    /// Records every extracted field, including SSN, digest, signature and certificate, so the
    /// audit shows exactly what was verified. eRxRefillAccept is "1" or "0".
    /// </summary>
    private XElement AuditMedicationXML()
    {
      return new XElement("Medication",
                          new XElement("RelVisitMedicationUid", _RelVisitMedicationUid),
                          new XElement("eRxRefillAccept", _IsRefillAccept ? "1" : "0"),
                          new XElement("ControlledScheduleTag", _ControlledScheduleTag),
                          new XElement("DEASchedule", _DEASchedule),
                          new XElement("PrescriberSPI", _PrescriberSPI),
                          new XElement("PrescriberDEA", _PrescriberDEA),
                          new XElement("PrescriberSSN", _PrescriberSSN),
                          new XElement("PrescriberLastName", _PrescriberLastName),
                          new XElement("PrescriberFirstName", _PrescriberFirstName),
                          new XElement("PrescriberAddress1", _PrescriberAddress1),
                          new XElement("PrescriberAddress2", _PrescriberAddress2),
                          new XElement("PrescriberCity", _PrescriberCity),
                          new XElement("PrescriberState", _PrescriberState),
                          new XElement("PrescriberZip", _PrescriberZip),
                          new XElement("PatientLastName", _PatientLastName),
                          new XElement("PatientFirstName", _PatientFirstName),
                          new XElement("PatientAddress1", _PatientAddress1),
                          new XElement("PatientAddress2", _PatientAddress2),
                          new XElement("PatientCity", _PatientCity),
                          new XElement("PatientState", _PatientState),
                          new XElement("PatientZip", _PatientZip),
                          new XElement("Name", _MedicationName),
                          new XElement("Strength", _MedicationStrength),
                          new XElement("Quantity", _MedicationQuantity),
                          new XElement("Directions", _MedicationDirection),
                          new XElement("WrittenDate", _MedicationWrittenDate),
                          new XElement("EarliestFillDate", _MedicationEarliestFillDate),
                          new XElement("RefillQualifier", _MedicationRefillQualifier),
                          new XElement("RefillQuantity", _MedicationRefillQuantity),
                          new XElement("FillInstructions", _MedicationFillInstructions),
                          new XElement("NCPDP", _PharmacyNCPDP),
                          new XElement("PharmacyName", _PharmacyName),
                          new XElement("Digest", _Digest),
                          new XElement("Signature", _Signature),
                          new XElement("PublicKey", _PublicKey)
                          );
    }

    /// <summary>
    /// Computes SHA1 over the ASCII bytes of the input and returns the base64 result, which is
    /// compared to _Digest as a string. Encoding.ASCII turns characters outside ASCII into '?', so
    /// "José" is hashed as "Jos?".
    /// </summary>
    private static string HashValue(string dataValue)
    {
      using(SHA1Managed SHA1 = new SHA1Managed())
      {
        return Convert.ToBase64String(SHA1.ComputeHash(Encoding.ASCII.GetBytes(dataValue)));
      }
    }

    /// <summary>
    /// Despite its name, this removes every character that is not a digit, not just dashes. Null or
    /// empty input is returned unchanged.
    /// </summary>
    private static string StripDashes(string s)
    {
      if (string.IsNullOrEmpty(s)) return s;

      return Regex.Replace(s, "[^0-9]", "");
    }
  }
}

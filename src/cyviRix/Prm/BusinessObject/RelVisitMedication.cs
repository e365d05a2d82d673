/*
 * Maps a medication of a visit with its pharmacy, status and signature, plus the related Visit,
 * MedicationSIG, Pharmacy and refill request messages. The eRxRequest payload is kept as XML. It
 * is parsed on first get, cached in erxRequest, and written back in OnSaving. The factory answers
 * LoadRelVisitMedicationEPCSGold in code by filtering on four EPCS Gold status uids.
 * isQuantityNumeric checks quantity text.
 */
using System;
using System.Globalization;
using Neo.Core;
using Neo.Core.Qualifiers;
using cyviRix.Prm.BusinessObject.NonEntityObjects;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A medication prescribed in a visit: the e-prescribing order, its status and its signature.
    /// </summary>
    public class RelVisitMedication : EntityObject
    {
        public RelVisitMedication() : base("RelVisitMedication", "RelVisitMedicationUid")
        {
        }

        public Guid RelVisitMedicationUid
        {
            get { return GetValue<Guid>("RelVisitMedicationUid"); }
            set { SetValue("RelVisitMedicationUid", value); }
        }

        public Guid VisitUid
        {
            get { return GetValue<Guid>("VisitUid"); }
            set { SetValue("VisitUid", value); }
        }

        public Guid MedicationSIGUid
        {
            get { return GetValue<Guid>("MedicationSIGUid"); }
            set { SetValue("MedicationSIGUid", value); }
        }

        public Guid PharmacyUid
        {
            get { return GetValue<Guid>("PharmacyUid"); }
            set { SetValue("PharmacyUid", value); }
        }

        public string DigitalSignatureXML
        {
            get { return GetValue<string>("DigitalSignatureXML"); }
            set { SetValue("DigitalSignatureXML", value); }
        }

        public bool eRxRefillAccept
        {
            get { return GetValue<bool>("eRxRefillAccept"); }
            set { SetValue("eRxRefillAccept", value); }
        }

        public bool Prescribed
        {
            get { return GetValue<bool>("Prescribed"); }
            set { SetValue("Prescribed", value); }
        }

        public bool IsDelete
        {
            get { return GetValue<bool>("IsDelete"); }
            set { SetValue("IsDelete", value); }
        }

        /// <summary>
        /// Holds a status uid such as those in SystemGuid, separate from the Status enum column
        /// below.
        /// </summary>
        public Guid eRxStatusUid
        {
            get { return GetValue<Guid>("eRxStatusUid"); }
            set { SetValue("eRxStatusUid", value); }
        }

        public Statuss Status
        {
            get { return GetValue<Statuss>("Status"); }
            set { SetValue("Status", value); }
        }

        public string StatusMessage
        {
            get { return GetValue<string>("StatusMessage"); }
            set { SetValue("StatusMessage", value); }
        }

        public Visit Visit
        {
            get { return GetRelated<Visit>(VisitUid); }
        }

        public MedicationSIG MedicationSIG
        {
            get { return GetRelated<MedicationSIG>(MedicationSIGUid); }
        }

        public ListPharmacy Pharmacy
        {
            get { return GetRelated<ListPharmacy>(PharmacyUid); }
        }

        public IEntityObjectList<MessageERxRefillRequest> MessageERxRefillRequestRelVisitMedication
        {
            get { return GetChildren<MessageERxRefillRequest>("RelVisitMedicationUid", RelVisitMedicationUid); }
        }

        /// <summary>
        /// Members take the default values Active 0 through Completed 4. Inserting or reordering
        /// members shifts those numbers.
        /// </summary>
        public enum Statuss
        {
            Active,
            Pending,
            Sent,
            SendError,
            Completed
        }

        /// <summary>
        /// Cache of the parsed request. Null means it was not yet read or the column has no value.
        /// </summary>
        private eRxRequestData erxRequest;

        /// <summary>
        /// The e-prescribing request data, kept as XML in the eRxRequest column; null when there is none.
        /// </summary>
        public eRxRequestData eRxRequest
        {
            get
            {
                // Parses the column only while the cache is empty and the column is not DB null. A
                // null column keeps returning null and is checked again on every get.
                if (erxRequest == null && !IsDBNullValue("eRxRequest"))
                {
                    erxRequest = NonEntityObject.FromXml<eRxRequestData>(this, GetValue<string>("eRxRequest"));
                }
                return erxRequest;
            }
            set
            {
                erxRequest = value;
                // Assigning null throws here, since Owner is set on the value right away.
                // SetChanged marks the entity as changed so that OnSaving writes the new XML.
                erxRequest.Owner = this;
                SetChanged(true);
            }
        }

        /// <summary>
        /// Whether a quantity is a number greater than zero, or zero as well when allowZero is set.
        /// </summary>
        public static bool isQuantityNumeric(string quantity, bool allowZero)
        {
            // Parses with the invariant culture and Number style, so "2.5" and "1,000" pass. "0"
            // passes only with allowZero, while "-1", "abc", "" and null all return false.
            decimal value;
            return decimal.TryParse(quantity, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && (value > 0 || (allowZero && value == 0));
        }

        protected override void OnSaving()
        {
            // Writes only when the cache was filled by a get or set, so an untouched row keeps its
            // stored XML.
            if (erxRequest != null)
            {
                SetValue("eRxRequest", erxRequest.ToXml());
            }
        }
    }

    public class RelVisitMedicationFactory : ObjectFactory<RelVisitMedication>
    {
        public RelVisitMedicationFactory(ObjectContext context) : base(context)
        {
        }

        /// <summary>
        /// LoadRelVisitMedicationEPCSGold: the medications whose EPCS Gold prescription is awaiting signature,
        /// signed, queued or transmitted.
        /// </summary>
        public override IEntityObjectList<RelVisitMedication> FetchEntityList(string queryName, params object[] args)
        {
            if (queryName != "LoadRelVisitMedicationEPCSGold")
            {
                return base.FetchEntityList(queryName, args);
            }
            // The four uids are ORed on eRxStatusUid, so rows at the signature-required or error
            // status are left out.
            DynamicQualifier dq = new DynamicQualifier();
            dq.AppendMultipleOrCondition("eRxStatusUid", DynamicQualifier.ComparisonType.Equal, new[] { SystemGuid.eRxEPCSGold1AwaitUid,
                SystemGuid.eRxEPCSGold2SignedUid, SystemGuid.eRxEPCSGold3QueuedUid, SystemGuid.eRxEPCSGold4TransmittedUid });
            return new FetchSpecification<RelVisitMedication>(Context) { Qualifier = dq.Qualifer }.GetObjects();
        }
    }
}

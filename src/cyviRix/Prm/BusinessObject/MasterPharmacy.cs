/*
 * Entity object for a directory pharmacy. It carries identifiers (PharmacyID, NPI), a name,
 * capability flags and a service level code. It also holds a link to its clearinghouse, resolved
 * through PharmacyClearinghouseUid.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A pharmacy of the national directory.
    /// </summary>
    public class MasterPharmacy : EntityObject
    {
        public MasterPharmacy() : base("MasterPharmacy", "MasterPharmacyUid")
        {
        }

        public Guid MasterPharmacyUid
        {
            get { return GetValue<Guid>("MasterPharmacyUid"); }
            set { SetValue("MasterPharmacyUid", value); }
        }

        public string PharmacyID
        {
            get { return GetValue<string>("PharmacyID"); }
            set { SetValue("PharmacyID", value); }
        }

        public string Name
        {
            get { return GetValue<string>("Name"); }
            set { SetValue("Name", value); }
        }

        public string NPI
        {
            get { return GetValue<string>("NPI"); }
            set { SetValue("NPI", value); }
        }

        /// <summary>
        /// IsEPCSPharmacy and IsFaxOnly are stored independently. Nothing here keeps them
        /// consistent with each other.
        /// </summary>
        public bool IsEPCSPharmacy
        {
            get { return GetValue<bool>("IsEPCSPharmacy"); }
            set { SetValue("IsEPCSPharmacy", value); }
        }

        public bool IsFaxOnly
        {
            get { return GetValue<bool>("IsFaxOnly"); }
            set { SetValue("IsFaxOnly", value); }
        }

        public Guid PharmacyClearinghouseUid
        {
            get { return GetValue<Guid>("PharmacyClearinghouseUid"); }
            set { SetValue("PharmacyClearinghouseUid", value); }
        }

        /// <summary>
        /// This property has no non-nullable twin in this class. It reads and writes the
        /// "ServiceLevelCode" column as int?, so a stored null is represented here.
        /// </summary>
        public int? ServiceLevelCodeNull
        {
            get { return GetValue<int?>("ServiceLevelCode"); }
            set { SetValue("ServiceLevelCode", value); }
        }

        /// <summary>
        /// The clearinghouse is fetched through GetRelated with the current
        /// PharmacyClearinghouseUid each time this property is read.
        /// </summary>
        public PharmacyClearinghouse PharmacyClearinghouse
        {
            get { return GetRelated<PharmacyClearinghouse>(PharmacyClearinghouseUid); }
        }
    }
}

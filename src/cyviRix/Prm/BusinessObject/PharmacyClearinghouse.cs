/*
 * Maps a pharmacy clearinghouse row with its uid and two flags, Inactive and InactivateFaxOnly.
 * Each flag is read and written as a bool column by name.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// The clearinghouse that routes to a pharmacy.
    /// </summary>
    public class PharmacyClearinghouse : EntityObject
    {
        public PharmacyClearinghouse() : base("PharmacyClearinghouse", "PharmacyClearinghouseUid")
        {
        }

        public Guid PharmacyClearinghouseUid
        {
            get { return GetValue<Guid>("PharmacyClearinghouseUid"); }
            set { SetValue("PharmacyClearinghouseUid", value); }
        }

        public bool Inactive
        {
            get { return GetValue<bool>("Inactive"); }
            set { SetValue("Inactive", value); }
        }

        /// <summary>
        /// Kept as its own column apart from Inactive, so the two flags can be set independently.
        /// </summary>
        public bool InactivateFaxOnly
        {
            get { return GetValue<bool>("InactivateFaxOnly"); }
            set { SetValue("InactivateFaxOnly", value); }
        }
    }
}

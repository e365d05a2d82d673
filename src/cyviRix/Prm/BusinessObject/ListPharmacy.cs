/*
 * Entity object for a pharmacy entry that points at a MasterPharmacy through MasterPharmacyUid.
 * ListPharmacyFactory is its typed factory over an ObjectContext.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A pharmacy of the practice's list.
    /// </summary>
    public class ListPharmacy : EntityObject
    {
        public ListPharmacy() : base("ListPharmacy", "ListPharmacyUid")
        {
        }

        public Guid ListPharmacyUid
        {
            get { return GetValue<Guid>("ListPharmacyUid"); }
            set { SetValue("ListPharmacyUid", value); }
        }

        public Guid MasterPharmacyUid
        {
            get { return GetValue<Guid>("MasterPharmacyUid"); }
            set { SetValue("MasterPharmacyUid", value); }
        }

        /// <summary>
        /// The related record is looked up through GetRelated with the current MasterPharmacyUid on
        /// every read. Changing the uid therefore changes what this property returns.
        /// </summary>
        public MasterPharmacy MasterPharmacy
        {
            get { return GetRelated<MasterPharmacy>(MasterPharmacyUid); }
        }
    }

    public class ListPharmacyFactory : ObjectFactory<ListPharmacy>
    {
        public ListPharmacyFactory(ObjectContext context) : base(context)
        {
        }
    }
}

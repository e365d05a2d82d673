/*
 * Maps a detail line of a prescription line with quantity text, a comment, the e-prescribing
 * direction and a user-defined drug flag. ColumnNames gives the Quantity and Comment column names
 * as constants.
 */
using System;
using Neo.Core;

namespace cyviRix.Prm.BusinessObject
{
    /// <summary>
    /// A detail line (quantity, directions) of a prescription line.
    /// </summary>
    public class SIGDetail : EntityObject
    {
        public static class ColumnNames
        {
            public const string Quantity = "Quantity";
            public const string Comment = "Comment";
        }

        public SIGDetail() : base("SIGDetail", "SIGDetailUid")
        {
        }

        public Guid MedicationSIGUid
        {
            get { return GetValue<Guid>("MedicationSIGUid"); }
            set { SetValue("MedicationSIGUid", value); }
        }

        /// <summary>
        /// Quantity is free text, not a number. RelVisitMedication.isQuantityNumeric can check
        /// whether it parses.
        /// </summary>
        public string Quantity
        {
            get { return GetValue<string>("Quantity"); }
            set { SetValue("Quantity", value); }
        }

        public string Comment
        {
            get { return GetValue<string>("Comment"); }
            set { SetValue("Comment", value); }
        }

        public string DirectionEPrescribe
        {
            get { return GetValue<string>("DirectionEPrescribe"); }
            set { SetValue("DirectionEPrescribe", value); }
        }

        public bool IsUserDefinedDrug
        {
            get { return GetValue<bool>("IsUserDefinedDrug"); }
            set { SetValue("IsUserDefinedDrug", value); }
        }

        /// <summary>
        /// Trims surrounding whitespace and passes null through, so " 30 " gives "30".
        /// </summary>
        public string QuantityTrim
        {
            get { return Quantity == null ? null : Quantity.Trim(); }
        }
    }
}

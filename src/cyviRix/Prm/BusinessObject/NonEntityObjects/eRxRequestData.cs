namespace cyviRix.Prm.BusinessObject.NonEntityObjects
{
    /// <summary>
    /// The e-prescribing request of a prescribed medication: the medication data as sent, and its
    /// transmission.
    /// </summary>
    public class eRxRequestData : NonEntityObject
    {
        public string MedicationDataValue { get; set; }

        public TransmissionInfoData TransmissionInfo { get; set; }
    }
}

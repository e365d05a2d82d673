namespace cyviRix.Prm.BusinessObject.NonEntityObjects
{
    /// <summary>
    /// The data of a change request message: the change answered and its transmission.
    /// </summary>
    public class MessageChangeRxData : NonEntityObject
    {
        public ChangeRxItem Item { get; set; }

        public class ChangeRxItem
        {
            public TransmissionInfoData TransmissionInfo { get; set; }
        }
    }
}

namespace cyviRix.Prm.BusinessObject.NonEntityObjects
{
    /// <summary>
    /// The data of a refill request message: the refill answered and its transmission.
    /// </summary>
    public class MessageRxRefillData : NonEntityObject
    {
        public RxRefillItem Item { get; set; }

        public class RxRefillItem
        {
            public TransmissionInfoData TransmissionInfo { get; set; }
        }
    }
}

using cyviRix.Prm.BusinessObject;
using cyviRix.Prm.BusinessObject.NonEntityObjects;

namespace cyviRix.FrameworkBO.Services.NCPDP
{
    /// <summary>
    /// The NCPDP e-prescribing helpers: text clean-up and the refill or change answered by an
    /// outbound transmission.
    /// </summary>
    public interface IPrescribeService
    {
        string Scrub(string value);

        MessageRxRefillData.RxRefillItem GetRxRefillItem(TransmissionOutbound outbound);

        MessageChangeRxData.ChangeRxItem GetChangeRxItem(TransmissionOutbound outbound);
    }
}

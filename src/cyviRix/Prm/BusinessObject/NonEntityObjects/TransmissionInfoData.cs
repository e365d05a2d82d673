using System;

namespace cyviRix.Prm.BusinessObject.NonEntityObjects
{
    /// <summary>
    /// How the transmission of an order went: its outbound order uid and the last answer.
    /// </summary>
    public class TransmissionInfoData
    {
        public Guid OrderUid { get; set; }

        public string ProcessStatus { get; set; }

        public string SendResponse { get; set; }

        public bool Successful { get; set; }
    }
}

using AppService.Core.Models.EPCS;

namespace cyviRix.EPCS
{
    /// <summary>
    /// How a kind of signing device is offered: its name, whether it can be chosen, and which
    /// secrets it asks for.
    /// </summary>
    public class EPCSNetDeviceConfiguration
    {
        public PinTypeEnum PinType { get; set; }
        public string PinTypeName { get; set; }
        public bool IsSelectable { get; set; }
        public bool HasPassword { get; set; }
        public bool HasPin { get; set; }
    }
}

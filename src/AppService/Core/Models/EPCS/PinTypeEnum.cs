namespace AppService.Core.Models.EPCS
{
    /// <summary>
    /// The signing device. The four devices come first; the other names are the same devices under
    /// the names older code uses: Hardware is the USB token, TwoFactor the one-time password,
    /// SoftToken the certificate on the phone, and PIN, LocalPin and SelfSigned the local PIN (None).
    /// </summary>
    public enum PinTypeEnum
    {
        None = 0,
        USB = 1,
        OTP = 2,
        HID = 3,
        Hardware = USB,
        TwoFactor = OTP,
        SoftToken = HID,
        PIN = None,
        LocalPin = None,
        SelfSigned = None
    }
}

/*
 * Defines the common shape of an EPCS signing device and a static registry that describes each
 * device type by pin type. A static constructor fills the registry once with the configurations of
 * the USB, OTP, HID and None devices. The static query methods read from that registry, while
 * GetDevice creates a device object for a pin type without using it.
 */
namespace cyviRix.EPCS
{
    public abstract class EPCSNetDevice
    {
        /// <summary>
        /// Keyed by pin type. The four entries are added once in the static constructor, so the
        /// static lookups throw KeyNotFoundException for any pin type value not registered there.
        /// </summary>
        private static System.Collections.Generic.Dictionary<AppService.Core.Models.EPCS.PinTypeEnum, EPCSNetDeviceConfiguration> DeviceConfigurationList;

        static EPCSNetDevice() 
        {
            DeviceConfigurationList = new System.Collections.Generic.Dictionary<AppService.Core.Models.EPCS.PinTypeEnum, EPCSNetDeviceConfiguration>();
            DeviceConfigurationList.Add(AppService.Core.Models.EPCS.PinTypeEnum.USB, EPCSNetDeviceUSB.DeviceConfiguration);
            DeviceConfigurationList.Add(AppService.Core.Models.EPCS.PinTypeEnum.OTP, EPCSNetDeviceOTP.DeviceConfiguration);
            DeviceConfigurationList.Add(AppService.Core.Models.EPCS.PinTypeEnum.HID, EPCSNetDeviceHID.DeviceConfiguration);
            DeviceConfigurationList.Add(AppService.Core.Models.EPCS.PinTypeEnum.None, EPCSNetDeviceNone.DeviceConfiguration);
        }

        public abstract AppService.Core.Models.EPCS.PinTypeEnum PinType { get; }

        public abstract System.Collections.Generic.List<System.Xml.Linq.XElement> XmlSignData(cyviRix.Framework.Context.PRMServerContext _serverContext, cyviRix.FrameworkBO.Util.ICorepointClientUtil CorepointClientUtil, System.Collections.Generic.Dictionary<System.Guid, string> dataToSign, string challengeText);

        public abstract System.DateTime? CertificateExpirationDate();

        public abstract void EnterAuthenticationPassword(string AuthenticationPassword);

        public abstract void EnterAuthenticationPin(string AuthenticationPin);

        public abstract bool HasAllAuthenticationInput { get; }

        public abstract bool HasAnyAuthenticationInput { get; }

        public abstract void ResetSigningInstance(string signingInstance);

        public abstract void ResetDeviceAuthenticationUserName(string DeviceAuthenticationUserName);

        /// <summary>
        /// One of four lookups here, each returning a single field of the registered configuration
        /// for the pin type.
        /// </summary>
        public static bool DeviceIsSelectable(AppService.Core.Models.EPCS.PinTypeEnum pinType)
        {
            return DeviceConfigurationList[pinType].IsSelectable;
        }

        public static bool DeviceHasPassword(AppService.Core.Models.EPCS.PinTypeEnum pinType)
        {
            return DeviceConfigurationList[pinType].HasPassword;
        }

        public static bool DeviceHasPin(AppService.Core.Models.EPCS.PinTypeEnum pinType)
        {
            return DeviceConfigurationList[pinType].HasPin;
        }

        public static string DevicePinTypeName(AppService.Core.Models.EPCS.PinTypeEnum pinType)
        {
            return DeviceConfigurationList[pinType].PinTypeName;
        }

        /// <summary>
        /// Unlike the lookups, this never fails on an unknown value: None and any unlisted pin type
        /// fall through to EPCSNetDeviceNone.
        /// </summary>
        public static EPCSNetDevice GetDevice(AppService.Core.Models.EPCS.PinTypeEnum pinType, EPCSNetDeviceParameters parms)
        {
            switch (pinType)
            {
                case AppService.Core.Models.EPCS.PinTypeEnum.USB:
                    return new EPCSNetDeviceUSB(parms);

                case AppService.Core.Models.EPCS.PinTypeEnum.OTP:
                    return new EPCSNetDeviceOTP(parms);

                case AppService.Core.Models.EPCS.PinTypeEnum.HID:
                    return new EPCSNetDeviceHID(parms);

                default:
                    return new EPCSNetDeviceNone(parms);
            }
        }

        /// <summary>
        /// Checks USB, OTP and HID in that order and adds each one that has a non-empty
        /// authentication name, so the result keeps that order. None is never checked, and a
        /// provider with no names yields an empty list. Example: names set for OTP and HID only
        /// give [OTP, HID].
        /// </summary>
        public static System.Collections.Generic.List<AppService.Core.Models.EPCS.PinTypeEnum> DevicesWithAuthenticationUserName(ProviderEPCSInfo providerEPCSInfo)
        {
            System.Collections.Generic.List<AppService.Core.Models.EPCS.PinTypeEnum> pinTypesWithAuthUserName = new System.Collections.Generic.List<AppService.Core.Models.EPCS.PinTypeEnum>();
            if (!string.IsNullOrEmpty(EPCSNet.DeviceAuthenticationUserName(providerEPCSInfo, AppService.Core.Models.EPCS.PinTypeEnum.USB)))
            {
                pinTypesWithAuthUserName.Add(AppService.Core.Models.EPCS.PinTypeEnum.USB);
            }

            if (!string.IsNullOrEmpty(EPCSNet.DeviceAuthenticationUserName(providerEPCSInfo, AppService.Core.Models.EPCS.PinTypeEnum.OTP)))
            {
                pinTypesWithAuthUserName.Add(AppService.Core.Models.EPCS.PinTypeEnum.OTP);
            }

            if (!string.IsNullOrEmpty(EPCSNet.DeviceAuthenticationUserName(providerEPCSInfo, AppService.Core.Models.EPCS.PinTypeEnum.HID)))
            {
                pinTypesWithAuthUserName.Add(AppService.Core.Models.EPCS.PinTypeEnum.HID);
            }

            return pinTypesWithAuthUserName;
        }
    }
}

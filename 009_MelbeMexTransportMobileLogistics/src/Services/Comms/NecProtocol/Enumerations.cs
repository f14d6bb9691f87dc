/*
 * Defines numeric codes for private messages exchanged with the unit, split into NEC-prefixed
 * request types and CE-prefixed report types, plus the status, alarm and mass codes carried in
 * those messages. Several request and report pairs share a value, such as 0x0D for version info
 * and 0x60 for version and serial numbers. The direction must therefore be known before a raw byte
 * is mapped to one of these enums.
 */
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol
{
    /// <summary>
    /// Values are character codes, so casting to int gives 76 for Load and 78 for NoLoad; a byte
    /// compared against them must hold the ASCII letter.
    /// </summary>
    public enum IAPMassStatus
    {
		Load = 'L',
		NoLoad = 'N'
    }
         
    public enum NECPrivateMessageType 
	{
		NEC_WINCE_STARTUP = 0x3,
		NEC_GET_GPRS_COMS_COUNTER = 0x7,
		NEC_GET_VERSION_INFO = 0x0D,

		NEC_IAP_SDM = 0x10,
		NEC_IAP_SDC = 0x11,
		NEC_IAP_SD_CATEGORY_UPDATE_REQ = 0x14,
		NEC_IAP_SD_COMMENT_UPDATE_REQ = 0x16,
		NEC_IAP_SET_ID = 0x18,

		NEC_DISPLAY_POWER = 0x29,
		NEC_REBOOT_WINCE = 0x2A,
		NEC_WINCE_SET_VOLUME = 0x2B,

		NEC_GET_LOCAL_TIME = 0x46,

		NEC_VERSION_SERIAL_NUMBERS = 0x60,
        NEC_OPERATING_STATUS = 0x61,

        NEC_CONTROL_SIM_CARD = 0x62,

        NEC_SAVE_4000_LOGS =0x63,

        NEC_OBM_STATUS_REQ = 0x65
	}

    public enum CEPrivateMessageType
    {
        CE_GPRS_COMS_COUNTER = 0x7,
        CE_VERSION_INFO = 0x0D,
        CE_IAP_SD_CATEGORY_UPDATE = 0x15,
        CE_IAP_SD_COMMENT_UPDATE = 0x17,

        CE_IGN_STATE_CHANGE = 0x20,

        CE_POWER_OFF = 0x28,

        CE_GET_LOCAL_TIME = 0x46,

        CE_SCREEN_OFF = 0x52,
        CE_SCREEN_ON = 0x53,

        CE_DATA_USAGE = 0x5C,

        CE_VERSION_SERIAL_NUMBERS = 0x60,
        CE_OPERATING_STATUS = 0x61,
        CE_IAP_TCM = 0x64,
        CE_OBM_STATUS = 0x65,
        CE_IMS_VERSION = 0x70
    }

    /// <summary>
    /// Values are the ASCII digits '0' to '5', that is 48 to 53, so a received status character can
    /// be cast directly. Casting the digit's numeric value, such as 1, would not match Registered.
    /// </summary>
    public enum SimCardStatus
    {
        NotRegistered = '0',
        Registered = '1',
        Searching = '2',
        RegistrationDenied = '3',
        Unknown = '4',
        Roaming = '5'												
    }

    /// <summary>
    /// Each member is a single bit, so several can be combined with bitwise OR. Without the Flags
    /// attribute, ToString on a combined value such as 0x03 prints "3" rather than member names.
    /// </summary>
    public enum StatusCondition
    {
        StatusMovmentSensor             = 0x01, // 0000 0001
        StatusVehicleSpeeding           = 0x02, // 0000 0010 
        StatusIOExternalInput1          = 0x04, // 0000 0100
        StatusIOExternalInput2          = 0x08, // 0000 1000
        StatusIOExternalScreenPwrButton = 0x10  // 0001 0000
    }

    /// <summary>
    /// Bits combine: a value of 0x101 means both AlarmExtnPwrDisc and AlarmGpsAntDisc are set, and
    /// HasFlag or a mask test picks out each alarm.
    /// </summary>
    [FlagsAttribute]
    public enum AlarmCondition
    {
        AlarmExtnPwrDisc = 0x01,         // 0000 0000 0000 0001
        AlarmExtnPwrDiscIgnOn = 0x02,    // 0000 0000 0000 0010
        AlarmMovementIgnOff = 0x04,      // 0000 0000 0000 0100
        AlarmMovementPwrDisc = 0x08,     // 0000 0000 0000 1000
        AlarmIgnDisc = 0x10,             // 0000 0000 0001 0000
        AlarmMovementDisc = 0x20,        // 0000 0000 0010 0000
        AlarmAccessToData = 0x40,        // 0000 0000 0100 0000     
        AlarmAccessToSoftware = 0x80,    // 0000 0000 1000 0000
        AlarmGpsAntDisc = 0x100,         // 0000 0001 0000 0000
        AlarmCaseIntrustion = 0x200      // 0000 0010 0000 0000
    }

    /// <summary>
    /// First payload byte of a packet that the unit forwards from its own modules.
    /// </summary>
    public enum NECPayloadTypes
    {
        /// <summary>
        /// Shares 0x61 with NEC_OPERATING_STATUS and CE_OPERATING_STATUS.
        /// </summary>
        FEC_OPERNATIONAL_STATUS = 0x61
    }
}

namespace MelbeMex.Sys.IO.Nec
{
	/// <summary>
	/// The type byte of a NEC packet (Direct ... OtherMessage_NonCDMAInitiated_16), and the private command
	/// ids that the IAP messages carry as their first payload byte (CE_IAP_SDM and on, with their command values).
	/// </summary>
	public enum MessageType : byte
	{
		Direct = 0x01,
		Event = 0x02,
		Comms = 0x03,
		PrivateMessage = 0x04,
		SpecialCommand = 0x05,
		PeripheralResponse = 0x06,
		MDTMenuSelect = 0x07,
		ID_CONFIG_SET = 0x08,
		NEC_IAP = 0x09,
		CE_IAP = 0x0A,
		OtherMessage_NonCDMAInitiated_16 = 0x0B,

		CE_IAP_SDM = 0x10,
		CE_IAP_SDC = 0x11,
		CE_IAP_SD_CATEGORY_UPDATE = 0x15,
		CE_IAP_SD_COMMENT_UPDATE = 0x17,
		CE_IGN_STATE_CHANGE = 0x20,
		CE_IAP_TCM = 0x64,
		CE_OBM_STATUS = 0x65,
	}
}

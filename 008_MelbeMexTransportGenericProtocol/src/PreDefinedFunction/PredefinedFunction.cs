/*
 * Predefined functions, numbered by position from RebootWinCE at 0 to DatabaseWriterComms at 15.
 */
namespace MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction
{
	public enum PredefinedFunction
	{
		RebootWinCE,

		SendConfigFile,

		SendLogFile,

		DropMccQueue,

		RequestAssetPacket,

		StartPerformanceLogging,

		RequestPerformanceLog,

		RunScript,

		RetrieveFile,

		ClearLoginCache,

		MccQueueCount,

		GetFirstMccPacket,

		ResendFirstMccPacket,

		DeleteFirstMccPacketAndResendNext,

		SendCommsLog,
		DatabaseWriterComms,
		/// <summary>
		/// Each alias reuses an earlier value, so MccPendingEnd equals SendCommsLog at 14 and
		/// SendAssetDetails equals RequestAssetPacket at 4.
		/// </summary>
		MccQueueClear = DropMccQueue,
		MccPendingSend = ResendFirstMccPacket,
		MccPendingDelete = DeleteFirstMccPacketAndResendNext,
		MccPendingEnd = SendCommsLog,
		SendAssetDetails = RequestAssetPacket,
	}
}

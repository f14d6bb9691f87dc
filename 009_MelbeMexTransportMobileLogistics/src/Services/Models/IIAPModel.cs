/*
 * Describes the mass declaration model, which sends declarations and comments and reports
 * acknowledgements, list updates, total combined mass, on-board mass status and ignition changes.
 * Every delegate passes the concrete IAPModel as the sender. Four of them also pass a message type
 * from the NecProtocol namespace.
 */
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
	public enum IapTasks
	{
		IAP_DECLARATION,
		IAP_COMMENT
	}

	public delegate void IAPEvent(IAPModel iapModel);
	public delegate void IAPDeclarationEvent(IAPModel iapModel, NEC_IAP_SDM iapSDM);
	public delegate void IAPCommentEvent(IAPModel iapModel, NEC_IAP_SDC iapSDC);
	public delegate void IAPSDListUpdateEvent(IAPModel iapModel);
	public delegate void IAPTotalCombinedMassReceivedEvent(IAPModel iapModel, CE_IAP_TCM iapTCM);
	public delegate void IAPOBMStatusReceivedEvent(IAPModel iapModel, CE_OBM_STATUS iapTCM);

	public interface IIAPModel
	{
		event IAPEvent IgnitionStateChanged;
		event IAPDeclarationEvent DeclarationAcknowledged;
		event IAPCommentEvent CommentAcknowledged;
		event IAPEvent SDListUpdate;
		event IAPTotalCombinedMassReceivedEvent IAPTotalCombinedMassReceived;
		event IAPOBMStatusReceivedEvent IAPOBMStatusReceived;
        event IAPEvent DeclarationListChanged;

		void SendDeclarationMass(ushort vehicleCategoryCode, string vehicleCategoryDescription, int axleCount, string tcm);
        void SendDeclarationComment(CE_IAP_SD_COMMENT_UPDATE.CommentCodeItem commentCodeItem, string comment);
	}
}

/*
 * Defines the contract a phone backend implements: call control with DTMF keys, sending, polling
 * and deleting SMS, read-only status such as signal, network, SIM and IMEI, and events named after
 * the values they report. PhoneEvent handlers receive only the provider itself, so they read the
 * current value from its properties.
 */
using System;
using MelbeMex.Sys.Services;
using MelbeMex.Sys;

namespace MelbeMex.Services.Phone
{
	public interface IPhoneProvider : IProvider, IDisposable, IVersion
	{
		void StartCall(string number);
		void PickUpCall();
		void StopCall();
		void CheckForSms();
		void DtmfKeyPress(char key);
		int SendSmsMessage(string number, string message);
        void DeleteAllSMS();

		PhoneStateEnum PhoneState { get; }
		int VolumeLevel { get; set; }
		int SignalStrength { get; }
		bool GprsActive { get; }
		string Network { get; }
		string IncomingPhoneNumber { get; }
		string SimCardNumber { get; }
		string ImeiNumber { get; }
		int SimCardSlot { get; }

		int MaxSignalStrength { get; }
		int MinSignalStrength { get; }
		bool HasSignal { get; }
		int VolumeSteps { get; }
		int DialToneVolumeLevel { get; set; }

		// events
		event PhoneEvent PhoneStateChanged;
		event PhoneEvent VolumeChanged;
		event PhoneEvent SignalStrengthChanged;
		event PhoneEvent SignalConnectionChanged;
		event PhoneEvent GprsActiveChanged;
		event PhoneEvent NetworkChanged;
		event PhoneEvent IncomingPhoneNumberChanged;
		event PhoneEvent SimCardNumberUpdated;
		event NewSmsEvent NewSmsMessage;
		event SmsSendingReportEvent SmsSendingReport;
		event PhoneEvent ImeiNumberUpdated;
		event PhoneEvent SimCardSlotUpdated;

	}

	public enum PhoneStateEnum
	{
		INACTIVE = 0,
		DIALING,
		RINGING_OUTGOING,
		RINGING_INCOMING,
		ACTIVE,
		// names the app uses for the same states
		Idle = INACTIVE,
		Dialling = DIALING,
		Ringing = RINGING_OUTGOING,
		Incoming = RINGING_INCOMING,
		Connected = ACTIVE,
	}

	public delegate void PhoneEvent(IPhoneProvider phone);
	public delegate void NewSmsEvent(string number, string message, DateTime dateTime, bool combined);
	public delegate void SmsSendingReportEvent(bool pass, int smsId);
}

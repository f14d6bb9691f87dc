/*
 * Holds a snapshot of satellite modem status and converts it to and from a binary payload. Decode
 * fills the private fields in a fixed order, and Encode writes them back in that same order,
 * ending with the IMEI and a carriage-return byte. The copy constructor and EqualsValues let a
 * caller keep an earlier snapshot and test whether a newly decoded one differs. Read-only
 * properties expose the fields, which only the constructors and Decode assign.
 */
using MelbeMex.Sys.IO;
using log4net;
using System;
using System.IO;
using System.Text;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16
{
	public class SatelliteStatusData
	{
		/// <summary>
		/// Values run upward from 0 in declaration order. Decode casts a raw byte straight into
		/// this type, so an unlisted byte keeps its numeric value.
		/// </summary>
		public enum BeamModemState_Enum
		{
			_Error = 0,
			_Unknown,
			_Off,
			_On,
			_Initilising,
			_Status_Checking,
			_ClearingRxdBuffer,
			_MailBoxCheck,
			_Active,
			_Sending,
			_Receiving,
		}

		// from json data - BeamGATEWAYJSONSchema_v1.0.doc
		public enum BeamModem_MOState
		{
			MO_message_transferred_successfully = 0,
			MO_message_transferred_successfully_but_MTmessage_was_too_big,
			MO_message_transferred_successfully_but_requested_Location_not_accepted,
			Reserved_but_indicate_MO_session_success_1,
			Reserved_but_indicate_MO_session_success_2,
			Reserved_but_indicate_MO_session_failure_if_used_1,
			Reserved_but_indicate_MO_session_failure_if_used_2,
			Reserved_but_indicate_MO_session_failure_if_used_3,
			Reserved_but_indicate_MO_session_failure_if_used_4,
			GSS_reported_that_the_call_did_not_complete_in_the_allowed_time = 10,
			MO_message_queue_at_the_GSS_is_full,
			MO_message_has_too_many_segments,
			GSS_reported_that_the_session_did_not_complete,
			Invalid_segment_size,
			Access_is_denied,
			reported_values, 
			ISU_has_been_locked_and_may_not_make_SBD_calls,
			Gateway_not_responding_local_session_timeout,
			Connection_lost_RF_drop,
			Link_failure_A_protocol_error_caused_termination_of_the_call,
			Reserved,
			_but_indicate_failure_if_used, 
			No_network_service,
			_unable_to_initiate_call = 32,
			Reserved_but_indicate_failure_if_used_1,
			ISU_is_busy_unable_to_initiate_call = 35,
			Reserved_but_indicate_failure_if_used_2,
		}
		
		/// <summary>
		/// Decode reads six two-byte values into these fields in their declared order.
		/// </summary>
		public struct Beam_Modem_Initiate_Binary_Structure
		{
			public BeamModem_MOState MO_Status;
			public int MOMSN;
			public Int16 MT_Status;
			public Int32 MTMSN;
			public Int16 MT_Length;
			public Int16 MT_Queued;
		}
		
		// Beam data like '2015-04-17 12:36:40.691462 E -> delimited JSON:{"CTCStatus":0,"MO-Flags":0,"MOMSN":10027,"MT-Flags":0,"MTMSN":0,"RA":0}'
		public struct Beam_Modem_Status_Structure
		{
			public Int16 MO_Flags;
			public int MOMSN;
			public Int16 MT_Flags;
			public int MTMSN;
			public Int16 RA;
		}

		private BeamModemState_Enum _modemState;
		private Beam_Modem_Initiate_Binary_Structure _BeamModemSBD_Response;
		private Beam_Modem_Status_Structure _BeamModemStatus;
		private string _IMEI = "";
		private bool _modemPresent;
		private bool _mccDataTxdInSatelliteBuffer;
		private bool _mccDataRxdInSatelliteBuffer;
		private byte _signalStrength;

		/// <summary>
		/// A logger shared by all instances, used here only to report decode failures.
		/// </summary>
		private static ILog _log = LogManager.GetLogger(typeof(SatelliteStatusData));


		public SatelliteStatusData()
		{
			_BeamModemSBD_Response = new Beam_Modem_Initiate_Binary_Structure();
			_BeamModemStatus = new Beam_Modem_Status_Structure();
		}

		/// <summary>
		/// Copies every field. The structs are value types and the string is immutable, so this
		/// copy stays unchanged when the source decodes again.
		/// </summary>
		public SatelliteStatusData(SatelliteStatusData data)
		{
			_modemState = data._modemState;
			_BeamModemSBD_Response = data._BeamModemSBD_Response;
			_BeamModemStatus = data._BeamModemStatus;
			_IMEI = data._IMEI;
			_modemPresent = data._modemPresent;
			_mccDataTxdInSatelliteBuffer = data._mccDataTxdInSatelliteBuffer;
			_mccDataRxdInSatelliteBuffer = data._mccDataRxdInSatelliteBuffer;
			_signalStrength = data._signalStrength;
		}

		/// <summary>
		/// Checks every listed field without stopping at the first difference. MTMSN, MT_Length and
		/// MT_Queued of the session reply, and MOMSN, MTMSN and RA of the status, are not compared,
		/// so snapshots that differ only there count as equal.
		/// </summary>
		public bool EqualsValues(SatelliteStatusData other)
		{
			bool bSame = true;

			if (this._modemState != other._modemState)
				bSame = false;
			if (this._modemPresent != other._modemPresent)
				bSame = false;
			if (this._mccDataTxdInSatelliteBuffer != other._mccDataTxdInSatelliteBuffer)
				bSame = false;
			if (this._mccDataRxdInSatelliteBuffer != other._mccDataRxdInSatelliteBuffer)
				bSame = false;
			if (this._signalStrength != other._signalStrength)
				bSame = false;
			if (this._BeamModemSBD_Response.MO_Status != other._BeamModemSBD_Response.MO_Status)
				bSame = false;
			if (this._BeamModemSBD_Response.MT_Status != other._BeamModemSBD_Response.MT_Status)
				bSame = false;
			if (this._BeamModemSBD_Response.MOMSN != other._BeamModemSBD_Response.MOMSN)
				bSame = false;
			if (this._BeamModemStatus.MO_Flags != other._BeamModemStatus.MO_Flags)
				bSame = false;
			if (this._BeamModemStatus.MT_Flags != other._BeamModemStatus.MT_Flags)
				bSame = false;
			if (this._IMEI != other._IMEI)
				bSame = false;

			return bSame;
		}

		/// <summary>
		/// A short or malformed payload is logged, not thrown. Fields read before the failure keep
		/// their new values, and the rest keep their previous ones.
		/// </summary>
		public void Decode(byte[] payload)
		{
			try
			{
				ByteStreamReader bsr = new ByteStreamReader(payload);
				// Any nonzero byte reads as true.
				_modemPresent = Convert.ToBoolean(bsr.ReadByte());
				_mccDataTxdInSatelliteBuffer = Convert.ToBoolean(bsr.ReadByte());
				_modemState = (BeamModemState_Enum)bsr.ReadByte();
				_signalStrength = bsr.ReadByte();

				_BeamModemSBD_Response.MO_Status = (BeamModem_MOState)bsr.Read2ByteInteger();
				_BeamModemSBD_Response.MOMSN = bsr.Read2ByteInteger();
				_BeamModemSBD_Response.MT_Status = (Int16)bsr.Read2ByteInteger();
				_BeamModemSBD_Response.MTMSN = bsr.Read2ByteInteger();
				_BeamModemSBD_Response.MT_Length = (Int16)bsr.Read2ByteInteger();
				_BeamModemSBD_Response.MT_Queued = (Int16)bsr.Read2ByteInteger();

				_BeamModemStatus.MO_Flags = (Int16)bsr.Read2ByteInteger();
				_BeamModemStatus.MOMSN = bsr.Read2ByteInteger();
				_BeamModemStatus.MT_Flags = (Int16)bsr.Read2ByteInteger();
				_BeamModemStatus.MTMSN = bsr.Read2ByteInteger();
				_BeamModemStatus.RA = (Int16)bsr.Read2ByteInteger();

				_mccDataRxdInSatelliteBuffer = Convert.ToBoolean(bsr.ReadByte());
				// Reads at most 20 bytes up to the carriage-return byte that Encode appends after
				// the IMEI.
				_IMEI = bsr.ReadASCIIStringDelimited(20, (byte)13);
			}
			catch (Exception ex)
			{
				_log.ErrorFormat("Unable to decode M16 satellite status pachet. {0}", ex.Message);
			}
		}

		/// <summary>
		/// Writes fields in the order Decode reads them. Each multi-byte field takes the first two
		/// bytes of BitConverter output, which on a little-endian platform are the low 16 bits, so
		/// int fields such as MOMSN carry only values that fit in 16 bits.
		/// </summary>
		public byte[] Encode()
		{
			MemoryStream ms = new MemoryStream();
			ASCIIEncoding _encoding = new ASCIIEncoding();

			ms.WriteByte(Convert.ToByte(_modemPresent));
			ms.WriteByte(Convert.ToByte(_mccDataTxdInSatelliteBuffer));
			ms.WriteByte((byte)_modemState);
			ms.WriteByte(_signalStrength);

			ms.Write(BitConverter.GetBytes((Int16)_BeamModemSBD_Response.MO_Status), 0, 2);
			ms.Write(BitConverter.GetBytes(_BeamModemSBD_Response.MOMSN), 0, 2);
			ms.Write(BitConverter.GetBytes(_BeamModemSBD_Response.MT_Status), 0, 2);
			ms.Write(BitConverter.GetBytes(_BeamModemSBD_Response.MTMSN), 0, 2);
			ms.Write(BitConverter.GetBytes(_BeamModemSBD_Response.MT_Length), 0, 2);
			ms.Write(BitConverter.GetBytes(_BeamModemSBD_Response.MT_Queued), 0, 2);

			ms.Write(BitConverter.GetBytes(_BeamModemStatus.MO_Flags), 0, 2);
			ms.Write(BitConverter.GetBytes(_BeamModemStatus.MOMSN), 0, 2);
			ms.Write(BitConverter.GetBytes(_BeamModemStatus.MT_Flags), 0, 2);
			ms.Write(BitConverter.GetBytes(_BeamModemStatus.MTMSN), 0, 2);
			ms.Write(BitConverter.GetBytes(_BeamModemStatus.RA), 0, 2);

			ms.WriteByte(Convert.ToByte(_mccDataRxdInSatelliteBuffer));
			// ASCII encodes one byte per character, so _IMEI.Length is also the byte count.
			ms.Write(_encoding.GetBytes(_IMEI), 0, _IMEI.Length);
			ms.WriteByte((byte)13);

			return ms.ToArray();
		}

		public bool modemPresent { get { return _modemPresent; } }
		public bool mccDataTxdInSatelliteBuffer { get { return _mccDataTxdInSatelliteBuffer; } }
		public bool mccDataRxdInSatelliteBuffer { get { return _mccDataRxdInSatelliteBuffer; } }
		public string IMEI { get { return _IMEI; } }
		public BeamModemState_Enum modemState { get { return _modemState; } }
		public byte signalStrength { get { return _signalStrength; } }

		public Beam_Modem_Initiate_Binary_Structure GetBinaryModemSBDResponse { get { return _BeamModemSBD_Response; } }
		public Beam_Modem_Status_Structure GetModemStatus { get { return _BeamModemStatus; } }
	}
}

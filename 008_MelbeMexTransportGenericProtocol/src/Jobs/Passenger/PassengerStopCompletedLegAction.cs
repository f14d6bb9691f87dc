using System.Collections.Generic;
using System.IO;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Passenger
{
	/// <summary>
	/// What happened to a passenger at a stop; a passenger not on the lists is entered by hand (Manual*).
	/// Wire form: version, length, the CompletedAction body, then PassengerStopAction, PassengerListId, PassengerId, OrganisationListId, OrganisationId, PassengerStopListId, PassengerStopId, AutoExternalRef, ManualExternalRef, ManualPassengerName, ManualOrganisationName, IsValidPassengerForStop, IsValidPassengerForStopList.
	/// </summary>
	public class PassengerStopCompletedLegAction : CompletedAction
	{
		private int _versionNumber = 1;

		public PassengerStopAction PassengerStopAction { get; set; }
		public ListId PassengerListId { get; set; } = new ListId();
		public int PassengerId { get; set; }
		public ListId OrganisationListId { get; set; } = new ListId();
		public int OrganisationId { get; set; }
		public ListId PassengerStopListId { get; set; } = new ListId();
		public int PassengerStopId { get; set; }
		/// <summary>
		/// The strings default to empty, so Encode gets null only if a caller sets one.
		/// </summary>
		public string AutoExternalRef { get; set; } = string.Empty;
		public string ManualExternalRef { get; set; } = string.Empty;
		public string ManualPassengerName { get; set; } = string.Empty;
		public string ManualOrganisationName { get; set; } = string.Empty;
		public bool IsValidPassengerForStop { get; set; }
		public bool IsValidPassengerForStopList { get; set; }

		public PassengerStopCompletedLegAction()
		{
			LegActionType = LegActionTypes.PassengerStop;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			// PassengerStopAction is one raw byte taken from data, not read through BaseLayer. Any
			// byte value is cast without checking it is a defined member.
			PassengerStopAction = (PassengerStopAction)data[index++];
			// These ListIds are decoded in place into the instances the properties hold, so they
			// must not be null.
			PassengerListId.Decode(data, ref index);
			PassengerId = BaseLayer.Read4ByteInteger(data, ref index);
			OrganisationListId.Decode(data, ref index);
			OrganisationId = BaseLayer.Read4ByteInteger(data, ref index);
			PassengerStopListId.Decode(data, ref index);
			PassengerStopId = BaseLayer.Read4ByteInteger(data, ref index);
			AutoExternalRef = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			ManualExternalRef = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			ManualPassengerName = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			ManualOrganisationName = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			// The two validity flags are the last fields; anything after them within length is
			// skipped.
			IsValidPassengerForStop = BaseLayer.ReadBool(data, ref index);
			IsValidPassengerForStopList = BaseLayer.ReadBool(data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				// Only one byte is written, so PassengerStopAction values outside 0..255 do not
				// round-trip.
				payload.WriteByte((byte)PassengerStopAction);
				// This field order mirrors Decode exactly: action byte, three list id and id
				// pairs, four strings, two flags.
				PassengerListId.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, PassengerId);
				OrganisationListId.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, OrganisationId);
				PassengerStopListId.Encode(payload);
				BaseLayer.Write4ByteInteger(payload, PassengerStopId);
				BaseLayer.WriteString(payload, AutoExternalRef, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, ManualExternalRef, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, ManualPassengerName, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, ManualOrganisationName, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteBool(payload, IsValidPassengerForStop);
				BaseLayer.WriteBool(payload, IsValidPassengerForStopList);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}

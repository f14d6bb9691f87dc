using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// The driver changed the docket number of the job.
	/// Wire form: version, length, the CompletedJobAction body, old docket number, new docket number.
	/// </summary>
	public class EditDocketNumberJobCompletedAction : CompletedJobAction
	{
		private int _versionNumber = 1;

		public string OldDocketNumber { get; set; }
		public string NewDocketNumber { get; set; }

		/// <summary>
		/// Id 0 and empty strings, so a fresh instance encodes without null docket numbers.
		/// </summary>
		public EditDocketNumberJobCompletedAction() : this(0, string.Empty, string.Empty) { }

		public EditDocketNumberJobCompletedAction(int jobActionId, string oldDocketNumber, string newDocketNumber)
			: base(JobActionTypes.EditDocketNumber, jobActionId)
		{
			OldDocketNumber = oldDocketNumber;
			NewDocketNumber = newDocketNumber;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag(data, ref index);
			// The length counts from here, base body included. Bytes past the two docket numbers
			// are skipped, never read.
			int length = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);
			OldDocketNumber = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			NewDocketNumber = BaseLayer.ReadString(data, ref index, BaseLayer.NO_MAX_LENGTH);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream payload = new MemoryStream())
			{
				base.Encode(payload);
				// Old before new. Decode reads them in the same order, so changing one side alone
				// swaps the two values.
				BaseLayer.WriteString(payload, OldDocketNumber, BaseLayer.NO_MAX_LENGTH);
				BaseLayer.WriteString(payload, NewDocketNumber, BaseLayer.NO_MAX_LENGTH);

				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
				BaseLayer.CopyStream(payload, stream);
			}
		}
	}
}

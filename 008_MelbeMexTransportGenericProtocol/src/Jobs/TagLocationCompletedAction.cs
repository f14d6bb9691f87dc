using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	#region TagLocationCompletedAction
	/// <summary>
	/// Represents a completed tag location action
	/// </summary>
	public class TagLocationCompletedAction : CompletedAction
	{
		#region Members
		/// <summary>
		/// The body is wrapped in a version and size prefix, so a newer sender's extra trailing
		/// bytes are skipped on decode.
		/// </summary>
		private int _versionNumber = 1;
		#endregion

		#region Properties
		private Lists.ListId _tagLocationListId;

		/// <summary>
		/// Gets or sets the tag location list id.
		/// </summary>
		public Lists.ListId TagLocationListId
		{
			get { return _tagLocationListId; }
			set { _tagLocationListId = value; }
		}

		private int _tagLocationId;

		/// <summary>
		/// Gets or sets the tag location id.
		/// </summary>
		public int TagLocationId
		{
			get { return _tagLocationId; }
			set { _tagLocationId = value; }
		}

		private string _comments;

		/// <summary>
		/// Gets or sets comments taken.
		/// </summary>
		public string Comments
		{
			get { return _comments; }
			set { _comments = value; }
		}
		#endregion

		#region Methods 
		/// <summary>
		/// Encodes the action into the stream.
		/// </summary>
		/// <param name="stream"></param>
		public override void Encode(MemoryStream stream)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				//Append the base
				base.Encode(ms);

                // The field order here must match Decode exactly: list id, tag location id, then
                // comments.
                _tagLocationListId.Encode(ms);
				BaseLayer.Write4ByteInteger(ms, _tagLocationId);
				// The 18 passed here must also be passed to ReadString in Decode, so both ends
				// agree on how the comments are encoded.
				BaseLayer.WriteString(ms, _comments, 18);

				//Write version
				BaseLayer.WriteMoreFlag(stream, _versionNumber);
				//Write size
				BaseLayer.WriteMoreFlag(stream, (int)ms.Length);
				//Write the buffer
				BaseLayer.CopyStream(ms, stream);
			}
		}

		/// <summary>
		/// Decodes the action from the data at the index.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="index"></param>
		public override void Decode(byte[] data, ref int index)
		{
			int version = BaseLayer.ReadMoreFlag(data, ref index);
			int size = BaseLayer.ReadMoreFlag(data, ref index);
			int start = index;
			base.Decode(data, ref index);

            _tagLocationListId.Decode(data, ref index);
			_tagLocationId = BaseLayer.Read4ByteInteger(data, ref index);
			_comments = BaseLayer.ReadString(data, ref index, 18);

			//Compute our size
			int length = (index - start);

			//If there is a size marker beyond what we consumed
			if (size > length)
			{
				//Advance to the next item
				index += (size - length);
			}
		}
		#endregion

		#region Constructor
		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		public TagLocationCompletedAction()
		{
			LegActionType = LegActionTypes.TagLocation;
			// Comments starts as empty rather than null, so a new action encodes without a value
			// being set first.
			_comments = string.Empty;
			// Decode reads into this instance in place, so it must exist first.
			_tagLocationListId = new Lists.ListId();
		}
		#endregion
	}
	#endregion
}

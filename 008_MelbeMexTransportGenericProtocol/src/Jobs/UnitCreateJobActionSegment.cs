using System;
using System.Text;
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Jobs
{
	/// <summary>
	/// Creates a new Job action.
	/// </summary>
	public class UnitCreateJobActionSegment : SegmentLayer
	{
		#region Members
		private IJobAction _jobAction;
		private ICompletedJobAction _completedJobAction;
		private int _odometer = 0;
		private int _totalFuel = 0;
		#endregion

		#region Properties
		/// <summary>
		/// Gets or sets the job action.
		/// </summary>
		public IJobAction JobAction
		{
			get { return _jobAction; }
			set { _jobAction = value; }
		}

		/// <summary>
		/// Gets or sets the completed job action.
		/// </summary>
		public ICompletedJobAction CompletedJobAction
		{
			get { return _completedJobAction; }
			set { _completedJobAction = value; }
		}

		/// <summary>
		/// Gets or sets the odometer.
		/// </summary>
		public int Odometer
		{
			get { return _odometer; }
			set { _odometer = value; }
		}

		/// <summary>
		/// Gets or sets the total fuel.
		/// </summary>
		public int TotalFuel
		{
			get { return _totalFuel; }
			set { _totalFuel = value; }
		}
		#endregion

		#region Constructor/Destructor
		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
        public UnitCreateJobActionSegment()
		{
			Version = 1;
            Type = (byte)LogisticsSegmentTypes.UnitCreateJobAction;
		}

		/// <summary>
		/// Initializes a new instance of the class using the base segment passed in.
		/// </summary>
        public UnitCreateJobActionSegment(SegmentLayer segment)
		{
            if (segment.Type != (byte)LogisticsSegmentTypes.UnitCreateJobAction)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.UnitCreateJobAction, segment.Type));

			Version = segment.Version;
            Type = (byte)LogisticsSegmentTypes.UnitCreateJobAction;
			Data = segment.Data;

			DecodeData();
		}
		#endregion

		#region Methods
		/// <summary>
		/// Gets the body of the segment.
		/// </summary>
		/// <returns></returns>
		public override byte[] GetBytes()
		{
			using (MemoryStream target = new MemoryStream())
			{
				// The type byte comes first so DecodeData can pick the concrete classes before
				// reading the body.
				target.WriteByte((byte)_jobAction.JobActionType);
				_jobAction.Encode(target);

				// The completed part is written only when the action status is Complete;
				// DecodeData checks the same condition to decide whether to read it.
				if (_completedJobAction != null && _jobAction.Status == JobActionStatus.Complete)
				{
					_completedJobAction.Encode(target);
				}

				// Odometer and fuel always come last, after the optional completed part, as two
				// 4-byte integers.
				Write4ByteInteger(target, _odometer);
				Write4ByteInteger(target, _totalFuel);

				//Write the data out
				Data = target.ToArray();
				target.Close();

				return base.GetBytes();
			}
		}

		/// <summary>
		/// Decodes a segment.
		/// </summary>
		/// <param name="payload"></param>
		/// <returns></returns>
		public override int Decode(byte[] payload)
		{
			int iRetVal = base.Decode(payload);
			DecodeData();
			return iRetVal;
		}

		/// <summary>
		/// Decodes the items in a byte array and assigns them to the fields
		/// </summary>
		private void DecodeData()
		{
			int index = 0;

			//Get the type
			JobActionTypes jobActionType = (JobActionTypes)Data[index++];

			// This must list every type the encoder can send, because an unlisted type throws and
			// the rest of the segment cannot be read.
			switch (jobActionType)
			{
				case JobActionTypes.Reject:
				case JobActionTypes.Accept:
				case JobActionTypes.DispatchedQuestion:
				case JobActionTypes.Delay:
				case JobActionTypes.Start:
				case JobActionTypes.Finish:
					// Several types share the question classes, so they must share the same body
					// layout.
					_jobAction = new QuestionsJobAction();
					_completedJobAction = new QuestionsCompletedJobAction();
					break;

                case JobActionTypes.RequestCancel:
					_jobAction = new JobAction();
					_completedJobAction = new CompletedJobAction();
					break;

				case JobActionTypes.AdditionalInfo:
					_jobAction = new AdditionalInfoJobAction();
					_completedJobAction = new AdditionalInfoJobCompletedAction();
					break;

                case JobActionTypes.EditDocketNumber:
					_jobAction = new JobAction();
					_completedJobAction = new EditDocketNumberJobCompletedAction();
					break;

				case JobActionTypes.Alert:
					_jobAction = new Common.AlertJobAction();
					_completedJobAction = new CompletedJobAction();
					break;
				default:
					throw new Exception(string.Format("Unknown job action type {0}", jobActionType));
			}

			//Decode from the data stream
			_jobAction.Decode(Data, ref index);
			// The status that was just decoded decides whether a completed part follows. Otherwise
			// the completed action is set to null so it is not written again on re-encode.
			if (_jobAction.Status == JobActionStatus.Complete)
			{
				_completedJobAction.Decode(Data, ref index);
			}
			else
			{
				_completedJobAction = null;
			}
			// These are read at the position reached after the optional part, so a completed body
			// of the wrong length shifts both readings.
			_odometer = Read4ByteInteger(Data, ref index);
			_totalFuel = Read4ByteInteger(Data, ref index);
		}

		#endregion
	}
}

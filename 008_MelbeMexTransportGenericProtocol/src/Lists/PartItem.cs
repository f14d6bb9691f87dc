/*
 * Part entry that extends ListItem with a code, description, cost type, unit cost, unit price, tax
 * rate and a question list id. Encode nests the ListItem block, then writes the two strings, a
 * cost-type byte, the three numbers as integers scaled by 1000, and the question list id, all
 * inside its own version and length header. Decode reads the same sequence, divides the numbers by
 * 1000, and skips any extra bytes the length covers.
 */
using System.IO;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Lists
{
	public class PartItem : ListItem
	{
		private int _versionNumber = 1;
		
		private string _partCode;
		public string PartCode
		{
			get { return _partCode; }
			set { _partCode = value; }
		}

		private string _description;
		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}

		private CostType _costType;
		public CostType PartCostType
		{
			get { return _costType; }
			set { _costType = value; }
		}

		private float _unitCost;
		public float UnitCost
		{
			get { return _unitCost; }
			set { _unitCost = value; }
		}

		private float _unitPrice;
		public float UnitPrice
		{
			get { return _unitPrice; }
			set { _unitPrice = value; }
		}

		private float _taxRate;
		public float TaxRate
		{
			get { return _taxRate; }
			set { _taxRate = value; }
		}

		private ListId _questionList;
		public ListId QuestionList
		{
			get { return _questionList; }
			set { _questionList = value; }
		}

		/// <summary>
		/// The question list is created here because Decode fills the existing ListId in place.
		/// </summary>
		public PartItem() : base() { _questionList = new ListId(); }

		public PartItem(int id, string name, string partCode, string description, CostType costType, float unitCost,
			float unitPrice, float taxRate, ListId questionlist) :
			base(id, name)
		{
			this._partCode = partCode;
			this._description = description;
			this._costType = costType;
			this._unitCost = unitCost;
			this._unitPrice = unitPrice;
			this._taxRate = taxRate;
			// The given ListId is stored as is. Encode and Decode both call into it, so it needs
			// to be non-null.
			this._questionList = questionlist;
		}

		public override void Decode(byte[] data, ref int index)
		{
			BaseLayer.ReadMoreFlag (data, ref index);
			int length = BaseLayer.ReadMoreFlag (data, ref index);
			int start = index;
			base.Decode (data, ref index);
			this._partCode = BaseLayer.ReadString (data, ref index, 18);
			this._description = BaseLayer.ReadString (data, ref index, 18);
			// The cost type takes up one byte.
			this._costType = (CostType) data [index++];
			int tmp;
			tmp = BaseLayer.Read4ByteInteger (data, ref index);
			// The numbers are stored in thousandths: a stored 12500 becomes 12.5.
			this._unitCost = tmp / 1000f;
			tmp = BaseLayer.Read4ByteInteger (data, ref index);
			this._unitPrice = tmp / 1000f;
			tmp = BaseLayer.Read4ByteInteger (data, ref index);
			this._taxRate = tmp / 1000f;
			// The question list is decoded into the ListId that already exists, so its instance
			// stays the same.
			this._questionList.Decode (data, ref index);
			int parsedLength = index - start;
			if (length > parsedLength)
				index += (length - parsedLength);
		}

		public override void Encode(System.IO.MemoryStream stream)
		{
			using (MemoryStream tmpStream = new MemoryStream())
			{
				base.Encode(tmpStream);

				BaseLayer.WriteString(tmpStream, _partCode, 18);
				BaseLayer.WriteString(tmpStream, _description, 18);
				tmpStream.WriteByte((byte) _costType);
				// Each value is scaled to thousandths, has 0.5 added and is truncated. For
				// example, 12.3456 becomes 12345.6 + 0.5 and then 12346, so only three decimal
				// places survive.
				int  tmp = (int)((_unitCost * 1000) + .5);
				BaseLayer.Write4ByteInteger(tmpStream, tmp);
				tmp = (int)((_unitPrice * 1000) + .5);
				BaseLayer.Write4ByteInteger(tmpStream, tmp);
				tmp = (int)((_taxRate * 1000) + .5);
				BaseLayer.Write4ByteInteger(tmpStream, tmp);
				_questionList.Encode(tmpStream);

				BaseLayer.WriteMoreFlag(stream, _versionNumber); 
				BaseLayer.WriteMoreFlag(stream, (int)tmpStream.Length); 

				BaseLayer.CopyStream(tmpStream, stream);
			}
		}
	}
}

/*
 * Holds one scanned bar code with the GPS location captured alongside it. The text is either
 * decoded as ASCII from the raw bytes or taken from a string, and in both cases it is trimmed of
 * surrounding whitespace.
 */
using System.Text;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
	
	
	
    public class BarCode
    {
        private byte[] _rawData;
        private string _barCode;
        private GpsLocation _gpsPosition;

        public byte[] RawData { get { return _rawData; } }
		public string BarCodeString {get {return _barCode;}}
		public GpsLocation GpsPosition
        {
            get { return _gpsPosition;  }
        }

		public BarCode(byte[] rawData, GpsLocation gpsPosition)
		{
			_rawData = rawData;
		    _gpsPosition = gpsPosition;
			_barCode = Encoding.ASCII.GetString(_rawData, 0 ,_rawData.Length).Trim();
		}

		/// <summary>
		/// RawData stays null when a bar code is built this way.
		/// </summary>
		public BarCode(string barcode, GpsLocation gpsPosition)
		{
			_barCode = barcode.Trim();
            _gpsPosition = gpsPosition;
		}
    }
}

using System;
using System.Text;
using MelbeMex.Sys.GPS;
using MelbeMex.Sys.IO.Serial;
using Xunit;

namespace MelbeMex.Tests.Sys
{
	public class GpsTests
	{
		/// <summary>The receiver's end of the serial line: what the test writes, the model reads.</summary>
		class LineIO : ISerialIO
		{
			public SerialIORxHandler RxHandler { get; set; }
			public SerialIOErrorHandler ErrorHandler { get; set; }
			public void TxBytes(byte[] data) { }
			public void Dispose() { }
		}

		[Fact]
		public void AnRmcSentencesDateIsReadAsDayMonthYear()
		{
			LineIO io = new LineIO();
			GPSModel gps = new GPSModel(io);
			GPRMCPosition fix = null;
			gps.GPRMCReceived += (sender, position) => fix = position;
			string sentence = "$GPRMC,123519,A,3749.000,S,14458.000,E,022.4,084.4,250324,003.1,W";
			sentence += "*" + GPSModel.CalculateNMEACheckSum(sentence).ToString("X2");
			io.RxHandler(io, Encoding.ASCII.GetBytes(sentence + "\r\n"));

			Assert.NotNull(fix);
			Assert.Equal(new DateTime(2024, 3, 25, 12, 35, 19), fix.UTCDateTime);
		}
	}
}

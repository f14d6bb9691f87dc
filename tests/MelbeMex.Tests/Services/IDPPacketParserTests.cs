using System.Linq;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using Xunit;

namespace MelbeMex.Tests.Services
{
	public class IDPPacketParserTests
	{
		[Fact]
		public void ParsesFrameLongerThanInitialBufferAfterNoiseAndAck()
		{
			var parser = new IDPPacketParser();
			byte[] payload = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
			// A byte outside any frame is reported and dropped.
			Assert.Equal(IDPPacketParser.AddByteResult.UnexpectedByte, parser.AddByte(0x55));
			// A lone ACK byte is a whole packet by itself.
			Assert.Equal(IDPPacketParser.AddByteResult.PacketReady, parser.AddByte(IDPGeneralPacket.IDP_ACK));
			Assert.IsType<IDPACKPacket>(parser.LastPacket);
			// The 300-byte payload is longer than the parser's starting buffer, so the buffer has
			// to grow.
			byte[] frame = new byte[] { IDPGeneralPacket.IDP_SOF, 105, 1, 44 }.Concat(payload).Concat(new byte[] { IDPGeneralPacket.IDP_EOF }).ToArray();
			var results = frame.Select(parser.AddByte).ToList();
			Assert.Equal(IDPPacketParser.AddByteResult.PacketReady, results.Last());
			var p = parser.LastPacket;
			Assert.Equal(105, p.PacketType);
			Assert.Equal(payload, p.Payload);
			// Reading LastPacket clears it.
			Assert.Null(parser.LastPacket);
		}
	}
}

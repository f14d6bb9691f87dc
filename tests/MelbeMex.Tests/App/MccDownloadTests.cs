using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MelbeMex.Services.DownloadUpdates;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Downloads;
using MelbeMex.Transport.Mobile.Logistics.Data;
using Xunit;

namespace MelbeMex.Tests.App
{
	[Collection("ServicesList")]
	public class MccDownloadTests
	{
		readonly AppSession _app = AppSession.Get();

		void FromMcc(SegmentLayer seg)
		{
			// Feeds the segment in as if it came from the MCC and requires that it parses.
			Assert.True(_app.Handler.ParseDataPacket(new DeviceLayer { Segments = new List<SegmentLayer> { seg } }.GetBytes()));
		}

		[Fact]
		public void ConfigFromTheMccIsDownloadedInSegmentsAndEndsInTheProfilesApps()
		{
			const int size = 100;
			string[] apps = { "Login", "Jobs", "Messages", "Inspection", "Settings" };
			// A fresh Guid makes each run's config, and so its checksum, distinct.
			byte[] config = Encoding.UTF8.GetBytes("<Config Name='Test " + Guid.NewGuid().ToString("N") + "' Version='7.3'><Apps>"
				+ string.Concat(apps.Select((a, i) => "<App Name='" + a + "' Position='" + i + "' DisplayName='" + a + "' IsLoginRequired='false'/>")) + "</Apps><Overrides/></Config>");
			// Ceiling division, e.g. 250 bytes in 100-byte segments gives 3.
			int count = (config.Length + size - 1) / size;
			// The expected checksum is the plain sum of the config bytes.
			uint sum = (uint)config.Sum(b => b);
			Func<int, SendDownloadSegment> part = n => new SendDownloadSegment { DownloadType = DownloadTypes.DriverConfig, Name = "Test", Major = 7, Minor = 3,
				SegmentCount = count, SegmentNumber = n, SegmentData = config.Skip(n * size).Take(size).ToArray() };
			// what the app asks the MCC for: segment numbers, -1 for the verification
			var asked = new List<int>();
			IDownloadUpdateProvider provider = ((IDownloadUpdateService)ServicesList.Instance["DownloadUpdates"])["AndroidConfig"];
			DownloadSegment segmentAsked = (name, n) => asked.Add(n);
			VerifyDownload verifyAsked = name => asked.Add(-1);
			provider.OnDownloadSegment += segmentAsked;
			provider.OnRetrieveVerify += verifyAsked;

			FromMcc(new SendDownloadHeader { DownloadType = DownloadTypes.DriverConfig, Name = "Test", Major = 7, Minor = 3, SegmentCount = count, Checksum = sum, DownloadUrl = "" });
			// the first segment arrives damaged (its checksum no longer matches) and is asked for again
			SendDownloadSegment damaged = part(0);
			// Builds Data so one of its bytes can be flipped before sending.
			damaged.GetBytes();
			damaged.Data[damaged.Data.Length - 5] ^= 0xFF;
			FromMcc(new SegmentLayer(damaged));
			// Every segment is then sent in order, segment 0 included again.
			for (int i = 0; i < count; i++)
				FromMcc(part(i));
			FromMcc(new SendDownloadVerification { DownloadType = DownloadTypes.DriverConfig, Name = "Test", Major = 7, Minor = 3, SegmentCount = count,
				Checksum = sum, TotalBytes = (uint)config.Length });
			provider.OnDownloadSegment -= segmentAsked;
			provider.OnRetrieveVerify -= verifyAsked;

			// Segment 0 is asked for after the header and again after the damaged copy, then 1 to
			// count-1, then the verification; count 3 gives 0,0,1,2,-1.
			Assert.Equal(new[] { 0, 0 }.Concat(Enumerable.Range(1, count - 1)).Concat(new[] { -1 }), asked);
			Assert.Equal("7.3", _app.CurrentProfile.ConfigVersion);
			// MenuPosition comes from each app's Position, so ordering by it gives the declared
			// order.
			Assert.Equal(apps, _app.CurrentProfile.Apps.OrderBy(a => a.MenuPosition).Select(a => a.AppName.ToString()));
			// The apps must also be stored in the database under the current profile.
			Assert.Equal(apps.Length, Database.GetConnection(CancellationToken.None).Table<Transport.Mobile.Logistics.Data.App>()
				.Where(a => a.ProfileId == _app.CurrentProfile.CurrentProfileId).CountAsync().Result);
		}
	}
}

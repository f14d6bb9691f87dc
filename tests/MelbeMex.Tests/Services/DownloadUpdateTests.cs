using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using MelbeMex.Services.DownloadUpdates;
using MelbeMex.Sys.Config;
using Xunit;

namespace MelbeMex.Tests.Services
{
	public class DownloadUpdateTests : IDisposable
	{
		/// <summary>
		/// Each test gets its own temporary folder, which Dispose deletes.
		/// </summary>
		readonly string _dir = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));
		readonly List<int> _requests = new List<int>();

		public void Dispose()
		{
			if (Directory.Exists(_dir))
				Directory.Delete(_dir, true);
		}

		ConfigDownloadUpdate Provider()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<section key='Config'/>");
			doc.DocumentElement.SetAttribute("InstallFolder", _dir);
			doc.DocumentElement.SetAttribute("InstallFileType", "zip");
			ConfigDownloadUpdate provider = new ConfigDownloadUpdate();
			provider.Initialise("Config", new ConfigurationSection(doc.DocumentElement));
			// Records every segment number the provider asks for, in the order it asks.
			provider.OnDownloadSegment += (name, segment) => _requests.Add(segment);
			return provider;
		}

		static SegmentData[] Segment(byte[] file, int number, int size)
		{
			// Segment n starts at n * size, and the last one may be shorter.
			return new[] { new SegmentData(number, file.Skip(number * size).Take(size).ToArray()) };
		}

		static byte[] Zip(params string[] namesAndTexts)
		{
			MemoryStream memory = new MemoryStream();
			using (ZipOutputStream zip = new ZipOutputStream(memory))
				for (int i = 0; i < namesAndTexts.Length; i += 2)
				{
					zip.PutNextEntry(new ZipEntry(namesAndTexts[i]));
					byte[] bytes = Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
					zip.Write(bytes, 0, bytes.Length);
				}
			return memory.ToArray();
		}

		[Fact]
		public void UpdateIsDownloadedInSegmentsVerifiedAndInstalledByItsScript()
		{
			string output = Path.Combine(_dir, "out");
			byte[] file = Zip("VELTEVEXScript.xml", "<Script><Extract Destination='" + output + "'/></Script>", "a.txt", "new config");
			// The checksum is the sum of all bytes, truncated to uint.
			uint sum = (uint)file.Sum(b => (long)b);
			// Rounds up so three segments cover the file. For example, 100 bytes gives a size of
			// 34 and segments of 34, 34 and 32 bytes.
			int size = (file.Length + 2) / 3;
			ConfigDownloadUpdate provider = Provider();
			int verifies = 0;
			List<bool> ready = new List<bool>();
			List<int> progress = new List<int>();
			string error = null;
			ManualResetEvent done = new ManualResetEvent(false);
			provider.OnRetrieveVerify += name => verifies++;
			provider.OnUpdateReady += (name, force) => ready.Add(force);

			provider.NewUpdateToDownload(1, 2, 3, sum);
			// _requests.Count is read on every pass because each delivered segment triggers the
			// next request.
			for (int i = 0; i < _requests.Count; i++)
				provider.SegmentsDownloaded(1, 2, 3, Segment(file, _requests[i], size));
			Assert.Equal(new[] { 0, 1, 2 }, _requests);
			Assert.Equal(1, verifies);

			// a wrong checksum starts the download again
			provider.VerifyDownload(sum + 1, (uint)file.Length, 3);
			Assert.Equal(DownloadUpdateState.DownloadingFile, provider.State);
			for (int i = 3; i < _requests.Count; i++)
				provider.SegmentsDownloaded(1, 2, 3, Segment(file, _requests[i], size));
			// The restart asks for segments 0 to 2 again, giving six requests in all.
			Assert.Equal(6, _requests.Count);
			provider.VerifyDownload(sum, (uint)file.Length, 3);
			Assert.Equal(DownloadUpdateState.ReadyToInstall, provider.State);
			Assert.Equal(new[] { false }, ready);
			// The saved file name is built from the section key and the first two version numbers.
			string saved = Path.Combine(_dir, "Config1_2.zip");
			Assert.Equal(file, File.ReadAllBytes(saved));

			// the same version again is taken from the saved file
			provider = Provider();
			provider.OnUpdateReady += (name, force) => ready.Add(force);
			provider.OnInstallProgress += (name, percent, message) => progress.Add(percent);
			provider.OnInstallComplete += name => done.Set();
			provider.OnInstallError += (name, message) => { error = message; done.Set(); };
			provider.NewUpdateToDownload(1, 2, 3, sum);
			// A second provider finds the saved file. It reports ready with force true and
			// requests no segments.
			Assert.Equal(new[] { false, true }, ready);
			Assert.Equal(6, _requests.Count);

			provider.StartInstall();
			Assert.True(done.WaitOne(10000));
			Assert.Null(error);
			Assert.Equal(new[] { 100 }, progress);
			Assert.Equal("new config", File.ReadAllText(Path.Combine(output, "a.txt")));
			// The return to READY happens after the completion event, so it is awaited rather than
			// asserted at once.
			Assert.True(SpinWait.SpinUntil(() => provider.State == DownloadUpdateState.READY, 3000));
		}

		[Theory]
		[InlineData(2, 1)]
		[InlineData(3, 0)]
		public void AbortedDownloadResumesOnlyForTheSameVersion(int minor, int nextSegment)
		{
			byte[] file = { 1, 2, 3, 4 };
			ConfigDownloadUpdate provider = Provider();
			provider.NewUpdateToDownload(1, 2, 2, 10);
			provider.SegmentsDownloaded(1, 2, 2, Segment(file, 0, 2));
			provider.AbortDownload();
			// A segment arriving after the abort is ignored and triggers no new request.
			provider.SegmentsDownloaded(1, 2, 2, Segment(file, 1, 2));
			Assert.Equal(DownloadUpdateState.DownloadAborted, provider.State);
			Assert.Equal(new[] { 0, 1 }, _requests);

			provider.NewUpdateToDownload(1, minor, 2, 10);
			Assert.Equal(DownloadUpdateState.DownloadingFile, provider.State);
			Assert.Equal(new[] { 0, 1, nextSegment }, _requests);
		}
	}
}

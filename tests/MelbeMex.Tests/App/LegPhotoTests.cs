using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs.Delivery;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Xunit;

namespace MelbeMex.Tests.App
{
	/// <summary>A photo the driver takes on a leg's screen, on its way to the MCC.</summary>
	[Collection("ServicesList")]
	public class LegPhotoTests
	{
		readonly AppSession _app = AppSession.Get();

		[Fact]
		public void ACameraPhotoOnALegReachesTheMccWhole()
		{
			MccPeer.LoggedIn(_app);
			MccPeer peer = MccPeer.Get(_app);
			IJob job = CreateJobSegment.CreateJob(JobTypes.Simple);
			job.DispatchId = 15300;
			ILeg leg = new Leg { LegId = 15301, DispatchId = 15300, LegNumber = 1, Status = LegStatus.Started };
			leg.Location.Latitude = leg.Location.Longitude = 10;
			ILegAction photo = UnitCreateLegActionSegment.CreateLegAction(LegActionTypes.Photo);
			photo.LegId = 15301;
			photo.LegActionId = 153010;
			leg.AddLegAction(photo);
			job.AddLeg(leg);
			peer.SendHandled(_app, new CreateJobSegment { AllocationId = 15300, Job = job }, MCCPacketType.Job);
			ShellJob made = _app.Model<JobsModel>("Jobs").FindJob(15300);
			TripQuestionTests.NoAlerts();
			var main = TripQuestionTests.Main();
			Host.Send(() => main.ShowJob(made));

			TripQuestionTests.Tap(DelayReasonTests.Find(main, v => v is TextView && ((TextView)v).Text == "Add Photo"));
			HostRequest camera = Host.Requests.Last(r => r.OutputFile != null);
			var random = new Random(1);
			using (var picture = new Bitmap(400, 300)) // a camera's noisy picture: some 70 KB as a JPEG
			{
				for (int y = 0; y < picture.Height; y++)
					for (int x = 0; x < picture.Width; x++)
						picture.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
				picture.Save(camera.OutputFile, ImageFormat.Jpeg);
			}
			Host.Answer(camera, Result.Ok, new Intent());
			Host.WaitIdle();
			byte[] stored = made.GetPhotosForLeg(15301).Single().Image;

			var sent = peer.Expect(MccPeer.Logistics, (int)LogisticsSegmentTypes.JobLegComplete, s => new JobLegCompletedSegment(s).LegId == 15301);
			ServiceContainer.Resolve<JobsViewModel>().CompleteSelectedLeg();
			PhotoCompletedLegAction taken = new JobLegCompletedSegment(sent()).CompletedActions.OfType<PhotoCompletedLegAction>().Single();
			Assert.Equal(stored, taken.Image);
		}
	}
}

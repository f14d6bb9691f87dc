using System.Threading;
using Android.Locations;
using Android.OS;
using Xunit;

namespace MelbeMex.Tests.App
{
	[Collection("ServicesList")]
	public class LocationFixTests
	{
		readonly AppSession _app = AppSession.Get();

		[Fact]
		public void AFixFromTheLocationManagerIsAFixWithItsSatellites()
		{
			var extras = new Bundle();
			extras.PutInt("satellites", 7);
			LocationManager.Deliver(new Location(LocationManager.GpsProvider) { Latitude = -33.87, Longitude = 151.21, Extras = extras });

			// Location handling is asynchronous, so wait up to three seconds for this latitude
			// rather than for any earlier fix.
			Assert.True(SpinWait.SpinUntil(() => _app.Gps.LastLocation != null && _app.Gps.LastLocation.Latitude == -33.87, 3000));
			Assert.True(_app.Gps.LastLocation.Fix);
			Assert.Equal(7, _app.Gps.LastLocation.SatelliteCount);
		}
	}
}

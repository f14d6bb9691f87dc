using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using Xunit;

namespace MelbeMex.Tests.App
{
	[Collection("ServicesList")]
	public class SaveTests
	{
		readonly AppSession _app = AppSession.Get();

		// The MCC's driver-points replies arrive together at login: the models save them at once.
		[Fact]
		public void ModelsSavingAtOnceKeepTheirOwnTransactions()
		{
			for (int round = 0; round < 20; round++)
				Task.WaitAll(Enumerable.Range(1, 4).Select(k => Database.GetConnection(CancellationToken.None)
					.InsertAllAsync(Enumerable.Range(0, 50).Select(n => new RuleData { ProfileId = -k, RuleId = n }).ToList())).ToArray());

			Assert.Equal(4000, Database.GetConnection(CancellationToken.None).Table<RuleData>().Where(r => r.ProfileId < 0).CountAsync().Result);
		}
	}
}

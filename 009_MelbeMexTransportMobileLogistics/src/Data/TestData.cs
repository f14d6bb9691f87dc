/*
 * Exposes an empty object array as shared static data that callers can replace.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Data
{
	public static class TestData
	{
		#region Static Properties

		public static object[] All = new object[] { };

		#endregion
	}
}

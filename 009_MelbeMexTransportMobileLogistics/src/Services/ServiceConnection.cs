/*
 * Turns Android's service-binding callbacks into a .NET event: when the bound service connects,
 * its binder is handed to OnAndroidServiceConnected subscribers, and disconnection is ignored.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace MelbeMex.Transport.Mobile.Logistics.Services
{
	public class ServiceConnection : Java.Lang.Object, IServiceConnection
	{
		/// <summary>
		/// Occurs when [on android service connected].
		/// </summary>
		public event ServiceConnected OnAndroidServiceConnected;

		public ServiceConnection()
		{
		}

		public void OnServiceConnected(ComponentName className, IBinder binder)
		{
			// With no subscriber attached, the binder is simply dropped, so handlers must be added
			// before the connection arrives.
			if (OnAndroidServiceConnected != null)
			{
				OnAndroidServiceConnected(binder);
			}
		}

		public void OnServiceDisconnected(ComponentName className)
		{
		}
	}
}

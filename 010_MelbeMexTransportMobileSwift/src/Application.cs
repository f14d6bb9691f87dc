/*
 * Android application object that stores itself in a static field, so Context() can hand out the
 * application context anywhere. On creation it sends unhandled Android exceptions to the log,
 * registers the shared services and gives the status-bar view model the device's Android ID.
 */
using System;
using System.IO;
using Android.OS;
using Android.Runtime;
using log4net;
using MelbeMex.Transport.Mobile.Logistics;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Swift
{
    [Android.App.ApplicationAttribute(Label = "Swift", Theme = "@style/LogisticsTheme.Main")]
    public class Application : Android.App.Application
    {
        static readonly ILog _log = Logger.Create(typeof(Application));

        static Application _instance = null;

        public Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            // Set when the runtime creates the application object. Context() returns null before
            // that.
            _instance = this;
        }

        public override void OnCreate()
        {
            base.OnCreate();

            _log.Info("Creating");

            Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += LogException;

            ServiceRegistrar.Startup();
            _statusBarViewModel = ServiceContainer.Resolve<StatusBarViewModel>();
            _statusBarViewModel.DeviceID = MelbeMex.Transport.Mobile.Logistics.Utilities.AndroidExtensions.GetAndroidID(this);
        }

        StatusBarViewModel _statusBarViewModel;

        public static Android.Content.Context Context()
        {
            return _instance;
        }

        public void LogException(object sender, Android.Runtime.RaiseThrowableEventArgs e)
        {
            _log.Error("Caught unhandled exception");
            _log.Error(e.Exception);
            // Marking the exception handled stops the runtime from rethrowing it, so the app keeps
            // running after logging.
            e.Handled = true;
        }
    }
}

/*
 * Declares an Android fragment that, on construction, creates a logger and resolves the shared
 * buttons and safe-journey view models from the service container; it overrides no lifecycle
 * methods, so it builds no view of its own.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.SafeJourney
{
    public class SafeJourneyDeclareFragment : Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(MessagesFragment));
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly SafeJourneyViewModel _safeJourneyViewModel = ServiceContainer.Resolve<SafeJourneyViewModel>();   
    }

}

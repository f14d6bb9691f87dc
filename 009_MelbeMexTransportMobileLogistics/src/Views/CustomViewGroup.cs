/*
 * A ViewGroup that places no children. On Kenwood hand-held hardware in kiosk mode it intercepts
 * every touch so none reach its children; otherwise touches are handled normally.
 */
using Android.Content;
using Android.Views;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Views
{
    public class CustomViewGroup : ViewGroup
    {
        public CustomViewGroup(Context context) : base(context)
        {
            _appSettingViewModel = ServiceContainer.Resolve<AppSettingsViewModel>();
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            // Returning true sends the whole gesture to this group instead of to its children.
            if (ServiceContainer.Hardware == HardwareType.Kenwood_Hand_Held && _appSettingViewModel.IsKioskMode)
                return true;

            return base.OnInterceptTouchEvent(ev);
        }

        private AppSettingsViewModel _appSettingViewModel;
    }
}

/*
 * Shows a disclaimer title and text taken from the login view model inside the login screen. When
 * the fragment resumes it puts Accept and Decline on the shared button bar. Accept records
 * acceptance on both the view model and the hosting LoginActivity, and Decline closes the hosting
 * activity. The fragment must be hosted by a LoginActivity, because the cast result is used
 * without a check.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class DisclaimerFragment : Fragment
    {
        private readonly LoginViewModel _loginViewModel = ServiceContainer.Resolve<LoginViewModel>();
        private LoginActivity _activity;
        private TextView _tvDisclaimer;
        private TextView _tvTitle;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.DisclaimerLayout, container, false);
            // `as` yields null under any other host, and the typeface calls below would then fail.
            _activity = Activity as LoginActivity;
            _tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvDisclaimer = view.FindViewById<TextView>(Resource.Id.tvDisclaimer);

            _activity.SetTitleTypeface(_tvTitle);
            _activity.SetGeneralTypeface(_tvDisclaimer);
            _tvTitle.Text = _loginViewModel.DisclaimerTitle;
            _tvDisclaimer.Text = _loginViewModel.DisclaimerText;
            return view;
        }

        public override void OnResume()
        {
            base.OnResume();
            var bvm = Utilities.ServiceContainer.Resolve<ButtonsViewModel>();

            // Clears whatever buttons the previous screen left on the shared bar before adding
            // this screen's two.
            bvm.RefreshUI(() =>
            {
                bvm.ClearButtons();
                bvm.AddButton("Accept", Resource.Drawable.ok, AcceptButton_Click);
                bvm.AddButton("Decline", Resource.Drawable.cancel, DeclineButton_Click);
            });
        }

        public override void OnPause()
        {
            base.OnPause();
        }
        private void DeclineButton_Click(object sender, EventArgs e)
        {
            // Finish closes the whole hosting activity, not only this fragment.
            Activity.Finish();
        }

        private void AcceptButton_Click(object sender, EventArgs e)
        {
            _loginViewModel.AcceptDisclaimer();
            _activity.AcceptDisclaimer();
        }
    }
}

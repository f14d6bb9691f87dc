/*
 * Compose screen for a new safe-journey message. It focuses the text box and shows the keyboard
 * when the view is created, and hides the keyboard on pause. On resume it puts Send and Cancel
 * buttons in the shared bar. Send rejects blank text, passes the text and the selected entry's
 * SjpId to SendSJPMessage, and posts a status line. Both Send and Cancel press back twice.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.SafeJourney
{
    public class SafeJourneyMessageNewFragment : Android.App.Fragment
    {
        private BaseActivity _activity;
        private TextView _tvMessageLabel;
        private EditText _etMessage;

        private readonly SafeJourneyViewModel _safejourneyViewModel = ServiceContainer.Resolve<SafeJourneyViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);
            // Kept for the whole attachment; it is null if the host is not a BaseActivity.
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.MessageNewFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _tvMessageLabel = View.FindViewById<TextView>(Resource.Id.tvMessageLabel);
            _etMessage = View.FindViewById<EditText>(Resource.Id.etMessage);
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);

            _activity.RunOnUiThread(delegate
            {
                _activity.SetTitleTypeface(tvTitle);
            });

            // Focus is requested first so that the keyboard opens for the message box.
            _etMessage.RequestFocus();
            _activity.ShowKeyboard(_etMessage);
        }

        public override void OnResume()
        {
            base.OnResume();

            _buttonsViewModel.RefreshUI(delegate
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Send", Resource.Drawable.play, SendButton_Click);
                _buttonsViewModel.AddButton("Cancel", Resource.Drawable.cancel, CancelButton_Click);
            });

            _activity.RunOnUiThread(delegate
            {
                _activity.SetTypefaceToSettings(_tvMessageLabel);
                _activity.SetTypefaceToSettings(_etMessage);
            });
        }

        public override void OnPause()
        {
            base.OnPause();
            // Hides the keyboard whenever the screen leaves the foreground, not only after Send or
            // Cancel.
            _activity.HideKeyboard(_etMessage);
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Back is pressed twice, so the screen returns two steps rather than one.
            _activity.OnBackPressed();
            _activity.OnBackPressed();
        }

        private void SendButton_Click(object sender, EventArgs e)
        {
            // Text made only of spaces counts as empty, but the untrimmed text is what gets sent.
            if (_etMessage.Text.Trim() == string.Empty)
            {
                _activity.Message("MESSAGE EMPTY", "Message is empty. Please type message");
                return;
            }

           
            _safejourneyViewModel.SendSJPMessage(_safejourneyViewModel.SelectedSJP.SjpId, _etMessage.Text);


            // The status text is posted right after the send call returns, and the two back
            // presses follow it.
            ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Message Sent", true);
            _activity.OnBackPressed();
            _activity.OnBackPressed();
        }
    }
}

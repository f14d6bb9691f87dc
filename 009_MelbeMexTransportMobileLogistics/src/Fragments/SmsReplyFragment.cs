/*
 * Replies to the SMS held in PhoneViewModel.SelectedSmsMessage. The recipient label shows the
 * sender's Person, or Number when Person is empty, and focus goes straight to the message field.
 * OnResume sets Send and Cancel buttons. Send checks the message, sends it to the selected
 * message's Number and goes back.
 */
using System;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;

using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    internal class SmsReplyFragment : Android.App.Fragment
    {
        private BaseActivity _activity;
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly PhoneViewModel _phoneViewModel = ServiceContainer.Resolve<PhoneViewModel>();
        private LinearLayout _layTo;
        private TextView _tvMessageLabel;
        private EditText _etMessage;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.SmsReplyFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _layTo = View.FindViewById<LinearLayout>(Resource.Id.layTo);
            _tvMessageLabel = View.FindViewById<TextView>(Resource.Id.tvMessageLabel);
            _etMessage = View.FindViewById<EditText>(Resource.Id.etMessage);
            var tvTo = View.FindViewById<TextView>(Resource.Id.tvTo);
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
            });

            // The Person-to-Number fallback only affects what is displayed; the reply itself
            // always goes to Number in SendButton_Click.
            tvTo.Text = _phoneViewModel.SelectedSmsMessage.Person;
            if (tvTo.Text == string.Empty)
            {
                tvTo.Text = _phoneViewModel.SelectedSmsMessage.Number;
            }

            // This screen has no recipient input, so the keyboard opens on the message at once.
            _etMessage.RequestFocus();
            _activity.ShowKeyboard(_etMessage);
        }

        public override void OnResume()
        {
            base.OnResume();

            // The button set is cleared and rebuilt on each resume, replacing whatever the
            // previous screen had installed.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Send", Resource.Drawable.play, SendButton_Click);
                _buttonsViewModel.AddButton("Cancel", Resource.Drawable.cancel, CancelButton_Click);
            });

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTypefaceToSettings(_layTo);
                _activity.SetTypefaceToSettings(_tvMessageLabel);
                _activity.SetTypefaceToSettings(_etMessage);
            });
        }

        public override void OnPause()
        {
            _activity.HideKeyboard(_etMessage);
            base.OnPause();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            _activity.OnBackPressed();
        }

        private void SendButton_Click(object sender, EventArgs e)
        {
            // Text made only of whitespace is rejected, while accepted text is sent as typed,
            // without trimming.
            if (_etMessage.Text.Trim() == string.Empty)
            {
                _activity.Message("EMPTY", "Message is empty. Please type message first");
                return;
            }
            // Unlike SmsNewFragment, no Clear call follows the send, so the selection is left in
            // place for the screen the back press returns to.
            _phoneViewModel.SendSmsMessage(_etMessage.Text, _phoneViewModel.SelectedSmsMessage.Number);
            _activity.OnBackPressed();
        }
    }
}

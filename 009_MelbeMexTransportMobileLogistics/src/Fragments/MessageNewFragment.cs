/*
 * Lets the user type a free-text message and sends it either as a new message or as a reply to the
 * message currently selected in the shared JobsViewModel. After sending, it returns to the
 * "Messages" back-stack entry. OnViewCreated focuses the input and opens the keyboard, OnResume
 * puts Send and Cancel into the shared button bar, and OnPause hides the keyboard again. Every
 * callback after OnAttach uses the activity cached there.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using ZXing.Mobile;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{

    class MessageNewFragment : Fragment
    {        
        private readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private BaseActivity _activity;
        private TextView _tvMessageLabel;
        private EditText _etMessage;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            // The `as` cast gives null when the host is not a BaseActivity, and every later method
            // dereferences _activity without checking.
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

            var title = View.FindViewById<TextView>(Resource.Id.tvTitle);

            _activity.RunOnUiThread(() => { _activity.SetTitleTypeface(title); });
            
            _etMessage.RequestFocus();
            _activity.ShowKeyboard(_etMessage);
        }

        public override void OnResume()
        {
            base.OnResume();

            // The button bar is shared with other fragments, so on every resume it is cleared and
            // refilled with buttons wired to this fragment's handlers.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Send", Resource.Drawable.play, SendButton_Click);
                _buttonsViewModel.AddButton("Cancel", Resource.Drawable.cancel, CancelButton_Click);
            });

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTypefaceToSettings(_tvMessageLabel);
                _activity.SetTypefaceToSettings(_etMessage);
            });
        }

        public override void OnPause()
        {
            base.OnPause();
            _activity.HideKeyboard(_etMessage);
        }

        void CancelButton_Click(object sender, EventArgs e)
        {            
            _activity.OnBackPressed();
            _activity.OnBackPressed();
        }

        void SendButton_Click(object sender, EventArgs e)
        {
            // Text made only of whitespace counts as empty, but the untrimmed text is what gets
            // sent.
            if (_etMessage.Text.Trim() == string.Empty)
            {
                _activity.Message("MESSAGE EMPTY", "Message is empty. Please type message");
                return;
            }

            // A selected message puts the screen into reply mode. It is cleared after the reply so
            // the next message typed here goes out as a new one.
            if (_jobsViewModel.SelectedMessage == null)
            {
                _jobsViewModel.SendMessage(_etMessage.Text);
            }
            else
            {
                _jobsViewModel.ReplyToMessage(_etMessage.Text);
                _jobsViewModel.SelectedMessage = null;
            }

            ServiceContainer.Resolve<StatusBarViewModel>().UpdateStatusText("Message Sent", true);
            // Pops back to the entry named "Messages" without the Inclusive flag, so that entry
            // stays on top of the stack.
            FragmentManager.PopBackStack("Messages", PopBackStackFlags.None);
        }
    }
}

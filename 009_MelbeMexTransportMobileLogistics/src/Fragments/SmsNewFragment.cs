/*
 * Composes and sends a new SMS, either to a contact already held in PhoneViewModel.PhoneNumber or
 * to a number typed by hand. OnViewCreated picks one of two recipient modes from PhoneNumber.Name.
 * With a name, the name is shown in a label and the number field is hidden; without one, the
 * editable number field is shown. The clear icon returns the screen to manual mode, and the bottom
 * buttons set in OnResume send, open the phone book or go back. SendButton_Click checks both
 * fields, prefers the stored contact's number over typed text, sends through the view model and
 * then clears it.
 */
using System;

using Android.App;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;

using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    internal class SmsNewFragment : Android.App.Fragment
    {
        /// <summary>
        /// Set in OnAttach by an as-cast, so it is null unless the host activity derives from
        /// BaseActivity.
        /// </summary>
        private BaseActivity _activity;
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly PhoneViewModel _phoneViewModel = ServiceContainer.Resolve<PhoneViewModel>();
        private LinearLayout _layTo;
        private TextView _tvMessageLabel;
        private TextView _tvTo;
        private EditText _etTo;
        private EditText _etMessage;
        private ImageView _ivClearTo;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.SmsNewFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _layTo = View.FindViewById<LinearLayout>(Resource.Id.layTo);
            _tvMessageLabel = View.FindViewById<TextView>(Resource.Id.tvMessageLabel);
            _tvTo = View.FindViewById<TextView>(Resource.Id.tvTo);
            _etTo = View.FindViewById<EditText>(Resource.Id.etTo);
            _etMessage = View.FindViewById<EditText>(Resource.Id.etMessage);
            _ivClearTo = View.FindViewById<ImageView>(Resource.Id.ivClear);
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
            });

            // Manual mode: with no stored contact name, focus and the keyboard go to the number
            // field.
            if (string.IsNullOrEmpty(_phoneViewModel.PhoneNumber.Name))
            {
                _etTo.RequestFocus();
                _activity.ShowKeyboard(_etTo);
            }
            else
            {
                // Contact mode: the name replaces the number field, the clear icon lets the user
                // drop the contact, and the keyboard opens on the message instead.
                _tvTo.Text = _phoneViewModel.PhoneNumber.Name;
                _tvTo.Visibility = ViewStates.Visible;
                _etTo.Visibility = ViewStates.Gone;
                _ivClearTo.Visibility = ViewStates.Visible;
                _etMessage.RequestFocus();
                _activity.ShowKeyboard(_etMessage);
            }

            _etTo.TextChanged += To_TextChanged;
            _ivClearTo.Click += ClearTo_Click;
        }

        public override void OnResume()
        {
            base.OnResume();

            _activity.RunOnUiThread(() =>
            {
                _activity.SetTypefaceToSettings(_layTo);
                _activity.SetTypefaceToSettings(_tvMessageLabel);
                _activity.SetTypefaceToSettings(_etMessage);
            });

            // The button set is cleared and rebuilt on every resume, so coming back from
            // PhoneBookFragment restores Send, Phonebook and Cancel for this screen.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Send", Resource.Drawable.play, SendButton_Click);
                _buttonsViewModel.AddButton("Phonebook", Resource.Drawable.phonebook, PhoneBookButton_Click);
                _buttonsViewModel.AddButton("Cancel", Resource.Drawable.cancel, CancelButton_Click);
            });
        }

        public override void OnPause()
        {
            // Both fields are told to hide the keyboard because focus may sit on either one,
            // depending on the recipient mode.
            _activity.HideKeyboard(_etTo);
            _activity.HideKeyboard(_etMessage);
            base.OnPause();
        }

        private void To_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            if (_etTo.Text == string.Empty)
            {
                // Invisible rather than Gone keeps the icon's space in the layout, so the row does
                // not shift when the first character is typed or the last one is deleted.
                _ivClearTo.Visibility = ViewStates.Invisible;
            }
            else
            {
                _ivClearTo.Visibility = ViewStates.Visible;
            }
        }

        private void ClearTo_Click(object sender, EventArgs e)
        {
            // Returns to manual mode: the stored contact is cleared along with both recipient
            // views, and the icon stays hidden until a number is typed.
            _phoneViewModel.Clear();
            _etTo.Text = string.Empty;
            _tvTo.Text = string.Empty;
            _etTo.Visibility = ViewStates.Visible;
            _tvTo.Visibility = ViewStates.Gone;
            _ivClearTo.Visibility = ViewStates.Invisible;
        }

        private void PhoneBookButton_Click(object sender, EventArgs e)
        {
            _activity.ReplaceContentFragment(new PhoneBookFragment(), "PhoneBook");
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            _activity.OnBackPressed();
        }

        private void SendButton_Click(object sender, EventArgs e)
        {
            // Trim is used only for the check. A message of spaces alone is rejected, but accepted
            // text is sent untrimmed.
            if (_etMessage.Text.Trim() == string.Empty)
            {
                _activity.Message("MESSAGE EMPTY", "Message is empty. Please type message");
                return;
            }

            // A recipient counts as present if either a contact name is stored or the number field
            // has text.
            if (string.IsNullOrEmpty(_phoneViewModel.PhoneNumber.Name) && _etTo.Text == string.Empty)
            {
                _activity.Message("NUMBER EMPTY", "Number is empty. Please type phone number");
                return;
            }

            var to = _etTo.Text;

            // A stored contact wins. With a Name stored, the contact's PhoneNumber is used and the
            // hidden field's text is ignored; with Name empty, the typed text goes out as it is.
            if (!string.IsNullOrEmpty(_phoneViewModel.PhoneNumber.Name))
            {
                to = _phoneViewModel.PhoneNumber.PhoneNumber;
            }

            _phoneViewModel.SendSmsMessage(_etMessage.Text, to);
            // Clearing after the send means SmsNewFragment opens in manual mode next time, unless
            // PhoneNumber.Name is set again first.
            _phoneViewModel.Clear();
            _activity.OnBackPressed();
        }
    }
}

/*
 * Runs a phone dial screen: a twelve-key keypad, a number display with a phonebook name
 * suggestion, and a button bar that is rebuilt for the current call state. Key presses and bar
 * buttons call into PhoneViewModel. Changes come back through its PropertyChanged events, which
 * this fragment listens to only between OnResume and OnPause. The keypad list is built in
 * OnViewCreated, and LoadButtons later enables or disables it. _currentButtonState records which
 * call state the bar was last built for, so repeated state notifications do not rebuild it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using MelbeMex.Services.Phone;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    /// <summary>
    /// PhoneFragment is a class that represents a fragment to dial numbers and communicate with another party using phone
    /// </summary>
    public class PhoneFragment : Fragment
    {
        /// <summary>
        /// Both view models come from ServiceContainer when the fragment is constructed, so they
        /// are available before any lifecycle callback runs.
        /// </summary>
        readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        readonly PhoneViewModel _phoneViewModel = ServiceContainer.Resolve<PhoneViewModel>();
        /// <summary>
        /// Set in OnAttach and dereferenced without checks throughout, so the host activity must be
        /// a BaseActivity.
        /// </summary>
        private BaseActivity _activity;
        private TextView _tvPhoneNumber, _tvNumberMatch;
        private float _textSizePhoneNumber;
        private float _textSizeButtonNumbers;
        private float _textSizeButtonChars;
        /// <summary>
        /// The phone state the button bar and keypad were last configured for;
        /// PhoneViewModel_OnPhoneStateChanged compares against it to skip redundant rebuilds.
        /// </summary>
        PhoneStateEnum _currentButtonState;
        /// <summary>
        /// The twelve key layouts (0 to 9, star, hash) in that order. Each holds the key's text as
        /// child 0 and, for digit keys only, a letters label as child 1.
        /// </summary>
        List<LinearLayout> _keyboardButtons;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
			
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.PhoneFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // Font sizes are derived from the activity's DeviceHeight with factors 6, 5 and 3, and
            // must be set before SetPhoneButtons applies them to the keys.
            _textSizePhoneNumber = Utility.GetPercent(_activity.DeviceHeight, 6);
            _textSizeButtonNumbers = Utility.GetPercent(_activity.DeviceHeight, 5);
            _textSizeButtonChars = Utility.GetPercent(_activity.DeviceHeight, 3);

            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvPhoneNumber = View.FindViewById<TextView>(Resource.Id.tvPhoneNumber);
            _tvNumberMatch = View.FindViewById<TextView>(Resource.Id.tvNumberMatch);

            // Builds _keyboardButtons here, before OnResume, because LoadButtons in OnResume
            // iterates that list.
            SetPhoneButtons();

            SetPhoneNumberText();

            _tvNumberMatch.Click += NumberMatch_Click;
						
            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
                _activity.SetGeneralTypeface(_tvNumberMatch);

                _activity.SetTypeface(_tvPhoneNumber, "fonts/effra_regular.ttf", _textSizePhoneNumber);
            });
        }

        /// <summary>
        /// The subscription is paired with the removal in OnPause, so repeated resume/pause cycles
        /// never stack duplicate handlers that would run once per subscription.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            LoadButtons();
            
            _phoneViewModel.PropertyChanged += PhoneViewModelPropertyChanged;
        }

        public override void OnPause()
        {
            base.OnPause();

            _phoneViewModel.PropertyChanged -= PhoneViewModelPropertyChanged;
        }

        #region Control Handlers
        /// <summary>
        /// Handler for number or char buttons.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PhoneButtons_Click(object sender, EventArgs e)
        {
            // What a key press does depends on the state. In Idle the key text is appended to the
            // number. In Connected its first character is sent as a DTMF tone, so pressing "5"
            // sends '5'. In every other state the press is ignored.
            if (_phoneViewModel.PhoneState == PhoneStateEnum.Idle)
            {
                String number = GetButtonText(sender as LinearLayout);

                _phoneViewModel.AppendToPhoneNumber(number);
            }
            else if (_phoneViewModel.PhoneState == PhoneStateEnum.Connected)
            {
                String number = GetButtonText(sender as LinearLayout);

                _phoneViewModel.DtmfPressed(number.ToCharArray()[0]);
            }
        }

        /// <summary>
        /// Handler for backspace button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BackspaceButton_Click(object sender, EventArgs e)
        {
            // Editing the number is only allowed while idle, so a call in progress cannot have its
            // number changed.
            if (_phoneViewModel.PhoneState == PhoneStateEnum.Idle)
            {
                _phoneViewModel.BackspacePhoneNumber();
            }
        }

        /// <summary>
        /// Handler for long click of backspace button 
        /// </summary>
        private void BackspaceButton_LongClick()
        {
            if (_phoneViewModel.PhoneState == PhoneStateEnum.Idle)
            {
                _phoneViewModel.Clear();
            }
        }

        /// <summary>
        /// Handler for call button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CallButton_Click(object sender, EventArgs e)
        {
            // Starts a call only when a number has been entered or chosen.
            if (!string.IsNullOrEmpty(_phoneViewModel.PhoneNumber.PhoneNumber))
            {
                _phoneViewModel.StartCall();
            }
        }
        /// <summary>
        /// Handler for hang up button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HangUpButton_Click(object sender, EventArgs e)
        {
            _phoneViewModel.StopCall();
        }

        /// <summary>
        /// Handler for pick up button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PickUpButton_Click(object sender, EventArgs e)
        {
            _phoneViewModel.PickUpCall();
        }

        /// <summary>
        /// Handler for reject button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RejectButton_Click(object sender, EventArgs e)
        {
            _phoneViewModel.StopCall();

            // Rebuilds the bar right away from whatever PhoneState the view model reports after
            // StopCall.
            LoadButtons();
        }

        /// <summary>
        /// Handler for phone book button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PhoneBookButton_Click(object sender, EventArgs e)
        {
            _activity.ReplaceContentFragment(new PhoneBookFragment(), "PhoneBook");
        }

        /// <summary>
        /// Handler for missed call button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MissedCallButton_Click(object sender, EventArgs e)
        {
            _activity.ReplaceContentFragment(new MissedCallsFragment(), "MissedCalls");
        }

        /// <summary>
        /// Handler for voice mail button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VoiceMailButton_Click(object sender, EventArgs e)
        {
            // Does nothing when no voicemail number is configured.
            if (string.IsNullOrEmpty(_phoneViewModel.VoiceMailNumber))
                return;

            // An empty Name makes SetPhoneNumberText show the formatted number rather than a
            // contact name.
            _phoneViewModel.PhoneNumber = new PhoneItem { PhoneNumber = _phoneViewModel.VoiceMailNumber, Name = string.Empty };

            _phoneViewModel.StartCall();
        }

        /// <summary>
        /// Handler for volume up button 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VolumeUpButton_Click(object sender, EventArgs e)
        {
            _phoneViewModel.VolumeUp();
        }

        /// <summary>
        /// Handler for volume down button 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VolumeDownButton_Click(object sender, EventArgs e)
        {
            _phoneViewModel.VolumeDown();
        }

        /// <summary>
        /// Handler for number match text view
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void NumberMatch_Click(object sender, EventArgs e)
        {
            // An empty suggestion means there is nothing to pick.
            if (_tvNumberMatch.Text == string.Empty)
                return;

            var phoneItem = _phoneViewModel.GetPhoneItemByName(_tvNumberMatch.Text);

            // Recreate it as a new class object so that PhoneNumber will always trigger PropertyChanged
            _phoneViewModel.PhoneNumber = new PhoneItem (phoneItem.ItemId, phoneItem.Name, phoneItem.PhoneNumber);
        }

        /// <summary>
        /// Handler for OnPhoneStateChanged event of phone view model
        /// </summary>
        void PhoneViewModel_OnPhoneStateChanged()
        {
            // Ignores notifications that leave the state unchanged. LoadButtons touches views, so
            // it is marshalled onto the UI thread.
            if (_currentButtonState == _phoneViewModel.PhoneState)
                return;

            _activity.RunOnUiThread(LoadButtons);
            
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Sets phone , char and 'state' button controls
        /// </summary>
        void SetPhoneButtons()
        {
            // Collects the keypad layouts in a fixed order. Each key starts enabled only if free
            // dialling is allowed and shares the one PhoneButtons_Click handler.
            this._keyboardButtons = new List<LinearLayout>
			{
				View.FindViewById<LinearLayout>(Resource.Id.layNumber0),
				View.FindViewById<LinearLayout>(Resource.Id.layNumber1),
				View.FindViewById<LinearLayout>(Resource.Id.layNumber2),
				View.FindViewById<LinearLayout>(Resource.Id.layNumber3),
				View.FindViewById<LinearLayout>(Resource.Id.layNumber4),
				View.FindViewById<LinearLayout>(Resource.Id.layNumber5),
				View.FindViewById<LinearLayout>(Resource.Id.layNumber6),
				View.FindViewById<LinearLayout>(Resource.Id.layNumber7),
				View.FindViewById<LinearLayout>(Resource.Id.layNumber8),
				View.FindViewById<LinearLayout>(Resource.Id.layNumber9),
				View.FindViewById<LinearLayout>(Resource.Id.layNumberStar),
				View.FindViewById<LinearLayout>(Resource.Id.layNumberHash)
			};
            var enable = _phoneViewModel.AllowFreeDial;

            foreach (var layNumber in _keyboardButtons)
            {
                layNumber.Enabled = enable;

                SetButtonTypefaces(layNumber);

                layNumber.Click += PhoneButtons_Click;
            }
        }

        void SetButtonTypefaces(LinearLayout layNumber)
        {
            // Child 0 is the key's main label. A second child exists only on digit keys and gets
            // the smaller letters font.
            var layButton = layNumber.GetChildAt(0);

            _activity.SetTypeface(layButton, "fonts/effra_regular.ttf", _textSizeButtonNumbers);

            //No chars for Star and Hash buttons
            if (layNumber.ChildCount == 2)
            {
                var layChars = layNumber.GetChildAt(1);

                _activity.SetTypeface(layChars, "fonts/effra_regular.ttf", _textSizeButtonChars);
            }
        }

        string GetButtonText(LinearLayout layNumber)
        {
            // Reads the key's value from its first child, which must be a TextView.
            return (layNumber.GetChildAt(0) as TextView).Text;
        }

        /// <summary>
        /// Loads buttons in button bar according to current phone state
        /// </summary>
        void LoadButtons()
        {
            // ClearButtons runs first, so the bar holds only the set for the current state. Idle
            // gets dial-related actions. Dialling, Ringing and Connected share hang-up and volume.
            // Incoming adds Answer and Reject. Any other state leaves the bar empty.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();

                switch (_phoneViewModel.PhoneState)
                {
                    case PhoneStateEnum.Idle:
                        _buttonsViewModel.AddButton("Backspace", Resource.Drawable.backspace, BackspaceButton_Click, (s, e) => BackspaceButton_LongClick());
                        _buttonsViewModel.AddButton("Call", Resource.Drawable.phone2, CallButton_Click);
                        _buttonsViewModel.AddButton("Phonebook", Resource.Drawable.phonebook, PhoneBookButton_Click);
                        _buttonsViewModel.AddButton("Missed Calls", Resource.Drawable.miss, MissedCallButton_Click);
                        _buttonsViewModel.AddButton("Voicemail", Resource.Drawable.recorder, VoiceMailButton_Click);
                        break;
                    case PhoneStateEnum.Dialling:
                    case PhoneStateEnum.Ringing:
                    case PhoneStateEnum.Connected:
                        _buttonsViewModel.AddButton("Hang Up", Resource.Drawable.hangup, HangUpButton_Click);
                        _buttonsViewModel.AddButton("+", Resource.Drawable.volume, VolumeUpButton_Click);
                        _buttonsViewModel.AddButton("-", Resource.Drawable.volume, VolumeDownButton_Click);
                        break;
                    case PhoneStateEnum.Incoming:
                        _buttonsViewModel.AddButton("Answer", Resource.Drawable.phone, PickUpButton_Click);
                        _buttonsViewModel.AddButton("Reject", Resource.Drawable.hangup, RejectButton_Click);
                        _buttonsViewModel.AddButton("+", Resource.Drawable.volume, VolumeUpButton_Click);
                        _buttonsViewModel.AddButton("-", Resource.Drawable.volume, VolumeDownButton_Click);
                        break;
                }
            });

            // Records the state the bar was built for, so PhoneViewModel_OnPhoneStateChanged can
            // tell when a rebuild is needed.
            _currentButtonState = _phoneViewModel.PhoneState;

            // Buttons are triggered when dialling out and in call
            _activity.RunOnUiThread(() =>
            {
                // The keypad follows AllowFreeDial, but it is always enabled while Connected so
                // DTMF tones can be sent. For example, with AllowFreeDial false it is disabled in
                // Idle and enabled in Connected.
                var enableButtons = _phoneViewModel.AllowFreeDial;

                if (_currentButtonState == PhoneStateEnum.Connected)
                    enableButtons = true;

                foreach (var layNumber in _keyboardButtons)
                {
                    layNumber.Enabled = enableButtons;
                }
            });
        }

        /// <summary>
        /// Handler for Phone view model property changed event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void PhoneViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Dispatches on the property name used as an event key; names not listed here are
            // ignored.
            if (e.PropertyName == "PhoneNumberChanged")
            {
                _activity.RunOnUiThread(SetPhoneNumberText);
            }
            else if (e.PropertyName == "PhoneStateChanged")
            {
                PhoneViewModel_OnPhoneStateChanged();
            }
            else if (e.PropertyName == "EmergencyCallFinished")
            {
                _activity.RunOnUiThread(() =>
                {
                    // Must use the PopBackStack from the activity here.
                    _phoneViewModel.PropertyChanged -= PhoneViewModelPropertyChanged;
                    // With PopBackStackFlags.None, entries above the "Summary" back-stack entry
                    // are popped and "Summary" itself stays on top.
                    _activity.FragmentManager.PopBackStack("Summary", PopBackStackFlags.None);
                });
            }
        }

        /// <summary>
        /// Sets phone number text view
        /// </summary>
        void SetPhoneNumberText()
        {
            // A known contact name takes priority and hides the suggestion. Otherwise the number
            // is shown formatted, with the closest phonebook name offered as a tappable
            // suggestion.
            if (!string.IsNullOrEmpty(_phoneViewModel.PhoneNumber.Name))
            {
                _tvPhoneNumber.Text = _phoneViewModel.PhoneNumber.Name;

                _tvNumberMatch.Text = string.Empty;

                return;
            }

            _tvPhoneNumber.Text = _phoneViewModel.FormatNumber(_phoneViewModel.PhoneNumber.PhoneNumber);

            _tvNumberMatch.Text = _phoneViewModel.GetCloseNameInPhonebook();
        }
        #endregion
    }
}

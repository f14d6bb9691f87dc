// ReSharper disable InconsistentNaming
namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    using System;

    using Activities;

    using Android.App;
    using Android.Content;
    using Android.OS;
    using Android.Views;
    using Android.Widget;

    using Data;

    using Utilities;

    using ViewModels;
    using Attributes = Android.Resource.Attribute;

    /// <summary>
    /// Shows the job view model's SelectedMessage as label and value rows in messageTable and
    /// publishes Play, Map, Delete and Reply actions through the shared ButtonsViewModel; it
    /// listens for view model changes only between OnResume and OnPause.
    /// </summary>
    public class MessageFragment : Fragment
    {
        #region Private Fields

        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

        private readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();

        /// <summary>
        /// Set in OnAttach; the other methods use it without a null check, so the host must be a
        /// BaseActivity.
        /// </summary>
        private BaseActivity _activity;

        private TableLayout _table;
       
        private ButtonsViewModel.Button _replyButton;

        private ButtonsViewModel.Button _deleteButton;

        private ButtonsViewModel.Button _playButton;
        
        /// <summary>
        /// Stays null when the message selected at view creation has no address, and LoadButtons
        /// then leaves Map out.
        /// </summary>
        private ButtonsViewModel.Button _mapButton;
        #endregion

        #region Override Methods

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.MessageFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // The table is looked up through the activity's view hierarchy, not through this
            // fragment's own view.
            _table = Activity.FindViewById<TableLayout>(Resource.Id.messageTable);

            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);  
                      
            // The buttons are built once per view and reused each time LoadButtons rebuilds the
            // list.
            _playButton = new ButtonsViewModel.Button("Play", Resource.Drawable.play, delegate { PlayClick(); });

            // Whether Map exists is decided by the message selected now; a later change of
            // SelectedMessage neither adds nor removes it.
            if (_jobsViewModel.SelectedMessage != null && _jobsViewModel.SelectedMessage.HasAddress)
            {
                _mapButton = new ButtonsViewModel.Button("Map", Resource.Drawable.map, MapButton_Click);
            }

            _replyButton = new ButtonsViewModel.Button("Reply", Resource.Drawable.reply, ReplyButton_Click);
            _deleteButton = new ButtonsViewModel.Button("Delete", Resource.Drawable.delete, delegate { DeleteClick(); });
            
            _activity.RunOnUiThread(() =>
            {                                  
                _activity.SetTitleTypeface(tvTitle);
            });
        }

        public override void OnResume()
        {
            base.OnResume();

            // Subscribed here and removed in OnPause, so a paused fragment does not rebuild its
            // table.
            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;

            // With no selected message, pops back to the "Messages" back stack entry, leaving that
            // entry in place, instead of drawing the rows.
            if (_jobsViewModel.SelectedMessage == null)
            {
                FragmentManager.PopBackStack("Messages", 0);
            }
            else
            {
                UpdateGui();
            }

            var layout = View.FindViewById<LinearLayout>(Resource.Id.layMessage);
            _activity.SetTypefaceToSettings(layout);
        }

        public override void OnPause()
        {
            base.OnPause();

            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        private void MapButton_Click(object sender, EventArgs e)
        {
            var message = _jobsViewModel.SelectedMessage;
            // Uses the message selected at click time, not the one selected when the button was
            // built.
            _activity.StartNavigation(message.Latitude, message.Longitude, message.Address);
        }

        private void ReplyButton_Click(object sender, EventArgs e)
        {
            // The predefined index is reset to -1 before either reply screen opens; the predefined
            // list is shown only when there are predefined messages, otherwise a free-text
            // message.
            _jobsViewModel.SelectedPredefinedMessageIndex = -1;
            if (_jobsViewModel.AnyPredefinedMessages)
            {
                _activity.ReplaceContentFragment(new MessagesPredefinedFragment(), "MessagesPredefined");
            }
            else
            {
                _activity.ReplaceContentFragment(new MessageNewFragment(), "MessageNew");
            }
        }

        #endregion

        #region Private Methods

        private void JobsViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // A change to a null SelectedMessage leaves the old rows in place; MessageReplied
            // always redraws. Both redraws go through the UI thread because UpdateGui touches
            // views.
            if (propertyChangedEventArgs.PropertyName == "SelectedMessage")
            {
                if (_jobsViewModel.SelectedMessage != null)
                {
                    Activity.RunOnUiThread(() => UpdateGui());
                }
            }
            else if (propertyChangedEventArgs.PropertyName.Equals("MessageReplied"))
            {
                _activity.RunOnUiThread(UpdateGui);
            }
        }

        private void UpdateGui()
        {
            var locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

            // Old rows are removed first, so each refresh does not append to the previous one.
            _table.RemoveAllViews();
            var message = _jobsViewModel.SelectedMessage;
            // The sent date is converted to local time and formatted with the status bar locality.
            AddTableRow("Sent", message.Date.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute));
            AddTableRow("Message", message.Message);
            // Name, address and phone rows appear only when the value is non-empty; the phone
            // number is shown as a call button instead of text.
            if (!string.IsNullOrEmpty(message.Name))
            {
                AddTableRow("Name", message.Name);
            }

            if (!string.IsNullOrEmpty(message.Address))
            {
                AddTableRow("Address", message.Address);
            }

            if (!string.IsNullOrEmpty(message.PhoneNumber))
            {
                AddCallRow("PhoneNumber", message.PhoneNumber);
            }

            LoadButtons();
        }

        private void LoadButtons()
        {
            // Order of the rebuilt list: Play always, Map if it was created, Delete unless the
            // message is a reply, Reply unless sending messages is disabled.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();

                _buttonsViewModel.AddButton(_playButton);

                if (_mapButton != null)
                {
                    _buttonsViewModel.AddButton(_mapButton);
                }

                    if (!_jobsViewModel.SelectedMessage.IsReply)
                    {
                        _buttonsViewModel.AddButton(_deleteButton);
                    }

                    if (!_jobsViewModel.JobsModel.DisableSendMessage)
                    {
                        _buttonsViewModel.AddButton(_replyButton);
                    }
                });
        }

        private void DeleteClick()
        {
            _jobsViewModel.DeleteSelectedMessage();
            // After deleting, the previous back stack entry is shown again.
            FragmentManager.PopBackStack();
        }

        private void AddTableRow(string label, string value)
        {
            var row = new TableRow(_activity);
            var headerText = new TextView(_activity) { Text = label };
            // The 10-pixel right margin separates the label from its value.
            headerText.LayoutParameters = new TableRow.LayoutParams { RightMargin = 10 };
            row.AddView(headerText);
            var valueText = new TextView(_activity) { Text = value };
            row.AddView(valueText);
            _table.AddView(row);
        }

        private void AddCallRow(string label, string value)
        {
            var row = new TableRow(_activity);
            var headerText = new TextView(_activity) { Text = label };
            row.AddView(headerText);
            var valueButton = new Button(_activity) { Text = value };
            valueButton.Click += (sender, e) =>
                {
                    // On Android hardware the number is dialled directly; otherwise it goes to the
                    // Phone fragment when the current profile enables that app, and the user gets
                    // a message when it does not.
                    if (ServiceContainer.Hardware == GenericProtocol.HardwareType.Android)
                    {
                        var callIntent = new Intent(Intent.ActionCall);
                        callIntent.SetData(Android.Net.Uri.Parse(string.Format("tel:{0}", value)));
                        _activity.StartActivity(callIntent);
                    }
                    else if (ServiceContainer.Resolve<LogisticsViewModel>().Logistics.CurrentProfile.IsAppEnabled(AppNames.Phone))
                    {
                        // Only the number is known here, so the name is left empty.
                        ServiceContainer.Resolve<PhoneViewModel>().PhoneNumber = new GenericProtocol.Logistics.Lists.PhoneItem { PhoneNumber = value, Name = string.Empty };

                        _activity.ReplaceContentFragment(new PhoneFragment(), "Phone");
                    }
                    else
                    {
                        _activity.Message("Phone", "No Phone App enabled");
                    }
                };
            row.AddView(valueButton);
            _table.AddView(row);
        }

        private void PlayClick()
        {
            ServiceContainer.Resolve<AlertViewModel>().PlaySpeech(_jobsViewModel.SelectedMessage.Message, true);
        }
        #endregion
    }
}

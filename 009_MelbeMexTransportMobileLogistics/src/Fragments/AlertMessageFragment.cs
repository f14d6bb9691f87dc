/*
 * Shows the first pending alert from the shared AlertViewModel as a full-screen message, with
 * either a bottom image or a row of buttons built at run time, and decides where the app goes once
 * the alert is answered. OnResume hides the shared buttons, subscribes to the view model's display
 * event and calls DisplayAlert. OnPause removes that subscription and the current alert's finish
 * and timeout handlers. DisplayAlert moves those handlers from the old alert to the next one, or
 * pops the back stack when none is left. A button click or a message-screen timeout passes a
 * button type to the view model, and UpdateUIAfterButtonPressed then pops, logs in, or resets to
 * the summary with a matching notification.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Views;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Android.Text;
using Android.Graphics;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class AlertMessageFragment : Fragment
    {
        /// <summary>
        /// These view models come from ServiceContainer when the fragment is constructed, so their
        /// state (the alert queue, summary notification, inspection flag) is shared with the rest
        /// of the app rather than owned here.
        /// </summary>
        private readonly AlertViewModel _alertViewModel = ServiceContainer.Resolve<AlertViewModel>();
        private readonly SummaryViewModel _summaryViewModel = ServiceContainer.Resolve<SummaryViewModel>();
        private InspectionViewModel _inspectionViewModel = ServiceContainer.Resolve<InspectionViewModel>();
        private BaseActivity _activity;
        private LinearLayout _layAlert;
        private float _textSizeNormal;
        private float _textSizeLarge;
        private TextView _tvAlert;
        private ImageView _ivAlert;
        private TextView _tvAlertSupp;
        private LinearLayout _layButtons;
        private LinearLayout _laySup;
        private ImageView _alertImageBottom;
        /// <summary>
        /// Set by DisplayAlert only while _buttonClicked is true, meaning a new alert replaced the
        /// old one during a click; UpdateUIAfterButtonPressed reads it, clears it and skips its
        /// navigation so the new alert stays on screen.
        /// </summary>
        private bool _newAlertDisplayed;
        /// <summary>
        /// True only for the synchronous span of Button_Click, around ProcessButtonClick and the UI
        /// update.
        /// </summary>
        private bool _buttonClicked;

        public Alert Alert { get; private set; }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            // Every later method dereferences _activity, so the host activity is expected to
            // derive from BaseActivity.
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.AlertMessageFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            _layAlert = view.FindViewById<LinearLayout>(Resource.Id.layAlert);
            _tvAlert = view.FindViewById<TextView>(Resource.Id.tvAlert);
            _ivAlert = view.FindViewById<ImageView>(Resource.Id.ivAlert);
            _tvAlertSupp = view.FindViewById<TextView>(Resource.Id.tvAlertSupp);
            _alertImageBottom = view.FindViewById<ImageView>(Resource.Id.ivAlertBottom);
            _laySup = view.FindViewById<LinearLayout>(Resource.Id.layAlertSupp);
            _layButtons = view.FindViewById<LinearLayout>(Resource.Id.layButtons);
            
            // Both text sizes come from the activity's DeviceHeight through Utility.GetPercent
            // with 3 and 4, so they follow the screen height rather than fixed units.
            _textSizeNormal = Utility.GetPercent(_activity.DeviceHeight, 3);
            _textSizeLarge = Utility.GetPercent(_activity.DeviceHeight, 4);

            _activity.SetTypeface(_tvAlert, "fonts/effra_regular.ttf", _textSizeNormal);
            _activity.SetTypeface(_tvAlertSupp, "fonts/effra_regular.ttf", _textSizeNormal);
        }

        public override void OnResume()
        {
            base.OnResume();

            // The shared button bar is hidden while an alert is up, because the alert draws its
            // own buttons in _layButtons.
            ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;
            // The subscription is made before DisplayAlert so an alert queued while the screen is
            // active re-renders this fragment.
            _alertViewModel.OnDisplayAlertMessage += AlertViewModel_OnDisplayAlertMessage;
            DisplayAlert();
        }

        public override void OnPause()
        {
            base.OnPause();
            // Unsubscribing while paused stops view-model and alert events from touching views or
            // the back stack of a fragment that is not in front.
            _alertViewModel.OnDisplayAlertMessage -= AlertViewModel_OnDisplayAlertMessage;
            if (Alert != null)
            {
                Alert.OnAlertFinished -= Alert_OnAlertFinished;
                Alert.OnMessageScreenTimeout -= Alert_OnMessageScreenTimeout;
            }
        }

        private void DisplayAlert()
        {
            // The previous alert's handlers are detached first so its later finish or timeout can
            // no longer pop or navigate once another alert is showing.
            if (Alert != null)
            {
                Alert.OnAlertFinished -= Alert_OnAlertFinished;
                Alert.OnMessageScreenTimeout -= Alert_OnMessageScreenTimeout;

                // Reached during a click when processing that click makes the view model raise a
                // display event. RunOnUiThread runs inline on the UI thread, so this happens
                // inside Button_Click.
                if (_buttonClicked)
                {
                    _newAlertDisplayed = true;
                }
            }
            // The fragment always shows the view model's first display alert, not the alert passed
            // with the event.
            Alert = _alertViewModel.FirstDisplayAlert;

            if (Alert == null)
            {
                // With nothing left to show, the fragment closes itself unless the view model says
                // removal is already under way. The flag is cleared on both paths, so each setting
                // covers one call.
                if (!_alertViewModel.AlertFragmentBeingRemoved)
                    _activity.PopBackStack();

                _alertViewModel.AlertFragmentBeingRemoved = false;
                return;
            }

            _alertViewModel.AlertFragmentBeingRemoved = false;

            Alert.OnAlertFinished += Alert_OnAlertFinished;
            Alert.OnMessageScreenTimeout += Alert_OnMessageScreenTimeout;

            // MessageMain is parsed as HTML for styled text; MessageSupp is set as plain text.
            _tvAlert.SetText(Html.FromHtml(Alert.MessageMain), TextView.BufferType.Spannable);
            _tvAlertSupp.Text = Alert.MessageSupp;

            _ivAlert.SetImageResource(GetResourceImage(Alert.AlertType));

            // GetImageBottom returns a drawable id only for LoginFailed alerts and -1 otherwise. A
            // bottom image replaces both the supplementary text and the buttons.
            var imageBottomResource = GetImageBottom(Alert);
            if (imageBottomResource > 0)
            {
                _alertImageBottom.SetImageResource(imageBottomResource);
                _alertImageBottom.Visibility = ViewStates.Visible;
                _laySup.Visibility = ViewStates.Gone;
                _layButtons.Visibility = ViewStates.Gone;
            }
            else
            {
                _alertImageBottom.Visibility = ViewStates.Gone;
                _laySup.Visibility = ViewStates.Visible;
                _layButtons.Visibility = ViewStates.Visible;

                // An exception while building buttons stops further buttons from being added but
                // keeps those already added. The alert is still marked displayed below.
                try
                {
                    // The same container is reused for each alert, so buttons from the previous
                    // one are removed first.
                    _layButtons.RemoveAllViews();

                    for (var button = 0; button < Alert.Buttons.Count; button++)
                    {
                        // Every child gets width 0 and a weight, so widths split by weight: two
                        // buttons of 45 with the 10-weight spacer between them total 100, giving
                        // each button 45% of the row.
                        if (button > 0)
                        {
                            Space s1 = new Space(_activity);
                            s1.LayoutParameters = new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.MatchParent, 10f);
                            _layButtons.AddView(s1);
                        }

                        MelbeMex.Transport.Mobile.Logistics.Services.Models.Alert.Button button1 = Alert.Buttons[button];
                        if (button1 != null)
                        {
                            float widthPercentage = button1.WidthPercentInLand;

                            // Portrait and landscape use separate width weights from the button
                            // model.
                            if (_activity.IsPortrait)
                                widthPercentage = button1.WidthPercentInPort;

                            LinearLayout layout = new LinearLayout(_activity);
                            // The button type is kept as an int in the wrapper's Tag; Button_Click
                            // casts it back to find which button was pressed.
                            layout.Tag = (int)button1.ButtonType;
                            _layButtons.AddView(layout);
                            layout.LayoutParameters = new LinearLayout.LayoutParams(0, ViewGroup.LayoutParams.MatchParent, widthPercentage);

                            // Inflating with a root attaches the button layout to that wrapper and
                            // returns the wrapper, so the lookups below search inside it.
                            var button2 = LayoutInflater.From(_activity).Inflate(Resource.Layout.AlertButtonLayout, layout);
                            ImageView ivButton = button2.FindViewById<ImageView>(Resource.Id.ivButton);
                            TextView tvButton = button2.FindViewById<TextView>(Resource.Id.tvButton);

                            tvButton.Text = button1.Text;
                            ivButton.SetImageResource(GetResourceImage(button1.ButtonType));
                            _activity.SetTypeface(tvButton, "fonts/effra_regular.ttf", _textSizeNormal);

                            // The click handler sits on the wrapper, which holds the Tag, not on
                            // the inner image or text.
                            layout.Click += Button_Click;
                        }
                    }
                }
                catch
                {

                }
            }

            // The alert is told it has been displayed only after its content and buttons are in
            // place.
            Alert.MessageDisplayed();
        }

        private void AlertViewModel_OnDisplayAlertMessage(Alert alert)
        {
            // The event is marshalled to the UI thread because DisplayAlert changes views.
            _activity.RunOnUiThread(() =>
            {
                DisplayAlert();
            });
        }

        private void Alert_OnAlertFinished(Alert alert)
        {
            try
            {
                // The pop only happens while the alert screen is the current fragment, so a
                // finishing alert cannot close some other screen. Any exception here is ignored.
                if (_activity.CurrentFragmentName == "AlertMessage")
                {
                    _activity.RunOnUiThread(() =>
                    {
                        _activity.PopBackStack();
                    });
                }
            }
            catch
            {

            }
        }

        private void Button_Click(object sender, EventArgs e)
        {
            // Detaching the finish handler first means a finish raised while the click is
            // processed does not also pop the back stack; UpdateUIAfterButtonPressed decides the
            // navigation instead.
            Alert.OnAlertFinished -= Alert_OnAlertFinished;
            _buttonClicked = true;
            var button = (Alert.ButtonTypes)(int)((LinearLayout)sender).Tag;
            // The false argument marks a user press; the timeout path passes true for the same
            // call.
            _alertViewModel.ProcessButtonClick(Alert, button, false);

            UpdateUIAfterButtonPressed(button);
            _buttonClicked = false;
        }

        /// <summary>
        /// The checks run in priority order: a replacement alert, a required asset inspection, then
        /// the asset and passenger alerts, which all just close. After that the pressed button
        /// decides the rest.
        /// </summary>
        private void UpdateUIAfterButtonPressed(Alert.ButtonTypes buttonType)
        {
            if (_newAlertDisplayed)
            {
                _newAlertDisplayed = false;
                return;
            }

            if (_inspectionViewModel.AssetInspectionRequired)
            {
                _activity.PopBackStack();
                return;
            }

            // check if trailer changed alert so not to display summary navigation
            if (Alert.AlertType == Alert.AlertTypes.TrackableAssetChange || Alert.AlertType == Alert.AlertTypes.TrackableAssetError || Alert.AlertType == Alert.AlertTypes.AssetAssociationWarning || Alert.AlertType == Alert.AlertTypes.BusPassengerError)
            {
                _activity.PopBackStack();
                return;
            }

            // Cancel, Later and No are the negative buttons; any other type counts as accepting
            // the alert.
            if (buttonType != Alert.ButtonTypes.Cancel && buttonType != Alert.ButtonTypes.Later && buttonType != Alert.ButtonTypes.No) // if not Cancel, Later, No
            {
                if (Alert.AlertType == Alert.AlertTypes.LoginFailed)
                {
                    _activity.Login();
                    return;
                }

                // The activity resets to the summary before ShowNotification is set, so the
                // summary can then act on that notification. Alert types not listed below leave
                // ShowNotification as it was.
                _activity.ResetToSummary();

                switch (Alert.AlertType)
                {
                    case Alert.AlertTypes.AutoLogoff:
                        // AutoLogoff logs out instead of setting a notification.
                        _activity.PerformLogout(false);
                        break;
                    case Alert.AlertTypes.IapPrompt:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowDeclarations;
                        break;
                    case Alert.AlertTypes.StartBreak:
                    case Alert.AlertTypes.BreakDue:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowBreak;
                        break;
                    case Alert.AlertTypes.NewDriverMessage:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowMessages;
                        break;
                    case Alert.AlertTypes.DriverPointsRuleBroken:
                    case Alert.AlertTypes.DriverPointsReinstated:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowDriverPoints;
                        break;
                    case Alert.AlertTypes.NewSms:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowSMS;
                        break;
                    case Alert.AlertTypes.JobState:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowJobState;
                        break;
                    case Alert.AlertTypes.NewJob:
                        var jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
                        // With more than one unread job the job list is shown. Otherwise the first
                        // unread job is selected and opened directly.
                        if (jobsViewModel.UnreadJobsCount > 1)
                        {
                            _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowJobs;
                        }
                        else
                        {
                            jobsViewModel.SelectedJob = jobsViewModel.FirstUnreadJob;
                            _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowJob;
                        }
                        break;
                    case Alert.AlertTypes.ArrivePoiFarm:
                    case Alert.AlertTypes.ArrivePoiHazard:
                    case Alert.AlertTypes.ArrivePoilevelCrossing:
                    case Alert.AlertTypes.ArrivePoiMine:
                    case Alert.AlertTypes.ArrivePoiRestStop:
                    case Alert.AlertTypes.ArrivePoiFuelStation:
                        // For point-of-interest alerts the pressed button picks the screen. Any
                        // button other than Phone, Mass or Fuel leaves the notification unchanged.
                        if (buttonType == Alert.ButtonTypes.Phone)
                        {
                            _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowPhone;
                        }
                        else if (buttonType == Alert.ButtonTypes.Mass)
                        {
                            _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowMass;
                        }
                        else if (buttonType == Alert.ButtonTypes.Fuel)
                        {
                            _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowFuel;
                        }
                        break;
                    case Alert.AlertTypes.NewSafeJourneyPlan:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowSafeJourneyPlan;
                        break;
                    case Alert.AlertTypes.NewSafeJourneyPlanMessage:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowSafeJourneyPlanMessage;
                        break;
                    case Alert.AlertTypes.ThirtPartyLogin:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowRetroBreak;
                        break;
                    case Alert.AlertTypes.CreateNewJob:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowCreateNewJob;
                        break;
                    case Alert.AlertTypes.SelectBarCodeJob:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowJobQuestion;
                        break;
                    case Alert.AlertTypes.BusBarCodePassengerAdded:
                    case Alert.AlertTypes.DriverSelectLeg:
                    case Alert.AlertTypes.RepeatBarCode:
                        _summaryViewModel.ShowNotification = SummaryViewModel.ShowNotifications.ShowCurrentJob;
                        break;
                }

                // The activity is asked to act on the summary notification only when one is set.
                if (_summaryViewModel.ShowNotification != SummaryViewModel.ShowNotifications.None)
                {
                    _activity.UpdateFromModelNotification();
                }
            }
            else
            {
                // A negative button just closes the alert screen with no further navigation.
                _activity.PopBackStack();
                return;
            }
        }

        private void Alert_OnMessageScreenTimeout(Alert alert)
        {
            // A timeout is handled like a click, so the finish handler is removed here as well.
            Alert.OnAlertFinished -= Alert_OnAlertFinished;

            // With a default button, the timeout counts as pressing it (the true flag marks a
            // timeout). The view model call runs on the calling thread, and only the UI update is
            // marshalled.
            if (alert.MessageScreenTimeoutDefaultButton.HasValue)
            {
                _alertViewModel.ProcessButtonClick(Alert, alert.MessageScreenTimeoutDefaultButton.Value, true);
                _activity.RunOnUiThread(() =>
                {
                    // UpdateUIAfterButtonPressed reads the Alert property, which by this point may
                    // already hold another alert if one was displayed in between.
                    UpdateUIAfterButtonPressed(alert.MessageScreenTimeoutDefaultButton.Value);
                });
            }
            else
            {
                // With no default button, the timeout simply closes the alert screen.
                _activity.RunOnUiThread(() =>
                {
                    _activity.PopBackStack();
                });
            }
        }

        /// <summary>
        /// Picks the main icon: the three message and job types share one icon, each
        /// point-of-interest type has its own, and every other type shows the warning icon.
        /// </summary>
        private int GetResourceImage(MelbeMex.Transport.Mobile.Logistics.Services.Models.Alert.AlertTypes alertType)
        {
            switch (alertType)
            {
                case MelbeMex.Transport.Mobile.Logistics.Services.Models.Alert.AlertTypes.NewDriverMessage:
                case MelbeMex.Transport.Mobile.Logistics.Services.Models.Alert.AlertTypes.NewSms:
                case MelbeMex.Transport.Mobile.Logistics.Services.Models.Alert.AlertTypes.NewJob:
                    return Resource.Drawable.alertMessage;

                case MelbeMex.Transport.Mobile.Logistics.Services.Models.Alert.AlertTypes.ArrivePoiFarm:
                    return Resource.Drawable.poi_farm;

                case MelbeMex.Transport.Mobile.Logistics.Services.Models.Alert.AlertTypes.ArrivePoiHazard:
                    return Resource.Drawable.poi_hazard;

                case MelbeMex.Transport.Mobile.Logistics.Services.Models.Alert.AlertTypes.ArrivePoilevelCrossing:
                    return Resource.Drawable.poi_levelCrossing;

                case MelbeMex.Transport.Mobile.Logistics.Services.Models.Alert.AlertTypes.ArrivePoiMine:
                    return Resource.Drawable.poi_mine;

                case MelbeMex.Transport.Mobile.Logistics.Services.Models.Alert.AlertTypes.ArrivePoiRestStop:
                    return Resource.Drawable.poi_restStop;

                case MelbeMex.Transport.Mobile.Logistics.Services.Models.Alert.AlertTypes.ArrivePoiFuelStation:
                    return Resource.Drawable.poi_fuelStation;

                default:
                    return Resource.Drawable.alertWarning;
            }
        }

        /// <summary>
        /// Picks a button icon: the three negative types share the cancel icon, Detail, Phone and
        /// Fuel have their own, and every other type shows the ok icon.
        /// </summary>
        private int GetResourceImage(Alert.ButtonTypes buttonType)
        {
            if (buttonType == Alert.ButtonTypes.Cancel || buttonType == Alert.ButtonTypes.No || buttonType == Alert.ButtonTypes.Later)
                return Resource.Drawable.cancel;

            if (buttonType == Alert.ButtonTypes.Detail)
                return Resource.Drawable.detail;

            if (buttonType == Alert.ButtonTypes.Phone)
            {
                return Resource.Drawable.phone;
            }

            if (buttonType == Alert.ButtonTypes.Fuel)
                return Resource.Drawable.fuel;

            return Resource.Drawable.ok;
        }

        /// <summary>
        /// For LoginFailed alerts AlertData is cast to int and used as a drawable id. The -1 result
        /// means no bottom image, which DisplayAlert tests with &gt; 0.
        /// </summary>
        private int GetImageBottom(Alert alert)
        {
            if (alert.AlertType == Alert.AlertTypes.LoginFailed)
                return (int)alert.AlertData;

            return -1;
        }
    }
}

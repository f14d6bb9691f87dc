/*
 * Shows the messages of the selected safe-journey entry as a scrolling chat-style list.
 * OnViewCreated works out pixel sizes from the screen metrics and finds the layout views. OnResume
 * then puts a single "New" button in the shared button bar and rebuilds the list from
 * SafeJourneyViewModel.SelectedSJPMessages. The "New" button clears the selected message and swaps
 * in SafeJourneyMessageNewFragment. OnViewCreated must run before any rebuild, because
 * LoadMessageList does nothing while the container is still null.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Data.SafeJourney;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.SafeJourney
{
    public class SafeJourneyMessageListFragment : Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(MessagesFragment));
        /// <summary>
        /// Evaluated on every access by casting the host activity, so it is null while detached or
        /// when the host is not a BaseActivity.
        /// </summary>
        private BaseActivity _activity => Activity as BaseActivity;
        private LinearLayout _layMessages;
        private ScrollView _scroller;

        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly SafeJourneyViewModel _safeJourneyViewModel = ServiceContainer.Resolve<SafeJourneyViewModel>();

        /// <summary>
        /// Read once, when the fragment is constructed, and used to format every message timestamp.
        /// </summary>
        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        /// <summary>
        /// Pixel sizes fixed in OnViewCreated from percentages of the screen and reused for every
        /// row that LoadMessageList builds.
        /// </summary>
        private int _space1Height;
        private int _space2Height;
        private int _messageMaxWidth;
        private int _messagePadding;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.MessagesFragmentLayout, container, false);
        }

        public override void OnAttach(Android.App.Activity activity)
        {
            _log.Debug("MessagesFragment OnAttach");
            base.OnAttach(activity);
        }

        public override void OnDetach()
        {
            _log.Debug("MessagesFragment OnDetach");
            base.OnDetach();
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // The gap between messages is 2% of the screen height, and the padding is 2% of the
            // screen width. The text width cap is 85% of the width in portrait and 70% in
            // landscape, so bubbles stay narrower than the screen.
            _space1Height = Utility.GetPercent(Resources.DisplayMetrics.HeightPixels, 2);
            _space2Height = Utility.GetPercent(Resources.DisplayMetrics.HeightPixels, 0.5);
            _messagePadding = Utility.GetPercent(Resources.DisplayMetrics.WidthPixels, 2);
            if (_activity.IsPortrait)
                _messageMaxWidth = Utility.GetPercent(Resources.DisplayMetrics.WidthPixels, 85);
            else
                _messageMaxWidth = Utility.GetPercent(Resources.DisplayMetrics.WidthPixels, 70);

            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _layMessages = View.FindViewById<LinearLayout>(Resource.Id.layMessages);
            _scroller = View.FindViewById<ScrollView>(Resource.Id.scrollView);

            _activity.RunOnUiThread(delegate
            {
                _activity.SetTitleTypeface(tvTitle);
            });

            // With smooth scrolling off, the FullScroll in PostScroll jumps straight to the end
            // instead of animating.
            _scroller.SmoothScrollingEnabled = false;
        }

        public override void OnResume()
        {
            base.OnResume();

            // Replaces whatever buttons the previous screen left in the shared bar with this
            // screen's single action.
            _buttonsViewModel.RefreshUI(delegate
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("New", Resource.Drawable.message, NewButton_Click);
            });
            // The list is rebuilt on every resume, so a message sent from the compose screen shows
            // up on return.
            LoadMessageList();
        }

        private void NewButton_Click(object sender, EventArgs e)
        {

             _safeJourneyViewModel.SelectedMessage = null; //New Message
            // The tag passed here is the name the activity uses for this content fragment.
            _activity.ReplaceContentFragment(new SafeJourneyMessageNewFragment(), "SafeJourneyMessageNew");
        }

        private void LoadMessageList()
        {
            // Guards against a call before OnViewCreated has found the container.
            if (_layMessages == null)
                return;

            try
            {
               
                // The list is cleared and rebuilt from scratch each time, starting with a spacer;
                // every message row is followed by another spacer of the same height.
                _layMessages.RemoveAllViews();
                _layMessages.AddView(new Space(_activity), -1, _space1Height);

                string curDate = string.Empty;
                int m = 0;
                int sjpId = _safeJourneyViewModel.SelectedSJP.SjpId;
                var _messages = _safeJourneyViewModel.SelectedSJPMessages;
                if(_messages != null)
                {
                    // the code below expects the messages to be ordered by timestamp
                    foreach (SafeJourneyMessage message in _messages)
                    {
                        // Each message gets its own RelativeLayout, added at full width (-1) with
                        // its height wrapping the content (-2).
                        RelativeLayout layMessageGroup = new RelativeLayout(_activity);

                        _layMessages.AddView(layMessageGroup, -1, -2);
                        View layMessage = null;
                        // Sent and received messages inflate different layouts into the group, so
                        // they can be styled apart.
                        if (message.Sent)
                            layMessage = LayoutInflater.From(_activity).Inflate(Resource.Layout.MessageSentLayout, layMessageGroup);
                        else
                            layMessage = LayoutInflater.From(_activity).Inflate(Resource.Layout.MessageReceivedLayout, layMessageGroup);
                        _activity.SetTypefaceToSettings(layMessageGroup);

                        TextView tvMessageTime = layMessage.FindViewById<TextView>(Resource.Id.tvTime);
                        Space spcMessageTime = layMessage.FindViewById<Space>(Resource.Id.spcTime);
                        TextView tvMessageText = layMessage.FindViewById<TextView>(Resource.Id.tvMessage);
                        tvMessageText.SetPadding(_messagePadding, _messagePadding, _messagePadding, _messagePadding);
                        tvMessageText.SetMaxWidth(_messageMaxWidth);

                        tvMessageTime.Text = Utility.GetFriendlyDateTime(message.TimeStamp.ToLocalTime(), locality);
                        tvMessageText.Text = message.Message;
                        // The tag holds the message's zero-based position in the list.
                        tvMessageText.Tag = m++;

                        // The time label is hidden when it formats to the same text as the
                        // previous message's label. For example, if three messages in a row format
                        // to the same text, only the first shows its time.
                        if (curDate == tvMessageTime.Text)
                        {
                            tvMessageTime.Visibility = ViewStates.Gone;
                            spcMessageTime.Visibility = ViewStates.Gone;
                        }

                        _layMessages.AddView(new Space(_activity), -1, _space1Height);
                        curDate = tvMessageTime.Text;
                    }
                }
              

                // Posted so the scroll runs after the new rows have been laid out, which lets
                // FullScroll reach the real bottom.
                PostScroll(FocusSearchDirection.Down);
            }
            catch (Exception)
            {
            }
        }

        private void PostScroll(FocusSearchDirection direction)
        {
            // The scroller is made visible only after it has scrolled, so the list is not seen at
            // its old position first.
            _scroller.Post(delegate
            {
                _scroller.FullScroll(direction);
                _scroller.Visibility = ViewStates.Visible;
            });
        }

        private void PostScroll(int yPos)
        {
            _scroller.Post(delegate
            {
                _scroller.ScrollTo(0, yPos);
                _scroller.Visibility = ViewStates.Visible;
            });
        }

        /// <summary>
        /// LoadMessageList touches views, so the rebuild is moved onto the UI thread.
        /// </summary>
        private void JobsModel_OnDriverMessagesUpdated(IJobsModel jobModel)
        {
            _activity.RunOnUiThread(delegate
            {
                LoadMessageList();
            });
        }
    }
}

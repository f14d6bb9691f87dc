/*
 * Builds a row or column of tappable buttons from the shared ButtonsViewModel and keeps it in step
 * with that model. DisplayButtons rebuilds the whole set on each resume and whenever the model
 * raises an "UpdateButtons" change. It uses a fixed layout for up to four buttons and a scrolling
 * one for five or more. Each built button is mapped to its image and text views in two
 * dictionaries, so a single button's image or text update refreshes only those views. Taps go to
 * the model button stored in the view's Tag, with a short guard against repeated taps.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class ButtonsFragment : Fragment
    {
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private static ILog _log = LogManager.GetLogger(typeof (ButtonsFragment));

        /// <summary>
        /// Set in OnAttach and cleared in OnDestroy; the property-change handler checks it, so a
        /// notification arriving after destroy does nothing.
        /// </summary>
        BaseActivity _activity;

        int _buttonWidth;
        int _buttonHeight;
        int _spaceSize;
        /// <summary>
        /// Time of the last accepted tap in UTC; it starts at DateTime.MinValue, so the first tap
        /// always passes the 200 ms check.
        /// </summary>
        DateTime _lastClick;

        /// <summary>
        /// Holds whichever container currently shows the buttons, the fixed one or the scrolling
        /// one, or null when there are none; DisplayButtons empties it before switching.
        /// </summary>
        LinearLayout _layButtons;
        Dictionary<ButtonsViewModel.Button, ImageView> _imageViews;
        Dictionary<ButtonsViewModel.Button, TextView> _textViews;

        private LinearLayout _nonScollButtons;
        private LinearLayout _scollButtons;
        View _scrollView;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.ButtonsLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The width comes from DeviceHeight and the height from DeviceWidth through
            // Utility.GetPercent; GetButtonLayoutParams uses the width in portrait and the height
            // otherwise.
            _buttonWidth = Utility.GetPercent(_activity.DeviceHeight, 13);
            _buttonHeight = Utility.GetPercent(_activity.DeviceWidth, 18);
            _spaceSize = Utility.GetPercent(_activity.DeviceWidth, 1);

            // Removing before adding keeps exactly one subscription if OnViewCreated runs again on
            // this same fragment instance.
            _buttonsViewModel.PropertyChanged -= ButtonsViewModel_PropertyChanged;
            _buttonsViewModel.PropertyChanged += ButtonsViewModel_PropertyChanged;

            _imageViews = new Dictionary<ButtonsViewModel.Button, ImageView>();
            _textViews = new Dictionary<ButtonsViewModel.Button, TextView>();

            _scollButtons = View.FindViewById<LinearLayout>(Resource.Id.layScrollButtons);
            _nonScollButtons = View.FindViewById<LinearLayout>(Resource.Id.layButtons);
            _scrollView = View.FindViewById(Resource.Id.svButtons);
        }

        public override void OnResume()
        {
            base.OnResume();

            DisplayButtons();
        }

        void ButtonsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "UpdateButtons" &&
                _activity != null)
            {
                // The notification may arrive off the UI thread, so the view changes are
                // marshalled onto it.
                _activity.RunOnUiThread(() =>
                    {
                        DisplayButtons();
                    });
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            _buttonsViewModel.PropertyChanged -= ButtonsViewModel_PropertyChanged;
            // Detaches from every model button still held in _imageViews, so those buttons no
            // longer call into this destroyed fragment.
            UnsubscribeButtons();
            _activity = null;
        }

        private void UnsubscribeButtons()
        {
            if (_imageViews == null)
            {
                return;
            }

            foreach (var b in _imageViews.Keys)
            {
                b.OnButtonImageUpdated -= Button_OnButtonImageUpdated;
                b.OnButtonTextUpdated -= Button_OnButtonTextUpdated;
            }
        }

        private void DisplayButtons()
        {
            try
            {
                if (_layButtons != null)
                {
                    _layButtons.RemoveAllViews();
                }

                // With zero buttons the old container is emptied above and left visible, and the
                // loop adds nothing. With 4 buttons the fixed layout is shown; with 5 the scroll
                // view is.
                if (_buttonsViewModel.Buttons.Count == 0)
                {
                    _layButtons = null;
                }
                else if (_buttonsViewModel.Buttons.Count < 5)
                {
                    _nonScollButtons.Visibility = ViewStates.Visible;
                    _scrollView.Visibility = ViewStates.Gone;
                    _layButtons = _nonScollButtons;
                }
                else
                {
                    _nonScollButtons.Visibility = ViewStates.Gone;
                    _scrollView.Visibility = ViewStates.Visible;
                    _layButtons = _scollButtons;
                }

                // Handlers must be removed while the dictionaries still list the previous buttons;
                // clearing first would lose track of them.
                UnsubscribeButtons();
                _imageViews.Clear();
                _textViews.Clear();

                bool firstAdded = false;
                // ToList iterates a snapshot, so a change to the model's collection during the
                // rebuild cannot break the loop. A button listed twice makes the dictionary Add
                // throw; the catch logs it, and the buttons after it are not drawn.
                foreach (var b in _buttonsViewModel.Buttons.ToList())
                {
                    // A spacer goes only between buttons: three buttons give button, space,
                    // button, space, button.
                    if (firstAdded)
                    {
                        var space = new Space(_activity);
                        _layButtons.AddView(space, new LinearLayout.LayoutParams(_spaceSize, _spaceSize));
                    }

                    firstAdded = true;

                    var btnLayout = LayoutInflater.From(_activity).Inflate(Resource.Layout.ButtonLayout, _layButtons, false);
                    // The Tag carries the model button so the click handlers can recover it from
                    // the sender view.
                    btnLayout.Tag = new Holder<ButtonsViewModel.Button>(b);

                    _layButtons.AddView(btnLayout, GetButtonLayoutParams());

                    var ivButton = btnLayout.FindViewById<ImageView>(Resource.Id.ivButton);
                    var tvButton = btnLayout.FindViewById<TextView>(Resource.Id.tvButton);

                    tvButton.Text = b.Text;
                    ivButton.SetImageResource(b.Image);
                    SetButtonTypeface(tvButton);

                    btnLayout.Click += ButtonLayout_Click;

                    // LongClick is wired only when the model button supplies a handler, so
                    // ButtonLayout_LongClick never invokes a null delegate.
                    if (b.LongClick != null)
                    {
                        btnLayout.LongClick += ButtonLayout_LongClick;
                    }
                    // These handlers are removed from the previous buttons before each rebuild. The
                    // dictionaries are cleared above, so an update for a button no longer shown is
                    // ignored by the ContainsKey checks.
                    b.OnButtonImageUpdated -= Button_OnButtonImageUpdated;
                    b.OnButtonTextUpdated -= Button_OnButtonTextUpdated;
                    b.OnButtonImageUpdated += Button_OnButtonImageUpdated;
                    b.OnButtonTextUpdated += Button_OnButtonTextUpdated;
                    _imageViews.Add(b, ivButton);
                    _textViews.Add(b, tvButton);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex);
            }
        }

        private void ButtonLayout_Click(object sender, EventArgs e)
        {
            // Taps within 200 ms of the last accepted one are dropped. Example: a tap accepted at
            // t makes one at t+150 ms ignored, while one at t+250 ms is accepted and resets the
            // time.
            if (_lastClick.AddMilliseconds(200) < DateTime.UtcNow)
            {
                _lastClick = DateTime.UtcNow;
                // Requires the root of ButtonLayout to be a LinearLayout; the cast matches the
                // Holder stored by DisplayButtons.
                var h = (Holder<ButtonsViewModel.Button>)(sender as LinearLayout).Tag;
                h.Value.Click(sender, e);
            }
        }

        private void ButtonLayout_LongClick(object sender, View.LongClickEventArgs e)
        {
            var h = (Holder<ButtonsViewModel.Button>)(sender as LinearLayout).Tag;
            h.Value.LongClick(sender, e);
        }

        private LinearLayout.LayoutParams GetButtonLayoutParams()
        {
            // In portrait each button gets a fixed width and fills the height; otherwise it fills
            // the width with a fixed height.
            if (_activity.IsPortrait)
            {
                return new LinearLayout.LayoutParams(_buttonWidth, ViewGroup.LayoutParams.MatchParent);
            }

            return new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, _buttonHeight);
        }

        void Button_OnButtonImageUpdated(ButtonsViewModel.Button b)
        {
            if (_imageViews.ContainsKey(b))
            {
                _imageViews[b].SetImageResource(b.Image);
            }
        }

        void Button_OnButtonTextUpdated(ButtonsViewModel.Button b)
        {
            if (_textViews.ContainsKey(b))
            {
                _textViews[b].Text = b.Text;
                // A text change can move a label across the eight-character or line-break
                // threshold, so the typeface is chosen again.
                SetButtonTypeface(_textViews[b]);
            }
        }

        void SetButtonTypeface(TextView button)
        {
            // Labels longer than eight characters or containing a line break pass true to
            // SetButtonTypeface and get a layout of full width, zero height and weight 50.
            // "Deliveries" (ten characters) takes this path; "Start" does not.
            if (button.Text.Length > 8 || button.Text.Contains("\n"))
            {
                _activity.SetButtonTypeface(button, true);
                button.LayoutParameters = new TableLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,
                    0,
                    50);
            }
            else
            {
                _activity.SetButtonTypeface(button, false);
            }
        }
    }
}

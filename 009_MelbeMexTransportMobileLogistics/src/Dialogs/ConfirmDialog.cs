/*
 * Shows a modal two-button confirmation whose title and message come from the fragment's Arguments
 * bundle, and runs caller-supplied handlers when a button is tapped. Callers chain
 * SetLeftButtonClick and SetRightButtonClick, which store the handlers on a DialogViewModel
 * resolved from ServiceContainer. Each click reads its handler from that view model at tap time.
 * Android calls OnAttach, OnCreateDialog, OnCreateView and OnResume in that order, so the host
 * activity and the dialog are captured before the views are bound and sized. Every click dismisses
 * the dialog and clears the view model's DisplayingConfirmDialog flag, whether or not a handler is
 * set.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

using static MelbeMex.Transport.Mobile.Logistics.Utilities.Utility;

namespace MelbeMex.Transport.Mobile.Logistics.Dialogs
{
    public class ConfirmDialog : DialogFragment
    {
        private ILog _log = LogManager.GetLogger (typeof(BaseActivity));

        #region Local Variables
        /// <summary>
        /// Host activity, set in OnAttach. It must be a BaseActivity because OnCreateView and
        /// OnResume call its typeface and DeviceWidth members.
        /// </summary>
        private BaseActivity _activity;
        private Dialog _dialog;

        private TextView _tvTitle;
        private TextView _tvMessage;
        private LinearLayout _layLeftButton;
        private LinearLayout _layRightButton;
        private ImageView _ivLeftButton;
        private ImageView _ivRightButton;
        private TextView _tvLeftButton;
        private TextView _tvRightButton;
        private Space _sepLeftButton;
        private Space _sepRightButton;
        #endregion Local Variables

        #region Data Members
        /// <summary>
        /// Button handlers live on this view model rather than on the fragment, so the handler that
        /// runs is whatever SetLeftButtonClick or SetRightButtonClick last stored.
        /// </summary>
        private readonly DialogViewModel _viewModel = ServiceContainer.Resolve<DialogViewModel>();
        #endregion Data Members

        #region Overrides
        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            _dialog = base.OnCreateDialog(savedInstanceState);
            // The title bar is removed because the layout supplies its own tvTitle. Android
            // requires window features to be requested before content is added.
            _dialog.Window.RequestFeature(WindowFeatures.NoTitle);

            return _dialog;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.ConfirmDialogLayout, container, false);

            _tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvMessage = view.FindViewById<TextView>(Resource.Id.tvMessage);
            _layLeftButton = view.FindViewById<LinearLayout>(Resource.Id.layLeftButton);
            _layRightButton = view.FindViewById<LinearLayout>(Resource.Id.layRightButton);
            _ivLeftButton = view.FindViewById<ImageView>(Resource.Id.ivLeftButton);
            _ivRightButton = view.FindViewById<ImageView>(Resource.Id.ivRightButton);
            _tvLeftButton = view.FindViewById<TextView>(Resource.Id.tvLeftButton);
            _tvRightButton = view.FindViewById<TextView>(Resource.Id.tvRightButton);
            _sepLeftButton = view.FindViewById<Space>(Resource.Id.sepLeftButton);
            _sepRightButton = view.FindViewById<Space>(Resource.Id.sepRightButton);
            
            _tvTitle.Text = Arguments.GetString("title");
            _tvMessage.Text = Arguments.GetString("message");

            // Captions and icons are optional. Without "leftText" or "rightText", the layout's own
            // caption stays. An icon and its spacer appear only when "leftImage" or "rightImage"
            // holds a drawable resource id.
            if (Arguments.ContainsKey("leftText"))
            {
                _tvLeftButton.Text = Arguments.GetString("leftText");
            }            

            if (Arguments.ContainsKey("rightText"))
            {
                _tvRightButton.Text = Arguments.GetString("rightText");
            }

            if (Arguments.ContainsKey("leftImage"))
            {
                _ivLeftButton.SetImageResource(Arguments.GetInt("leftImage"));
                _ivLeftButton.Visibility = ViewStates.Visible;
                _sepLeftButton.Visibility = ViewStates.Visible;
            }

            if (Arguments.ContainsKey("rightImage"))
            {
                _ivRightButton.SetImageResource(Arguments.GetInt("rightImage"));
                _ivRightButton.Visibility = ViewStates.Visible;
                _sepRightButton.Visibility = ViewStates.Visible;
            }

            // _dialog is already set here because Android runs OnCreateDialog before OnCreateView.
            // Touches outside the window do not close the dialog.
            _dialog.SetCanceledOnTouchOutside (false);

            _activity.SetTitleTypeface(_tvTitle);
            _activity.SetGeneralTypeface(_tvMessage);
            _activity.SetButtonTypeface(_tvLeftButton, false);
            _activity.SetButtonTypeface(_tvRightButton, false);

            _layLeftButton.Click +=
                (sender, e) =>
                {
                    // A throwing handler is logged by its message only, and the dialog is still
                    // dismissed afterwards. A missing handler simply closes the dialog.
                    if (_viewModel.LeftButtonClick != null)
                        try
                        {
                            _viewModel.LeftButtonClick(this, e, _activity);
                        }
                        catch (Exception ex)
                        {
                            _log.Error("ConfirmDialog LeftButton.Click: " + ex.Message);
                        }
                 
                    Dismiss();
                    // Cleared on every path through the click, including after a handler error.
                    _viewModel.DisplayingConfirmDialog = false;
                };

            _layRightButton.Click +=
                (sender, e) =>
                {
                    if (_viewModel.RightButtonClick != null)
                        try
                        {
                            _viewModel.RightButtonClick(this, e, _activity);
                        }
                        catch (Exception ex)
                        {
                            _log.Error("ConfirmDialog RightButton.Click: " + ex.Message);
                        }
                    Dismiss();
                    _viewModel.DisplayingConfirmDialog = false;
                };
            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // Both dimensions come from DeviceWidth through GetPercent, with 80 for the width and
            // 65 for the height. They are reapplied each time the dialog resumes.
            int width = _activity.DeviceWidth.GetPercent(80d);
            int height = _activity.DeviceWidth.GetPercent(65d);

            _dialog.Window.SetLayout(width, height);
        }
        #endregion Overrides

        /// <summary>
        /// Returns the dialog itself so the setters can be chained. The handler is read only when
        /// the button is tapped, so it can be set before or after the dialog is shown.
        /// </summary>
        public ConfirmDialog SetLeftButtonClick(ViewModels.DialogButtonClick clickHandler)
        {
            _viewModel.LeftButtonClick = clickHandler;
            return this;
        }

        public ConfirmDialog SetRightButtonClick(ViewModels.DialogButtonClick clickHandler)
        {
            _viewModel.RightButtonClick = clickHandler;
            return this;
        }
    }
}

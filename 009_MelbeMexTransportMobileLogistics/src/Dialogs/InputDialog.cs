/*
 * Shows a modal dialog with a title, a message and one text field, and hands the dialog to
 * caller-supplied handlers when either button is tapped. Setup values come from the Arguments
 * bundle. Handlers are stored on a DialogViewModel resolved from ServiceContainer through the
 * chained SetLeftButtonClick and SetRightButtonClick. Each handler receives the dialog itself, so
 * it can read Input before the dialog goes away. After the handler runs, the soft keyboard is
 * hidden and the dialog is dismissed.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

using static MelbeMex.Transport.Mobile.Logistics.Utilities.Utility;

namespace MelbeMex.Transport.Mobile.Logistics.Dialogs
{
    public class InputDialog : DialogFragment
    {
        #region Local Variables
        private BaseActivity _activity;
        private Dialog _dialog;

        private TextView _tvTitle;
        private TextView _tvMessage;
        private EditText _etInput;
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
        private readonly DialogViewModel _viewModel = ServiceContainer.Resolve<DialogViewModel>();

        #endregion Data Members
        #region Dialog Properties
        /// <summary>
        /// Reads the field live, so it works only after OnCreateView has bound _etInput. A button
        /// handler can use it, since handlers run before Dismiss.
        /// </summary>
        public string Input
        {
            get { return _etInput.Text; }
        }

        /// <summary>
        /// The field's window token, which is the value HideSoftInputFromWindow needs to close the
        /// keyboard opened for this field.
        /// </summary>
        public IBinder InputWindowToken
        {
            get { return _etInput.WindowToken; }
        }
        #endregion Dialog Properties
        #region Overrides

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            _dialog = base.OnCreateDialog(savedInstanceState);
            _dialog.Window.RequestFeature(WindowFeatures.NoTitle);

            return _dialog;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.InputDialogLayout, container, false);

            _tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
            _tvMessage = view.FindViewById<TextView>(Resource.Id.tvMessage);
            _etInput = view.FindViewById<EditText>(Resource.Id.etInput);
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
            // "hint" and "default" are read without ContainsKey checks, unlike the button keys
            // below.
            _etInput.Hint = Arguments.GetString("hint");
            _etInput.Text = Arguments.GetString("default");

            // Two keys can set the keyboard type. "inputType" is a string, and only the
            // ClassNumber name has any effect. "type" carries a raw InputTypes value as an int.
            // Because "type" is applied second, it wins when both are present: "inputType" =
            // "ClassNumber" together with a text "type" gives a text field.
            if (Arguments.ContainsKey("inputType"))
            {
                if (Arguments.GetString("inputType") == InputTypes.ClassNumber.ToString())
                    _etInput.InputType = InputTypes.ClassNumber;
            }

            if (Arguments.ContainsKey("type"))
            {
                InputTypes inputType = (InputTypes)Arguments.GetInt("type");
                _etInput.InputType = inputType;
            }

            if (Arguments.ContainsKey("leftText"))
            {
                _tvLeftButton.Text = Arguments.GetString("leftText");
            }

            if (Arguments.ContainsKey("rightText"))
            {
                _tvRightButton.Text = Arguments.GetString("rightText");
            }

            // An icon and its spacer become visible only when the matching drawable resource id is
            // supplied; otherwise the layout's defaults stay.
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

            // Relies on OnCreateDialog having already set _dialog, which Android does before
            // OnCreateView. Outside touches do not dismiss the dialog.
            _dialog.SetCanceledOnTouchOutside (false);

            _activity.SetTitleTypeface(_tvTitle);
            _activity.SetGeneralTypeface(_tvMessage);
            _activity.SetGeneralTypeface(_etInput);
            _activity.SetButtonTypeface(_tvLeftButton, false);
            _activity.SetButtonTypeface(_tvRightButton, false);

            _layLeftButton.Click += 
                (sender, e) => 
                {
                    // A handler exception is not caught here. A throwing handler therefore skips
                    // HideKeyboard and Dismiss, and the dialog stays open.
                    if (_viewModel.LeftButtonClick != null)
                    {
                        _viewModel.LeftButtonClick(this, e, _activity);
                    }

                    // The keyboard is hidden before Dismiss, while the field still belongs to the
                    // dialog's window.
                    HideKeyboard();
                    Dismiss();
                };

            _layRightButton.Click += 
                (sender, e) => 
                {
                    if (_viewModel.RightButtonClick != null)
                    {
                        _viewModel.RightButtonClick(this, e, _activity);
                    }

                    HideKeyboard();
                    Dismiss();
                };
            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // Width and height are both derived from DeviceWidth, at 80 and 65 through GetPercent.
            // They are reapplied on every resume.
            int width = _activity.DeviceWidth.GetPercent(80d);
            int height = _activity.DeviceWidth.GetPercent(65d);
            
            _dialog.Window.SetLayout(width, height);
        }
        #endregion Overrides

        public InputDialog SetLeftButtonClick(ViewModels.DialogButtonClick clickHandler)
        {
            _viewModel.LeftButtonClick = clickHandler;
            return this;
        }


        public InputDialog SetRightButtonClick(ViewModels.DialogButtonClick clickHandler)
        {
            _viewModel.RightButtonClick = clickHandler;
            return this;
        }

        /// <summary>
        /// Gets the input method service from the fragment's own Activity and closes the keyboard
        /// tied to _etInput, passing no flags.
        /// </summary>
        void HideKeyboard()
        {
            InputMethodManager imm = Activity.GetSystemService (Context.InputMethodService) as InputMethodManager;
            imm.HideSoftInputFromWindow(_etInput.WindowToken, 0);
        }
    }
}

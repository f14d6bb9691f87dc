/*
 * Shows a title, a message and one footer button, whose text and optional image come from the
 * Arguments bundle. Tapping the button runs the handler stored in the resolved DialogViewModel and
 * then dismisses the dialog. OnResume sizes the window from the host BaseActivity's width.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Dialogs
{
	public class MessageDialog : DialogFragment
	{
		private readonly DialogViewModel _viewModel = ServiceContainer.Resolve<DialogViewModel>();

		private BaseActivity _activity;
		private Dialog _dialog;

		private TextView _tvTitle;
		private TextView _tvMessage;
		private LinearLayout _layButton;
		private ImageView _ivButton;
		private TextView _tvButton;

		public override void OnAttach(Android.App.Activity activity)
		{
			base.OnAttach(activity);
			this._activity = activity as BaseActivity;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			// Kept so that OnCreateView and OnResume configure the same window. The no-title
			// request has to come before any content is set.
			_dialog = base.OnCreateDialog(savedInstanceState);
			_dialog.Window.RequestFeature(WindowFeatures.NoTitle);
			return _dialog;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate(Resource.Layout.MessageDialogLayout, container, false);

            _tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
			_tvMessage = view.FindViewById<TextView>(Resource.Id.tvMessage);
			_layButton = view.FindViewById<LinearLayout>(Resource.Id.layButton);
			_ivButton = view.FindViewById<ImageView>(Resource.Id.ivButton);
			_tvButton = view.FindViewById<TextView>(Resource.Id.tvButton);

            _tvTitle.Text = Arguments.GetString("title");
			_tvMessage.Text = Arguments.GetString("message");

			if (Arguments.ContainsKey("buttonText"))
			{
				_tvButton.Text = Arguments.GetString("buttonText");
			}

			// The image is made visible only when "buttonImage" is supplied.
			if (Arguments.ContainsKey("buttonImage"))
			{
                _ivButton.SetImageResource(Arguments.GetInt("buttonImage"));
				_ivButton.Visibility = ViewStates.Visible;
			}

			// Taps outside the dialog do not close it.
			_dialog.SetCanceledOnTouchOutside(false);

			_activity.SetTitleTypeface(_tvTitle);
			_activity.SetGeneralTypeface(_tvMessage);
			_activity.SetButtonTypeface(_tvButton, false);
			_layButton.Click += (sender, e) =>
			{
				if (_viewModel.ButtonClick != null)
				{
					_viewModel.ButtonClick(this, e, _activity);
				}

				this.Dismiss();
			};

			return view;
		}

		public override void OnResume()
		{
			base.OnResume();

			var width = Utility.GetPercent(_activity.DeviceWidth, 80);
			// Both dimensions come from the device width, so the dialog keeps the same shape on
			// every screen.
			var height = Utility.GetPercent(_activity.DeviceWidth, 55);

			_dialog.Window.SetLayout(width, height);
		}

		/// <summary>
		/// The handler is read at tap time, so it can be set at any point before the tap. Unlike
		/// ListDialog's setters, this one does not chain.
		/// </summary>
		public void SetButtonClick(DialogButtonClick clickHandler)
		{
			_viewModel.ButtonClick = clickHandler;
		}
	}
}

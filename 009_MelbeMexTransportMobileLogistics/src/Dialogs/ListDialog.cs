/*
 * Shows a titled list of strings, either as a single-choice radio list or a multiple-choice
 * checkbox list, with two optional footer buttons. Everything displayed comes from the Arguments
 * bundle, while the selection and the click handlers live in a DialogViewModel resolved from
 * ServiceContainer. OnAttach keeps the host activity and OnCreateDialog keeps the dialog.
 * OnCreateView then reads the arguments, seeds the selection and builds the rows through LoadList.
 * The item click handlers write each change to both the view model and Arguments, so a rebuilt
 * view shows the same choice.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Enums;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.Dialogs
{
	public class ListDialog : DialogFragment
	{
		private readonly DialogViewModel _viewModel = ServiceContainer.Resolve<DialogViewModel>();

		/// <summary>
		/// This is null if the host is not a BaseActivity, and then the typeface, sizing and
		/// row-building calls throw.
		/// </summary>
		private BaseActivity _activity;
		/// <summary>
		/// Kept from OnCreateDialog, which runs before OnCreateView, so later methods configure the
		/// same window.
		/// </summary>
		private Dialog _dialog;

		private QuestionsType _questionsType;
		private string[] _items;
		/// <summary>
		/// Created only in single-select mode.
		/// </summary>
		private List<RadioButton> _radioButtons;

		private LinearLayout _layLeftButton;
		private LinearLayout _layRightButton;
		private ImageView _ivLeftButton;
		private ImageView _ivRightButton;
		private TextView _tvLeftButton;
		private TextView _tvRightButton;

		private Space _sepLeftButton;
		private Space _sepRightButton;

		/// <summary>
		/// These read straight from the view model, so a button handler can query the choice.
		/// </summary>
		public int SelectedItemIndex { get { return _viewModel.SelectedItemIndex; } }
		public bool[] SelectedItems { get { return _viewModel.SelectedItems; } }

		public override void OnAttach(Android.App.Activity activity)
		{
			base.OnAttach(activity);
			this._activity = activity as BaseActivity;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			_dialog = base.OnCreateDialog(savedInstanceState);
			// The no-title feature must be requested before the dialog content is set.
			_dialog.Window.RequestFeature(WindowFeatures.NoTitle);
			return _dialog;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate(Resource.Layout.ListDialogLayout, container, false);

			TextView tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
			ScrollView scrollView = view.FindViewById<ScrollView>(Resource.Id.scrollView);
			_layLeftButton = view.FindViewById<LinearLayout>(Resource.Id.layLeftButton);
			_layRightButton = view.FindViewById<LinearLayout>(Resource.Id.layRightButton);
			_ivLeftButton = view.FindViewById<ImageView>(Resource.Id.ivLeftButton);
			_ivRightButton = view.FindViewById<ImageView>(Resource.Id.ivRightButton);
			_tvLeftButton = view.FindViewById<TextView>(Resource.Id.tvLeftButton);
			_tvRightButton = view.FindViewById<TextView>(Resource.Id.tvRightButton);
			_sepLeftButton = view.FindViewById<Space>(Resource.Id.sepLeftButton);
			_sepRightButton = view.FindViewById<Space>(Resource.Id.sepRightButton);

			// "title" and "items" are expected here, and a missing items array makes the loops
			// over _items throw.
			tvTitle.Text = Arguments.GetString("title");
			_items = Arguments.GetStringArray("items");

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

			// Only the exact name "SingleSelect" picks radio buttons; a missing value or any other
			// value falls through to multiple select.
			if (Arguments.GetString("questionType") == QuestionsType.SingleSelect.ToString())
			{
				_questionsType = QuestionsType.SingleSelect;

				if (Arguments.ContainsKey("selectedItem"))
				{
					_viewModel.SelectedItemIndex = Arguments.GetInt("selectedItem");
				}
				else
				{
					// -1 matches no row index, so no radio starts checked.
					_viewModel.SelectedItemIndex = -1;
				}

				_radioButtons = new List<RadioButton>();
			}
			else
			{
				_questionsType = QuestionsType.MultipleSelect;

				if (Arguments.ContainsKey("selectedItems"))
				{
					// A supplied array needs one entry per item, because LoadList indexes it by
					// row.
					_viewModel.SelectedItems = Arguments.GetBooleanArray("selectedItems");
				}
				else
				{
					_viewModel.SelectedItems = new bool[_items.Length];
				}
			}

			_dialog.SetCanceledOnTouchOutside(false);

			_activity.SetTitleTypeface(tvTitle);
			_activity.SetButtonTypeface(_tvLeftButton, false);
			_activity.SetButtonTypeface(_tvRightButton, false);
			// Each footer button runs its optional handler with this fragment, so the handler can
			// read the selection, and then dismisses the dialog.
			_layLeftButton.Click += (sender, e) =>
			{
				if (_viewModel.LeftButtonClick != null)
				{
					_viewModel.LeftButtonClick(this, e, _activity);
				}
				this.Dismiss();
			};
			_layRightButton.Click += (sender, e) =>
			{
				if (_viewModel.RightButtonClick != null)
				{
					_viewModel.RightButtonClick(this, e, _activity);
				}
				this.Dismiss();
			};

			LoadList(view);

			return view;
		}

		public override void Dismiss()
		{
			base.Dismiss();
		}

		public override void OnResume()
		{
			base.OnResume();

			var width = Utility.GetPercent(_activity.DeviceWidth, 80);
			// Height reuses the width, so the window is square however many items there are.
			var height = width;
			_dialog.Window.SetLayout(width, height);
		}

		/// <summary>
		/// The left and right handlers are read at click time, so they can be set after showing.
		/// These setters return this for chaining.
		/// </summary>
		public ListDialog SetLeftButtonClick(DialogButtonClick clickHandler)
		{
			_viewModel.LeftButtonClick = clickHandler;
			return this;
		}

		public ListDialog SetRightButtonClick(DialogButtonClick clickHandler)
		{
			_viewModel.RightButtonClick = clickHandler;
			return this;
		}

		/// <summary>
		/// LoadList checks ListItemClick while building rows, so this must be set before the view
		/// is created to take effect.
		/// </summary>
		public ListDialog SetListItemClick(DialogButtonClick clickHandler)
		{
			_viewModel.ListItemClick = clickHandler;
			return this;
		}

		private void LoadList(View view)
		{
			LinearLayout layList = view.FindViewById<LinearLayout>(Resource.Id.layList);

			// Clearing first keeps a recreated view from holding duplicate rows.
			layList.RemoveAllViews();

			for (int i = 0; i < _items.Length; i++)
			{
				RelativeLayout holder = new RelativeLayout(_activity);
				// Each item gets a fixed-height holder followed by a spacer, both sized from the
				// activity's main view model.
				layList.AddView(holder, LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);
				layList.AddView(new Space(_activity), LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListSpacerHeight);

				if (_questionsType == QuestionsType.SingleSelect)
				{
					RadioButton radio = new RadioButton(_activity);
					radio.SetBackgroundColor(Color.ParseColor("#272B34"));
					radio.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);
					radio.SetTextColor(Resources.GetColor(Resource.Color.text));
					radio.Text = "   " + _items[i];
					// The tag holds the row index, which the click handlers read back.
					radio.Tag = i;

					if (_viewModel.SelectedItemIndex == i)
					{
						radio.Checked = true;
					}

					holder.AddView(radio);
					_radioButtons.Add(radio);

					_activity.SetGeneralTypeface(radio);
					// SingleItemClick is subscribed before the ListItemClick wrapper, so that
					// handler sees the updated selection.
					radio.Click += SingleItemClick;

					if (_viewModel.ListItemClick != null)
					{
						radio.Click += (sender, e) =>
						{
							_viewModel.ListItemClick(sender, e, _activity);
						};
					}
				}
				else
				{
					CheckBox checkbox = new CheckBox(_activity);
					checkbox.SetBackgroundColor(Color.ParseColor("#272B34"));
					checkbox.LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);
					checkbox.SetTextColor(Resources.GetColor(Resource.Color.text));
					checkbox.Text = "   " + _items[i];
					checkbox.Tag = i;

					if (_viewModel.SelectedItems != null && _viewModel.SelectedItems[i])
					{
						checkbox.Checked = true;
					}

					holder.AddView(checkbox);

					_activity.SetGeneralTypeface(checkbox);
					checkbox.Click += MultipleItemClick;

					if (_viewModel.ListItemClick != null)
					{
						checkbox.Click += (sender, e) =>
						{
							_viewModel.ListItemClick(sender, e, _activity);
						};
					}
				}
			}
		}

		private void SingleItemClick(object sender, EventArgs e)
		{
			var radioButton = sender as RadioButton;
			var index = (int)radioButton.Tag;

			_viewModel.SelectedItemIndex = index;

			// The radios share no RadioGroup, so exclusivity is kept by hand. For example, tapping
			// row 2 unchecks rows 0, 1 and 3.
			_radioButtons.Where(rb => (int)rb.Tag != index)
				.ToList().ForEach(rb => rb.Checked = false);

			// Storing the index in Arguments lets a rebuilt view restore this choice.
			Arguments.PutInt("selectedItem", index);
		}

		private void MultipleItemClick(object sender, EventArgs e)
		{
			var checkbox = sender as CheckBox;
			var index = (int)checkbox.Tag;

			// The checkbox has already toggled by the time Click fires, so Checked holds the new
			// state.
			_viewModel.SelectedItems[index] = checkbox.Checked;

			Arguments.PutBooleanArray("selectedItems", _viewModel.SelectedItems);
		}
	}
}

/*
 * Shows the selected passenger from PassengerJobViewModel as a table of label/value rows. When the
 * passenger may be modified, each row gets an edit icon that opens QuestionFragment for that
 * field. Back is always shown, Disembark only when allowed, Save for a selected passenger that can
 * be modified, and Cancel and Add when none is selected. Each button reports to the view model and
 * pops the back stack. On resume, a missing job returns to Jobs, and a pending question is
 * re-asked instead of drawing.
 */
using System.Collections.Generic;
using Android.App;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
	public class PassengerFragment : Fragment
	{
		private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
		private readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
		private readonly PassengerJobViewModel _passengerViewModel = ServiceContainer.Resolve<PassengerJobViewModel>();
		private log4net.ILog _log = LogManager.GetLogger(typeof(PassengerFragment));

		private BaseActivity _activity;
		private TableLayout _table;
		/// <summary>
		/// Buttons are created once in OnViewCreated and reused each time UpdateButtons rebuilds
		/// the bar.
		/// </summary>
		private ButtonsViewModel.Button _disembarkButton;
		private ButtonsViewModel.Button _backButton;
		private ButtonsViewModel.Button _saveButton;
		private ButtonsViewModel.Button _addButton;
		private ButtonsViewModel.Button _cancelButton;
		/// <summary>
		/// Holds every bitmap decoded for edit icons so RecycleBitmaps can free them on redraw and
		/// on destroy.
		/// </summary>
		private List<Bitmap> _images;

		public PassengerFragment()
		{
			_images = new List<Bitmap>();
		}

		#region Fragment lifecycle

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate(Resource.Layout.LegDetailsFragmentLayout, container, false);
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
			tvTitle.Text = "Passenger Details";

			// Both views are looked up on the activity; the photo section of the shared
			// leg-details layout is hidden because this screen shows no photos.
			_table = Activity.FindViewById<TableLayout>(Resource.Id.legDetailsTable);
			Activity.FindViewById<LinearLayout>(Resource.Id.legDetailsPhotoTable).Visibility = ViewStates.Gone;

			_disembarkButton = new ButtonsViewModel.Button("Disembark", Resource.Drawable.passengerDisembark, (sender, e) => DisembarkClick(), null);
			_backButton = new ButtonsViewModel.Button("Back", Resource.Drawable.prev, (sender, e) => BackClick(), null);
			_saveButton = new ButtonsViewModel.Button("Save", Resource.Drawable.save, (sender, e) => SaveClick(), null);
			_addButton = new ButtonsViewModel.Button("Add", Resource.Drawable.add, (sender, e) => AddClick(), null);
			_cancelButton = new ButtonsViewModel.Button("Cancel", Resource.Drawable.cancel, (sender, e) => CancelClick(), null);

			_activity.RunOnUiThread(() => _activity.SetTitleTypeface(tvTitle));
		}

		public override void OnResume()
		{
			base.OnResume();

			_jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;
			_passengerViewModel.PropertyChanged += PassengerViewModel_PropertyChanged;

			// With no selected job there is nothing to show, so the screen returns to the "Jobs"
			// entry and keeps it.
			if (_jobsViewModel.SelectedJob == null)
			{
				FragmentManager.PopBackStack("Jobs", 0);
			}
			else
			{
				// NewPassengerToBoard is excluded, so with that value the form is drawn rather
				// than the question being re-asked.
				if (_passengerViewModel.QuestionToAsk != PassengerJobViewModel.PassengerJobQuestions.None
					&& _passengerViewModel.QuestionToAsk != PassengerJobViewModel.PassengerJobQuestions.NewPassengerToBoard)
				{
					_passengerViewModel.AskSingleQuestion(_passengerViewModel.QuestionToAsk);
					_activity.ReplaceContentFragment(new QuestionFragment(), "Question");
				}
				else
				{
					UpdateGui();
				}
			}
		}

		public override void OnPause()
		{
			base.OnPause();

			_jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;
			_passengerViewModel.PropertyChanged -= PassengerViewModel_PropertyChanged;
		}

		public override void OnAttach(Activity activity)
		{
			base.OnAttach(activity);

			_activity = activity as BaseActivity;
		}

		public override void OnDestroy()
		{
			RecycleBitmaps();
			base.OnDestroy();
		}

		/// <summary>
		/// Clearing after Recycle means a later call, from UpdateGui or OnDestroy, never recycles
		/// the same bitmap twice.
		/// </summary>
		private void RecycleBitmaps()
		{
			foreach (Bitmap bitmap in _images)
			{
				bitmap.Recycle();
			}

			_images.Clear();
		}

		#endregion

		#region Events

		/// <summary>
		/// Leg status changes only refresh the buttons, through RunOnUiThread so that view changes
		/// run on the UI thread whichever thread raised the event.
		/// </summary>
		private void JobsViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "JobDeleted")
				FragmentManager.PopBackStack("Jobs", 0);
			else if (e.PropertyName == "SelectedLegStatusChanged")
				_activity.RunOnUiThread(UpdateButtons);
			else if (e.PropertyName == "JobReloaded")
				FragmentManager.PopBackStack("Jobs", 0);
		}

		/// <summary>
		/// Stop, passenger-added and address changes redraw the whole form on the UI thread.
		/// </summary>
		private void PassengerViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "StopChanged"
				|| e.PropertyName == "PassengerAdded"
				|| e.PropertyName == "AddressUpdated")
			{
				_activity.RunOnUiThread(UpdateGui);
			}
		}

		#endregion

		#region GUI

		private void UpdateButtons()
		{
			_buttonsViewModel.RefreshUI(() =>
			{
				_buttonsViewModel.ClearButtons();
				_buttonsViewModel.AddButton(_backButton);

				if (_passengerViewModel.SelectedPassengerDisembarkAllowed)
				{
					_buttonsViewModel.AddButton(_disembarkButton);
				}

				if (_passengerViewModel.SelectedPassenger != null)
				{
					if (_passengerViewModel.SelectedPassengerCanModify)
					{
						_buttonsViewModel.AddButton(_saveButton);
					}
				}
				else
				{
					_buttonsViewModel.AddButton(_cancelButton);
					_buttonsViewModel.AddButton(_addButton);
				}
			});
		}

		/// <summary>
		/// Recycles the previous icon bitmaps, then rebuilds the buttons and every table row, so it
		/// is safe to call repeatedly.
		/// </summary>
		private void UpdateGui()
		{
			RecycleBitmaps();

			UpdateButtons();

			_table.RemoveAllViews();

			// Decides between editable rows with icons and plain rows; the Action row is never
			// editable.
			if (_passengerViewModel.SelectedPassengerCanModify == true)
			{
				AddLabelValueEdit("Passenger:", _passengerViewModel.SelectedPassengerManualName, PassengerJobViewModel.PassengerJobQuestions.PassengerName);
				AddLabelValue("Action:", _passengerViewModel.SelectedPassengerStopAction.ToString());
				AddLabelValueEdit("Reference:", _passengerViewModel.SelectedPassengerManualRef, PassengerJobViewModel.PassengerJobQuestions.PassengerRef);
				AddLabelValueEdit("Organisation:", _passengerViewModel.SelectedPassengerOrganisation, PassengerJobViewModel.PassengerJobQuestions.PassengerOrganisation);
			}
			else
			{
				AddLabelValue("Passenger:", _passengerViewModel.SelectedPassengerManualName);
				AddLabelValue("Action:", _passengerViewModel.SelectedPassengerStopAction.ToString());
				AddLabelValue("Reference:", _passengerViewModel.SelectedPassengerManualRef);
				AddLabelValue("Organisation:", _passengerViewModel.SelectedPassengerOrganisation);
			}
		}

		private void AddLabelValue(string label, string value)
		{
			var tableRow = new TableRow(_activity);

			var textViewLeft = new TextView(_activity);
			textViewLeft.Text = label;
			var layout = new TableRow.LayoutParams();
			// The right margin of 10 keeps the label apart from its value.
			layout.RightMargin = 10;
			textViewLeft.LayoutParameters = layout;
			tableRow.AddView(textViewLeft);

			var textViewRight = new TextView(_activity);
			textViewRight.Text = value;
			tableRow.AddView(textViewRight);

			_table.AddView(tableRow);

			_activity.SetTypefaceToSettings(tableRow);
		}

		private void AddLabelValueEdit(string label, string value, PassengerJobViewModel.PassengerJobQuestions question)
		{
			var tableRow = new TableRow(_activity);

			var textViewLeft = new TextView(_activity);
			textViewLeft.Text = label;
			var layout = new TableRow.LayoutParams();
			layout.RightMargin = 10;
			textViewLeft.LayoutParameters = layout;
			tableRow.AddView(textViewLeft);

			var textViewRight = new TextView(_activity);
			textViewRight.Text = value;
			tableRow.AddView(textViewRight);

			var imageView = new ImageView(_activity);
			var bitmapResource = BitmapFactory.DecodeResource(_activity.Resources, Resource.Drawable.questionEdit);
			// Both the decoded resource and its 50×50 scaled copy are tracked in _images, so
			// neither survives the next redraw unreleased.
			var bitmap = Bitmap.CreateScaledBitmap(bitmapResource, 50, 50, true);
			_images.Add(bitmapResource);
			_images.Add(bitmap);
			imageView.SetImageBitmap(bitmap);
			// The Tag stores which question this row edits, and the click handler reads it back
			// from there.
			imageView.Tag = new Holder<PassengerJobViewModel.PassengerJobQuestions>(question);
			imageView.Click += (sender, e) =>
			{
				_passengerViewModel.AskSingleQuestion(((Holder<PassengerJobViewModel.PassengerJobQuestions>)imageView.Tag).Value);
				_activity.ReplaceContentFragment(new QuestionFragment(), "Question");
			};
			tableRow.AddView(imageView);

			_table.AddView(tableRow);

			_activity.SetTypefaceToSettings(tableRow);
		}
		#endregion

		#region Button callbacks

		/// <summary>
		/// Each button callback makes one view-model call and then pops back one entry.
		/// </summary>
		private void AddClick()
		{
			_passengerViewModel.AddNewPassenger();
			FragmentManager.PopBackStack();
		}

		private void DisembarkClick()
		{
			_passengerViewModel.DisembarkSelectedPassenger();
			FragmentManager.PopBackStack();
		}

		private void BackClick()
		{
			_passengerViewModel.QuestionBackPressed();
			FragmentManager.PopBackStack();
		}

		private void SaveClick()
		{
			_passengerViewModel.SaveSelectedPassenger();
			FragmentManager.PopBackStack();
		}

		/// <summary>
		/// Cancel only resets QuestionToAsk to None; unlike the other callbacks, it asks the view
		/// model to create, save or disembark nothing.
		/// </summary>
		private void CancelClick()
		{
			_passengerViewModel.QuestionToAsk = PassengerJobViewModel.PassengerJobQuestions.None;
			FragmentManager.PopBackStack();
		}

		#endregion
	}
}

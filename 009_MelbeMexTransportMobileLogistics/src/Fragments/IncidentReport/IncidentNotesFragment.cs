/*
 * Lists only the note entries of the selected incident and lets the user start adding a new note.
 * ListViewItems filters the view model's incident logs to the IncidentNote event type and builds a
 * fresh list on each read. The Add Notes button sets the view model's question type, and
 * LoadQuestionType then asks the question and swaps the host activity's content to a
 * QuestionFragment. OnResume runs the same check, so a question type still set to AddIncidentNote
 * reopens that screen. A SelectedIncident change while resumed rebuilds the adapter on the UI
 * thread.
 */
using System.Linq;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.IncidentReport
{
	public class IncidentNotesFragment : GenericListFragment<IncidentLog>
	{
		private readonly IncidentReportViewModel _incidentReportViewModel = ServiceContainer.Resolve<IncidentReportViewModel>();
		private ButtonsViewModel.Button _addNotesButton;
		private Data.Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

		protected override int ListViewItemResourceID
		{
			get { return Resource.Layout.GenericTitleDetailItemLayout; }
		}

		protected override System.Collections.Generic.IList<IncidentLog> ListViewItems
		{
			get { return _incidentReportViewModel.SelectedIncidentLogs
					.Where(n=> n.EventType == Transport.GenericProtocol.Logistics.EventType.IncidentNote).ToList(); }
		}

		protected override string Title
		{
			get { return "INCIDENT NOTES"; }
		}

		public override void OnViewCreated(View view, Android.OS.Bundle savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);
			// The button is built here, so adding it in InitialiseButtons depends on that call
			// coming after this method has set _addNotesButton.
			_addNotesButton = new ButtonsViewModel.Button("Add Notes", Resource.Drawable.plus, (sender, e) => AddNoteClick(), null);
		}

		protected override void InitialiseButtons()
		{
			base.InitialiseButtons();
			_buttonsViewModel.AddButton(_addNotesButton);
		}

		protected override void InitialiseItemView(View view)
		{
			var nextButton = view.FindViewById<ImageView>(Resource.Id.nextButton);
			nextButton.SetImageResource(Resource.Drawable.nothing);
		}

		protected override void UpdateItemViewValue(IncidentLog item, View view)
		{
			var users = view.FindViewById<TextView>(Resource.Id.listItemTitle);
			var time = view.FindViewById<TextView>(Resource.Id.listItemDetails);
			// The title holds the user and the local timestamp, and the detail line holds the note
			// text itself.
			users.Text = string.Format("{0} - {1}", item.User, item.TimeStamp.ToLocalTime().ToLocalString(locality, Utilities.DateTimeFormatType.ShortDayMonthYearHourMinute));
			time.Text = item.Description;
		}

		protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
		}

		public override void OnPause()
		{
			_incidentReportViewModel.PropertyChanged -= _incidentReportViewModel_PropertyChanged;
			base.OnPause();
		}

		public override void OnResume()
		{
			base.OnResume();
			LoadQuestionType();
			_incidentReportViewModel.PropertyChanged += _incidentReportViewModel_PropertyChanged;
		}

		private void _incidentReportViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			string propertyName = e.PropertyName;
			if (propertyName == "SelectedIncident")
			{
				Activity.RunOnUiThread(() => InitialiseAdapter());
			}
		}

		void AddNoteClick()
		{
			_incidentReportViewModel.QuestionType = IncidentReportViewModel.IncidentQuestions.AddIncidentNote;
			LoadQuestionType();
		}

		/// <summary>
		/// Acts only on AddIncidentNote, and any other question type leaves the screen unchanged.
		/// The host activity must be a BaseActivity for the replace call to work.
		/// </summary>
		void LoadQuestionType()
		{
			var question = _incidentReportViewModel.QuestionType;
			switch (question)
			{
				case IncidentReportViewModel.IncidentQuestions.AddIncidentNote:
					_incidentReportViewModel.AskQuestion();
					(Activity as BaseActivity).ReplaceContentFragment(new QuestionFragment(), "Question");
					break;
			}
		}
	}
}

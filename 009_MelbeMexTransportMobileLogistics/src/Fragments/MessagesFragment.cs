/*
 * Shows the driver's message history as a scrolling column of sent and received message views, and
 * fills the shared button bar with message actions. Attaching subscribes to the jobs model's
 * driver-messages event, and detaching unsubscribes. An update rebuilds the list only while the
 * fragment is resumed, because OnResume rebuilds it anyway. OnResume first settles any pending
 * send-email step held in the jobs view model, and that step can hand control to the question
 * fragment before the buttons or the list are set up. Opening a received message stores the scroll
 * offset in the view model, and the next rebuild uses it once to return to the same place.
 */
using System;
using log4net;
using Android.Views;
using Android.OS;
using Android.App;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Data;
using Android.Widget;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
	public class MessagesFragment : Fragment
	{
		private BaseActivity _activity;

		private ILog _log = LogManager.GetLogger(typeof(MessagesFragment));

		private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();

		protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();

		/// <summary>
		/// Read once when the fragment is constructed, and used for every time label that
		/// LoadMessageList formats.
		/// </summary>
		private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

		/// <summary>
		/// Stays null when the service's model is not a concrete JobsModel. In that case no list is
		/// built and the Send Email button is not offered.
		/// </summary>
		private JobsModel _jobsModel = null;

		private LinearLayout _layMessages = null;
		private ScrollView _scroller = null;

		/// <summary>
		/// The pixel sizes below are computed in OnViewCreated, before OnResume calls
		/// LoadMessageList, which uses them.
		/// </summary>
		private int _space1Height;
		private int _space2Height;

		private int _messageMaxWidth;
		private int _messagePadding;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    	{
			return inflater.Inflate (Resource.Layout.MessagesFragmentLayout, container, false);
		}

		public override void OnAttach(Activity activity)
		{
			_log.Debug("MessagesFragment OnAttach");
			base.OnAttach(activity);
     
			this._activity = activity as BaseActivity;

			_jobsModel = _activity.LogisticsService.JobsModel as JobsModel;
			
			if (_jobsModel != null)
			{
				// Removed again in OnDetach, so a detached fragment is not left subscribed to the
				// model's updates.
				_jobsModel.OnDriverMessagesUpdated += JobsModel_OnDriverMessagesUpdated;
			}
		}

		public override void OnDetach()
		{	
			_log.Debug("MessagesFragment OnDetach");

			if (_jobsModel != null)
			{
				_jobsModel.OnDriverMessagesUpdated -= JobsModel_OnDriverMessagesUpdated;
			}

			base.OnDetach();
		}

		public override void OnViewCreated (Android.Views.View view, Android.OS.Bundle savedInstanceState)
		{
			_space1Height = Utility.GetPercent(Resources.DisplayMetrics.HeightPixels, 2);
			_space2Height = Utility.GetPercent(Resources.DisplayMetrics.HeightPixels, .5);
			
			_messagePadding = Utility.GetPercent(Resources.DisplayMetrics.WidthPixels, 2);
			
			// Message bubbles can be wider in portrait than in landscape: 85 against 70 of the
			// width, both passed through GetPercent.
			if (_activity.IsPortrait)
			{
				_messageMaxWidth = Utility.GetPercent(Resources.DisplayMetrics.WidthPixels, 85);
			}
			else
			{
				_messageMaxWidth = Utility.GetPercent(Resources.DisplayMetrics.WidthPixels, 70);
			}
			
			var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
			
			_layMessages = View.FindViewById<LinearLayout>(Resource.Id.layMessages);
			_scroller = View.FindViewById<ScrollView>(Resource.Id.scrollView);
			
			_activity.RunOnUiThread(() =>
				{
					_activity.SetTitleTypeface(tvTitle);
				});
			
			// With smooth scrolling off, FullScroll in PostScroll jumps straight to the end
			// instead of animating.
			_scroller.SmoothScrollingEnabled = false;

		}

		public override void OnResume()
		{
			base.OnResume();

			// SelectEmail or Message means an email question is still open. It is asked again and
			// the question fragment replaces this one, and the method returns before the buttons
			// or the list are touched.
			switch (_jobsViewModel.SendEmailQuestion)
			{
				case JobsViewModel.SendEmailQuestions.SelectEmail:
				case JobsViewModel.SendEmailQuestions.Message:
					
					_jobsViewModel.AskEmail(_jobsViewModel.SendEmailQuestion);
					
					_activity.ReplaceContentFragment(new QuestionFragment(), "Question");
					
					return;
				case JobsViewModel.SendEmailQuestions.Complete:

					(Activity as BaseActivity).Message("Email Sent", "Email has been sent to " + _jobsViewModel.SelectedEmail, null);
					
					// Reset so the confirmation shows only once and is not repeated on the next
					// resume.
					_jobsViewModel.SendEmailQuestion = JobsViewModel.SendEmailQuestions.None;
					
					break;
				case JobsViewModel.SendEmailQuestions.None:
					
					break;

			}

			// The buttons are rebuilt on every resume. Send Email is added only when the model
			// reports that email is enabled.
			_buttonsViewModel.RefreshUI(() => {

				_buttonsViewModel.ClearButtons();

				_buttonsViewModel.AddButton("New", Resource.Drawable.message, NewButton_Click);

				_buttonsViewModel.AddButton("Delete All", Resource.Drawable.delete, DeleteButton_Click);

				if (_jobsModel != null && _jobsModel.EmailEnabled)
				{
					_buttonsViewModel.AddButton("Send Email", Resource.Drawable.message, SendEmailButton_Click);
				}
				
			});

			if (_jobsModel != null)
			{
				LoadMessageList();
			}
		}

		private void DeleteButton_Click(object sender, EventArgs e)
		{	
			// With no model or no messages the button does nothing. Otherwise the confirmation is
			// asked through the question fragment.
			if (_jobsModel == null || _jobsModel.Messages.Count < 1)
			{
				return;
			}

			_jobsViewModel.AskSingleQuestion (JobsViewModel.JobQuestions.ConfirmDeleteMessages);
			_activity.ReplaceContentFragment (new QuestionFragment (), "Question");
		}

		private void NewButton_Click(object sender, EventArgs e)
		{		
			// Clears any earlier choice so the next screen starts blank. Predefined messages, if
			// any exist, are offered before free text.
			_jobsViewModel.SelectedPredefinedMessageIndex = -1;
			_jobsViewModel.SelectedMessage = null;

			if (_jobsViewModel.AnyPredefinedMessages)
			{
				_activity.ReplaceContentFragment(new MessagesPredefinedFragment(), "MessagesPredefined");
			}
			else
			{
				_activity.ReplaceContentFragment(new MessageNewFragment(), "MessageNew");
			}
		}

		private void SendEmailButton_Click(object sender, EventArgs e)
		{		
			_jobsViewModel.AskEmail(JobsViewModel.SendEmailQuestions.SelectEmail);
			
			_activity.ReplaceContentFragment(new QuestionFragment(), "Question");
		}

		private void Message_Click(object sender, EventArgs e)
		{
			// The tag is the message's index in Messages, set in LoadMessageList. The scroll
			// offset is saved so the rebuild after returning can restore it.
			int position = (int)(sender as TextView).Tag;
			
			_jobsViewModel.LastMessagesScrollerY = _scroller.ScrollY;
			
			_jobsViewModel.SelectedMessage = _jobsModel.Messages[position];
			
			(_activity as Activities.MainActivity).ReplaceContentFragment(new MessageFragment(), "Message");

		}

		private void LoadMessageList()
		{
			// Does nothing until OnViewCreated has found the layout.
			if (_layMessages == null) { return; }

			// The whole column is rebuilt from scratch: a leading spacer, then each message's
			// layout followed by its own spacer.
			_layMessages.RemoveAllViews();
			
			_layMessages.AddView(new Android.Widget.Space(_activity), LinearLayout.LayoutParams.MatchParent, _space1Height);
			
			// Holds the previous message's time label text, for the duplicate check below.
			string lastMessageDate = "";

			int tagCounter = 0;
			
			foreach(var message in _jobsModel.Messages)
			{
				var layout = new RelativeLayout(_activity);
				
				_layMessages.AddView(layout, LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
				
				Android.Views.View view = null;
				
				if (message.Sent)
				{
					view = Android.Views.LayoutInflater.From(_activity).Inflate(Resource.Layout.MessageSentLayout, layout);
				}
				else
                {
					view = Android.Views.LayoutInflater.From(_activity).Inflate(Resource.Layout.MessageReceivedLayout, layout);
				}
				
				_activity.SetTypefaceToSettings(layout);
				
				var tvTime = view.FindViewById<TextView>(Resource.Id.tvTime);
				var spcTime = view.FindViewById<Android.Widget.Space>(Resource.Id.spcTime);
				var tvMessage = view.FindViewById<TextView>(Resource.Id.tvMessage);
				
				tvMessage.SetPadding(_messagePadding, _messagePadding, _messagePadding, _messagePadding);
				tvMessage.SetMaxWidth(_messageMaxWidth);

				tvTime.Text = Utility.GetFriendlyDateTime(message.Date, locality);

				tvMessage.Text = message.Message;
				// The tag counter rises in step with the foreach loop, so each tag equals that
				// message's position in Messages, which Message_Click relies on.
				tvMessage.Tag = tagCounter++;

				// Consecutive messages with the same friendly time text show the time only once.
				// For example, if two messages both format to the same label, the second one's
				// time and its spacer are hidden.
				if (lastMessageDate == tvTime.Text)
				{
					tvTime.Visibility = ViewStates.Gone;
					spcTime.Visibility = ViewStates.Gone;
				}
				
				_layMessages.AddView(new Android.Widget.Space(_activity), LinearLayout.LayoutParams.MatchParent, _space1Height);
				
				lastMessageDate = tvTime.Text;
				
				if (!message.IsRead)
				{
					// Building the list marks each displayed message as read.
					message.SetMessageRead();
				}

                // Only received messages open the single-message screen. Sent ones get no click
                // handler.
                if (!message.Sent)
                {
				    tvMessage.Click += Message_Click;
                }

			}

			// If the model reports unread messages, the list jumps to the bottom. Otherwise a
			// saved offset, meaning any value above -1, is restored once and then cleared back to
			// -1. With nothing saved, the list also goes to the bottom.
			if (_jobsModel.UnreadMessages)
			{
				PostScroll(FocusSearchDirection.Down);
			}
			else if (_jobsViewModel.LastMessagesScrollerY > -1)
			{
				var position = _jobsViewModel.LastMessagesScrollerY;
				_jobsViewModel.LastMessagesScrollerY = -1;
				PostScroll(position);
			}
			else
			{
				PostScroll(FocusSearchDirection.Down);
			}
		}
		
		private void PostScroll(Android.Views.FocusSearchDirection direction)
		{
			// Posting queues the scroll behind the layout of the views just added. The scroller is
			// made visible only after it has been moved.
			_scroller.Post(() => 
			{
				_scroller.FullScroll(direction);
				_scroller.Visibility = ViewStates.Visible;
			});
		}
		
		private void PostScroll(int yPos)
		{
			_scroller.Post(() => 
				{
					_scroller.ScrollTo(0, yPos);
					_scroller.Visibility = ViewStates.Visible;
				});
		}

		private void JobsModel_OnDriverMessagesUpdated(IJobsModel jobModel)
		{
			// The model's event can arrive off the UI thread, so the rebuild is marshalled onto
			// it. The rebuild is skipped unless the fragment is resumed.
			_activity.RunOnUiThread(() =>
				{
					if (IsResumed)
					{
						LoadMessageList();
					}
				});
		}

	}

}

/*
 * Shows the SMS messages of the phone view model's SelectedConversation as a scrolling list of
 * sent and received bubbles, with Reply and Delete All buttons. LoadMessageList rebuilds the list
 * on each resume and whenever the view model raises a "SmsUpdated" property change. While
 * building, it marks each shown message read and hides repeated timestamps. Tapping a received
 * message saves the scroll position in LastMessagesScrollerY and opens that message. The next load
 * scrolls back to the saved position once, then resets the value to -1. Delete All opens a
 * confirmation question, and the OnQuestionAnswered handler, held from attach to detach, leaves
 * this screen on a "Y" answer.
 */
using System;
using System.ComponentModel;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics;

using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data.Phone;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
	public class SmsConversationFragment : Fragment
	{
		protected readonly PhoneViewModel   _phoneViewModel = ServiceContainer.Resolve <PhoneViewModel> ();
		private   readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve <ButtonsViewModel> ();

		BaseActivity _activity;

		LinearLayout _layMessages;
		ScrollView   _scroller;

		int _space1Height;
		int _space2Height;
		int _messageMaxWidth;
		int _messagePadding;
		/// <summary>
		/// Resolved once, when the fragment is constructed, and passed to the timestamp formatter
		/// for every message.
		/// </summary>
		Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;


		public override void OnAttach (Activity activity)
		{
			base.OnAttach (activity);

			_activity = activity as BaseActivity;

			_phoneViewModel.OnQuestionAnswered += ViewModel_OnQuestionAnswered;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate (Resource.Layout.MessagesFragmentLayout, container, false);
		}

		public override void OnViewCreated (View view, Bundle savedInstanceState)
		{
			// Gaps and bubble padding scale with the screen: 2% of a 1920-pixel height is 38.4
			// pixels before GetPercent converts it to an int.
			_space1Height   = Utility.GetPercent(Resources.DisplayMetrics.HeightPixels,  2.0);
			_space2Height   = Utility.GetPercent(Resources.DisplayMetrics.HeightPixels,  0.5);
			_messagePadding = Utility.GetPercent(Resources.DisplayMetrics.WidthPixels, 2.0);

			if (_activity.IsPortrait)
			{
				// 85% of the width of the display is the maximum size for the message box
				_messageMaxWidth = Utility.GetPercent(Resources.DisplayMetrics.WidthPixels, 85.0);
			}
			else
			{
				// 70% of the width of the display is the maximum size for the message box
				_messageMaxWidth = Utility.GetPercent(Resources.DisplayMetrics.WidthPixels, 70.0);
			}

			 //getting view references
			TextView tvTitle = view.FindViewById<TextView> (Resource.Id.tvTitle);

			_layMessages = view.FindViewById <LinearLayout> (Resource.Id.layMessages);
			_scroller    = view.FindViewById <ScrollView> (Resource.Id.scrollView);

			_activity.RunOnUiThread (() => _activity.SetTitleTypeface (tvTitle));

			// Without smooth scrolling, PostScroll's repositioning jumps straight to place instead
			// of animating.
			_scroller.SmoothScrollingEnabled = false;

			//load conversation
			if (_phoneViewModel.SelectedConversation != null)
			{
				tvTitle.Text = _phoneViewModel.SelectedConversation.Name;

				// An unnamed conversation shows its number in the title instead.
				if (string.IsNullOrEmpty (_phoneViewModel.SelectedConversation.Name))
				{
					tvTitle.Text = "SMS  " + _phoneViewModel.SelectedConversation.Number;
				}
				else
				{
					tvTitle.Text = "SMS  " + _phoneViewModel.SelectedConversation.Name;
				}
			}
		}

		public override void OnResume()
		{	
			base.OnResume ();

			// Subscribed only while resumed and removed in OnPause, so updates that arrive in the
			// background do not rebuild a hidden list.
			_phoneViewModel.PropertyChanged += PhoneViewModelPropertyChanged;

			LoadMessageList ();

			_buttonsViewModel.RefreshUI (() => {

				_buttonsViewModel.ClearButtons ();
				_buttonsViewModel.AddButton ("Reply", Resource.Drawable.reply, ReplyButton_Click, null);
				_buttonsViewModel.AddButton ("Delete All", Resource.Drawable.delete, DeleteButton_Click, null);
			});
		}

		public override void OnPause()
		{
			base.OnPause ();

			_phoneViewModel.PropertyChanged -= PhoneViewModelPropertyChanged;
		}

		public override void OnDetach ()
		{
			base.OnDetach ();

			_phoneViewModel.OnQuestionAnswered -= ViewModel_OnQuestionAnswered;
		}

		void DeleteButton_Click (object sender, EventArgs e)
		{
			_phoneViewModel.AskSingleQuestion (PhoneViewModel.PhoneQuestions.ConfirmDeleteSmsConversation);

			_activity.ReplaceContentFragment(new QuestionFragment (), "Question");
		}

		void ReplyButton_Click (object sender, EventArgs e)
		{
			// Replies target the last message in the conversation's Smses list.
			_phoneViewModel.SelectedSmsMessage = _phoneViewModel.SelectedConversation.Smses [_phoneViewModel.SelectedConversation.Smses.Count - 1];
			_activity.ReplaceContentFragment(new SmsReplyFragment (), "SmsReply");
		}
			
		void Message_Click (object sender, EventArgs e)
		{
			// Tag holds the message's position in Smses, set in LoadMessageList.
			int      index       = (int) (sender as TextView).Tag;

			_phoneViewModel.LastMessagesScrollerY = _scroller.ScrollY;
			_phoneViewModel.SelectedSmsMessage = _phoneViewModel.SelectedConversation.Smses [index];

			_activity.ReplaceContentFragment(new SmsViewFragment (), "SmsView");
		}

		void LoadMessageList()
		{
			string lastTime     = string.Empty;
			int    messageIndex = 0;

			// The list is cleared and rebuilt from scratch, starting with a top spacer.
			_layMessages.RemoveAllViews ();
			_layMessages.AddView (new Space (_activity), LinearLayout.LayoutParams.MatchParent, _space1Height);

			if (_phoneViewModel.SelectedConversation != null)
			{
				foreach (SmsMessage message in _phoneViewModel.SelectedConversation.Smses)
				{
					RelativeLayout mainLayout = new RelativeLayout (_activity);

					_layMessages.AddView (mainLayout, LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);

					View         messageLayout = null;

					if (message.Sent)
					{
						// Inflating with mainLayout as root attaches the bubble to it and returns
						// mainLayout, so the lookups below search inside it.
						messageLayout = LayoutInflater.From(_activity).Inflate(Resource.Layout.MessageSentLayout, mainLayout);
					}
					else
					{
						messageLayout = LayoutInflater.From(_activity).Inflate(Resource.Layout.MessageReceivedLayout, mainLayout);
					}

					_activity.SetTypefaceToSettings (mainLayout);

					TextView    tvTime    = messageLayout.FindViewById <TextView>  (Resource.Id.tvTime);
					Space       spcTime   = messageLayout.FindViewById <Space>   (Resource.Id.spcTime);
					TextView    tvMessage = messageLayout.FindViewById <TextView>  (Resource.Id.tvMessage);

					tvMessage.SetPadding (_messagePadding, _messagePadding, _messagePadding, _messagePadding);
					tvMessage.SetMaxWidth (_messageMaxWidth);

					tvTime.Text    = Utility.GetFriendlyDateTime(message.MessageDateTime, locality);
					tvMessage.Text = message.Message;
					// The counter advances for every message, sent or received, so the Tag always
					// matches the Smses index.
					tvMessage.Tag  = messageIndex++;

					// When consecutive messages have the same friendly time text, the time and its
					// spacer are shown only above the first of them.
					if (lastTime == tvTime.Text)
					{
						tvTime.Visibility = ViewStates.Gone;
						spcTime.Visibility = ViewStates.Gone;
					}

					_layMessages.AddView (new Space (_activity), LinearLayout.LayoutParams.MatchParent, _space1Height);

					lastTime = tvTime.Text;

					// Showing a message marks it read.
					if(!message.IsRead)
					{
						message.IsRead = true;
					}

					// Only received messages open in the detail view.
					if (!message.Sent)
					{
						tvMessage.Click += Message_Click;
					}
				}

				// Unread messages send the view to the bottom. Otherwise a position saved when a
				// message was opened is restored once and reset to -1, and with no saved position
				// the view also goes to the bottom.
				if (_phoneViewModel.SelectedConversation.HasUnread)
				{
					PostScroll (FocusSearchDirection.Down);
				}
				else if (_phoneViewModel.LastMessagesScrollerY > -1)
				{
					int yPos = _phoneViewModel.LastMessagesScrollerY;

					_phoneViewModel.LastMessagesScrollerY = -1;

					PostScroll (yPos);
				}
				else
				{
					PostScroll (FocusSearchDirection.Down);
				}
			}
		}

		void PostScroll(FocusSearchDirection direction)
		{
			// Post defers the scroll until the new children are laid out. The scroller is made
			// visible only after it has been positioned.
			_scroller.Post (() => {

				_scroller.FullScroll (direction);
				_scroller.Visibility = ViewStates.Visible;
			});
		}

		void PostScroll(int yPos)
		{
			_scroller.Post (() => {

				_scroller.ScrollTo (0, yPos);
				_scroller.Visibility = ViewStates.Visible;
			});
		}

		void PhoneViewModelPropertyChanged (object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SmsUpdated")
			{
				// The rebuild is posted onto the UI thread, since it changes views and the change
				// event may be raised elsewhere.
				_activity.RunOnUiThread (() => {
					LoadMessageList();
				});
			}
		}

		void ViewModel_OnQuestionAnswered (PhoneViewModel.PhoneQuestions phoneQuestion, string answer)
		{
			// Only a "Y" to the delete confirmation leaves the conversation; other questions and
			// answers are ignored.
			if (phoneQuestion == PhoneViewModel.PhoneQuestions.ConfirmDeleteSmsConversation && answer == "Y")
			{
				_activity.OnBackPressed ();
			}
		}
	}
}

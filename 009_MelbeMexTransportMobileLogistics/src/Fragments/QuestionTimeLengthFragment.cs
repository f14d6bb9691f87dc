/*
 * Lets the user answer a time-length question by stepping a number up or down with plus and minus
 * buttons. The answer is stored as a string on the question view model's CurrentQuestionAnswered.
 * Each click parses that string, adjusts it by Increment, writes back a new Answer and redraws it
 * through DisplayValue. OnViewCreated stores a "0" answer when none parses, and the click handlers
 * rely on this because they parse without checking. A tap moves by Increment, a long press moves
 * by ten times that, and both minus paths clamp at zero.
 */
using System;

using Android.App;
using Android.Views;
using Android.OS;
using Android.Widget;

using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
	public class QuestionTimeLengthFragment : Fragment
	{
		private readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel> ();

		BaseActivity _activity;
		TextView     _tvQuantity;

		/// <summary>
		/// Step size comes from the question's DefaultValue. A failed conversion, or a value of
		/// zero or less, falls back to 30: a DefaultValue of "15" gives 15, while "-5" or "abc"
		/// give 30.
		/// </summary>
		int Increment 
		{
			get
			{
				int inc = 30;

				try
				{
					inc = Convert.ToInt32 (_viewModel.CurrentQuestionAnswered.Question.DefaultValue);
				}
				catch
				{
				}

				if (inc <= 0)
				{
					inc = 30;
				}

				return inc;
			}
		}

		public override void OnAttach (Activity activity)
		{
			
			base.OnAttach (activity);

			_activity = activity as BaseActivity;
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate (Resource.Layout.QuestionQuantityLayout, container, false);
		}

		public override void OnViewCreated (View view, Bundle savedInstanceState)
		{
			float textSize;		
			int   w, pxButton, pxField;

			LinearLayout layTop, layPlus, layMinus;
 
			// Text size is 3% of device height. The buttons and the value field are squares a
			// quarter of the device width on each side.
			textSize = Utility.GetPercent (_activity.DeviceHeight, 3);
			pxButton = Utility.GetPercent (_activity.DeviceWidth, 25);
			pxField  = Utility.GetPercent (_activity.DeviceWidth, 25);

			// Loading Controls
			layTop  = view.FindViewById <LinearLayout> (Resource.Id.layTop);
			layPlus = view.FindViewById <LinearLayout> (Resource.Id.layPlus);
			layMinus = view.FindViewById <LinearLayout> (Resource.Id.layMinus);

			_tvQuantity = view.FindViewById <TextView> (Resource.Id.tvQuantity);

			// Setting Layouts
			layPlus.LayoutParameters  = new LinearLayout.LayoutParams (pxButton, pxButton);
			layMinus.LayoutParameters = new LinearLayout.LayoutParams (pxButton, pxButton);
			_tvQuantity.LayoutParameters = new LinearLayout.LayoutParams (pxField, pxField);

			if (_viewModel.CurrentQuestionAnswered != null)
			{
				Answer answered = _viewModel.CurrentQuestionAnswered.Answer;

				// A stored answer that parses as an integer is shown as it is. Otherwise both the
				// display and the stored answer are reset to 0.
				if (answered != null && int.TryParse(answered.QuestionAnswer, out w))
				{
					DisplayValue (w);
				}
				else
				{
					DisplayValue(0);

					_viewModel.CurrentQuestionAnswered.Answer = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, "0");
				}
			}

			// Setting Controls
			_activity.SetTypeface (layTop, "fonts/effra_regular.ttf", textSize);

			layPlus.Click     += Plus_Click;
			layPlus.LongClick += Plus_LongClick;

			layMinus.Click     += Minus_Click;
			layMinus.LongClick += Minus_LongClick;
		}

		void Minus_LongClick (object sender, View.LongClickEventArgs e)
		{
			int value = int.Parse (_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);	

			// A long press moves ten steps: from 45 with Increment 30 the value drops by 300 and
			// clamps to 0.
			value = value - (Increment * 10);

			if (value < 0)
			{
				value = 0;
			}

			// A new Answer replaces the old one. It is keyed by the question's ItemId and keeps
			// the value as a decimal string.
			_viewModel.CurrentQuestionAnswered.Answer = new Answer (_viewModel.CurrentQuestionAnswered.Question.ItemId, value.ToString ());

			DisplayValue (value);
		}

		void Plus_LongClick (object sender, View.LongClickEventArgs e)
		{
			int value = int.Parse (_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);	

			value = value + (Increment * 10);

			_viewModel.CurrentQuestionAnswered.Answer = new Answer (_viewModel.CurrentQuestionAnswered.Question.ItemId, value.ToString ());

			DisplayValue (value);
		}

		void Minus_Click (object sender, EventArgs e)
		{
			int value = int.Parse (_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);	

			value = value - Increment;

			if (value < 0)
			{
				value = 0;
			}

			_viewModel.CurrentQuestionAnswered.Answer = new Answer (_viewModel.CurrentQuestionAnswered.Question.ItemId, value.ToString ());

			DisplayValue (value);
		}

		void Plus_Click (object sender, EventArgs e)
		{	
			int value = int.Parse (_viewModel.CurrentQuestionAnswered.Answer.QuestionAnswer);	

			// With Increment 30, a stored "60" becomes "90".
			value = value + Increment;

			_viewModel.CurrentQuestionAnswered.Answer = new Answer (_viewModel.CurrentQuestionAnswered.Question.ItemId, value.ToString ());

			DisplayValue (value);
		}

		void DisplayValue (int value)
		{
			// With ShowHHMM the value is treated as minutes. 90 becomes "1 Hr 30 Min", and 45,
			// having zero hours, becomes "45 Min".
			if (_viewModel.ShowHHMM)
			{
				int hour = value / 60;
				int min  = value % 60;

				if (hour == 0)
				{
					_tvQuantity.Text = String.Format ("{0} Min", min);
				}
				else
				{
					_tvQuantity.Text = String.Format ("{0} Hr {1} Min", hour, min);
				}
			}
			else
			{
				// Otherwise the plain number is shown, with no unit.
				_tvQuantity.Text = value.ToString ();
			}	
		}
	}
}

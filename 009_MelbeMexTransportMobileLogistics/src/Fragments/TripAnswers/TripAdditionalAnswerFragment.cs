/*
 * Shows a read-only list of the selected trip's additional questions and answers from
 * TripViewModel, titled by its SelectedTripAdditionalQuestionTitle. Each row carries the question
 * number, question and answer text. When the item has a Picture, the row also gets an image view
 * built by BaseActivity.GetSignaturePad. Row taps do nothing.
 */
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Views;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.TripAnswers
{
	public class TripAdditionalAnswerFragment : GenericListFragment<CachedTripAnswerDisplayItem>
	{
	    readonly Data.Locality locality = ServiceContainer.Resolve<ViewModels.StatusBarViewModel>().Locality;

		readonly ViewModels.TripViewModel _viewModel = ServiceContainer.Resolve<ViewModels.TripViewModel>();

		protected override int ListViewItemResourceID
		{
			get
			{
				return Resource.Layout.QuestionSummaryItemLayout;
			}
		}

		protected override void InitialiseItemView(View view)
		{
			TextView tvAnswer = view.FindViewById<TextView>(Resource.Id.tvAnswer);
			ImageView ivEdit = view.FindViewById<ImageView>(Resource.Id.ivEdit);

			// The answer text is shown and the edit icon hidden, so rows offer no way to change an
			// answer.
			tvAnswer.Visibility = ViewStates.Visible;
			ivEdit.Visibility = ViewStates.Gone;
		}

		protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
		}

		protected override IList<CachedTripAnswerDisplayItem> ListViewItems
		{
			get { return _viewModel.SelectedTripAdditionalAnswers; }
		}

		protected override void UpdateItemViewValue(CachedTripAnswerDisplayItem item, View view)
		{
			TextView tvQuestionNumber = view.FindViewById<TextView>(Resource.Id.tvQuestionNumber);
			TextView tvQuestion = view.FindViewById<TextView>(Resource.Id.tvQuestion);
			TextView tvAnswer = view.FindViewById<TextView>(Resource.Id.tvAnswer);

			// A null question number shows as blank.
			tvQuestionNumber.Text = item.QuestionNumber ?? string.Empty;
			tvQuestion.Text = item.Question;
			tvAnswer.Text = item.Answer;

		    LinearLayout layAnswers = (LinearLayout) view.FindViewById(Resource.Id.layAnswer);
		    // Cleared first so that an image from an item earlier bound to this view does not stay
		    // or pile up.
		    layAnswers.RemoveAllViews();
            // Without a picture, the whole answer area is hidden.
            if (item.Picture != null)
            {
                Android.Graphics.Bitmap bitmap = null;
                // The bitmap is passed by reference to GetSignaturePad; only the returned view is
                // kept here.
                AspectRatioImageView signaturePad = BaseActivity.GetSignaturePad(item.Picture, ref bitmap);
                layAnswers.AddView(signaturePad);
                layAnswers.Visibility = ViewStates.Visible;
            }
            else
            {
                layAnswers.Visibility = ViewStates.Gone;
            }
        }

        protected override string Title
		{
			get { return _viewModel.SelectedTripAdditionalQuestionTitle; }
		}
	}
}

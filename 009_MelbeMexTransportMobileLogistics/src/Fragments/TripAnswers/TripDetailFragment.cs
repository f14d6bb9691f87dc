/*
 * Binds the display items of the trip selected on the summary list into rows built from the single
 * TripAnswerItem layout. Each row holds a sub-layout for every DisplayType, and binding shows only
 * the one matching the item. Inspection and incident rows keep their additional answers in an
 * image view's Tag, wrapped in a Holder. Tapping that image reads the Tag back and stores a title
 * and converted display items on the shared TripViewModel. It then swaps in
 * TripAdditionalAnswerFragment. Tapping a row itself does nothing.
 */
using Android.App;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.TripAnswers;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System;
using System.Collections.Generic;
using MelbeMex.Transport.Mobile.Logistics.Views;
using MelbeMex.Transport.GenericProtocol.Logistics.DefectReport;
using Android.Graphics;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using Android.Content;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.TripAnswers
{
    public class TripDetailFragment : GenericListFragment<CachedTripAnswerDisplayItem>
    {
        protected override int ListViewItemResourceID => Resource.Layout.TripAnswerItem;
        /// <summary>
        /// Read from the shared view model; the summary list fills SelectedTripDisplayItem before
        /// it creates this fragment.
        /// </summary>
        protected override IList<CachedTripAnswerDisplayItem> ListViewItems => _viewModel.SelectedTripDisplayItem;

        protected override string Title => "PRE TRIPS";

        readonly TripViewModel _viewModel = ServiceContainer.Resolve<TripViewModel>();

        private Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        protected override void InitialiseAdapter(int? resourcdID = null, IList<CachedTripAnswerDisplayItem> items = null)
        {
            base.InitialiseAdapter(resourcdID, items);
            // Hooks SetAdapterTypeface onto the adapter so fonts and row heights can be applied to
            // the row views.
            _adapter.SetTypefaceHandler = SetAdapterTypeface;
        }

        private void SetAdapterTypeface(View v)
        {
            BaseActivity.SetGeneralTypeface(v);
            var doNotLayout = v.FindViewById<LinearLayout>(Resource.Id.layNA);
            var layNo= v.FindViewById<LinearLayout>(Resource.Id.layNo);
            var layYes = v.FindViewById<LinearLayout>(Resource.Id.layYes);
            var tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);

            // The three inspection answer buttons share one font and the medium text size from the
            // main view model.
            BaseActivity.SetTypeface(doNotLayout, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeMedium);
            BaseActivity.SetTypeface(layNo, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeMedium);
            BaseActivity.SetTypeface(layYes, "fonts/effra_regular.ttf", BaseActivity.ViewModelMain.TextSizeMedium);
            BaseActivity.SetTitleTypeface(tvTitle);

            // Inspection rows are one and a half standard rows tall, and the cast truncates the
            // result: a ListItemHeight of 80 gives 120, and one of 81 gives 121.5, stored as 121.
            v.FindViewById<LinearLayout>(Resource.Id.inspectionItemLayout).LayoutParameters.Height = (int)(BaseActivity.ViewModelMain.ListItemHeight * 1.5);

            // Asset and header rows keep the plain standard height.
            v.FindViewById(Resource.Id.trackableAssetItemLayout).LayoutParameters.Height = BaseActivity.ViewModelMain.ListItemHeight;
            v.FindViewById(Resource.Id.headerLayout).LayoutParameters.Height = BaseActivity.ViewModelMain.ListItemHeight;
        }

        protected override void InitialiseItemView(View view)
        {
            var iv0 = view.FindViewById<ImageView>(Resource.Id.ivDefectQuestions);
            var iv1 = view.FindViewById<ImageView>(Resource.Id.ivIncidentQuestions);
            // The handlers capture no item. They read the row's data from the image Tag at click
            // time, so they stay correct after the view is rebound to a different item.
            iv0.Click += DefectQuestions_Click;
            iv1.Click += IncidentQuestions_Click;
        }

        /// <summary>
        /// Left empty, so tapping a row has no effect; only the two question icons open further
        /// screens.
        /// </summary>
        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
        }

        protected override void UpdateItemViewValue(CachedTripAnswerDisplayItem item, View view)
        {
            try
            {
                var questionItemLayout = view.FindViewById(Resource.Id.questionItemLayout);
                var inspectionItemLayout = view.FindViewById(Resource.Id.inspectionItemLayout);
                var trackableAssetItemLayout = view.FindViewById(Resource.Id.trackableAssetItemLayout);
                var inspectionItemDefectLayout = view.FindViewById(Resource.Id.inspectionItemDefectLayout);
                var headerLayout = view.FindViewById(Resource.Id.headerLayout);
                var signatureLayout = view.FindViewById<LinearLayout>(Resource.Id.signatureLayout);

                var ivDefectQuestions = view.FindViewById<ImageView>(Resource.Id.ivDefectQuestions);
                var ivIncidentQuestions = view.FindViewById<ImageView>(Resource.Id.ivIncidentQuestions);

                var tvQuestion = view.FindViewById<TextView>(Resource.Id.tvQuestion);
                var tvAnswer = view.FindViewById<TextView>(Resource.Id.tvAnswer);
                var pictureLayout = view.FindViewById<LinearLayout>(Resource.Id.pictureLayout);


                // The Tag is cleared first so a reused view does not keep the previous item's
                // answers. It is filled again only in the Inspection branch.
                ivDefectQuestions.Tag = null;

                // Each sub-layout is visible only for its own DisplayType, and Question and
                // Incident share questionItemLayout. The inspection defect area is refined again
                // below according to the inspection result.
                headerLayout.Visibility = item.Type == DisplayType.Title ? ViewStates.Visible : ViewStates.Gone;
                questionItemLayout.Visibility = (item.Type == DisplayType.Question || item.Type == DisplayType.Incident) ? ViewStates.Visible : ViewStates.Gone;
                inspectionItemLayout.Visibility = item.Type == DisplayType.Inspection ? ViewStates.Visible : ViewStates.Gone;
                inspectionItemDefectLayout.Visibility = item.Type == DisplayType.Inspection ? ViewStates.Visible : ViewStates.Gone;
                trackableAssetItemLayout.Visibility = item.Type == DisplayType.Asset ? ViewStates.Visible : ViewStates.Gone;
                signatureLayout.Visibility = item.Type == DisplayType.Signature ?
                                              ViewStates.Visible : ViewStates.Gone;

                // Hidden by default; only an Incident item with additional answers shows it again.
                ivIncidentQuestions.Visibility = ViewStates.Gone;

                switch (item.Type)
                {
                    case DisplayType.Title:
                        (view.FindViewById<TextView>(Resource.Id.tvHeader)).Text = item.Question;
                        break;
                    case DisplayType.Question:
                        tvQuestion.Text = item.Question;
                        tvAnswer.Text = item.Answer;
                        // A null item, a null picture or a zero-length picture all count as no
                        // picture, and the picture area is hidden.
                        if (item?.Picture?.Length > 0)
                        {
                            pictureLayout.Visibility = ViewStates.Visible;
                            // Existing children are cleared before the new image is added, so
                            // rebinding a reused view does not stack several pictures.
                            pictureLayout.RemoveAllViews();
                            Bitmap bmp = null;
                            // The bitmap is passed by ref, but this method does not use it after
                            // the call.
                            var imageView = BaseActivity.GetPhotoPadImage(item.Picture, ref bmp);
                            pictureLayout.AddView((imageView));
                        }
                        else
                        {
                            pictureLayout.Visibility = ViewStates.Gone;
                        }
                        break;
                    case DisplayType.Inspection:
                        {
                            var btnOkay = view.FindViewById<LinearLayout>(Resource.Id.layYes);
                            var btnDefect = view.FindViewById<LinearLayout>(Resource.Id.layNo);
                            var btnNA = view.FindViewById<LinearLayout>(Resource.Id.layNA);

                            // The selected colour marks the chosen answer button, and every other
                            // button gets the unselected one.
                            Color unselected = Resources.GetColor(Resource.Color.button);
                            Color selected = Resources.GetColor(Resource.Color.blue);

                            view.FindViewById<TextView>(Resource.Id.tvDefectType).Text = item.Question;
                            // The Tag is set for every inspection result. The Defect branch sets
                            // it again when it shows the icon.
                            ivDefectQuestions.Tag = new Holder<CachedAnsweredQuestions>(item.AdditionalAnswers);

                            // Okay, Defect and NotAchecked each highlight exactly one button.
                            // Unchecked and any other value highlight none. Only Defect can leave
                            // the defect area visible.
                            switch (item.InspectionResults)
                            {
                                case InspectionResults.Unchecked:
                                    btnOkay.SetBackgroundColor(unselected);
                                    btnDefect.SetBackgroundColor(unselected);
                                    btnNA.SetBackgroundColor(unselected);
                                    inspectionItemDefectLayout.Visibility = ViewStates.Gone;
                                    break;
                                case InspectionResults.Defect:
                                    btnOkay.SetBackgroundColor(unselected);
                                    btnDefect.SetBackgroundColor(selected);
                                    btnNA.SetBackgroundColor(unselected);

                                    // The Defect result shows the defect area only when there is a
                                    // comment or at least one additional answer; a null
                                    // AdditionalAnswers counts as zero.
                                    if (!string.IsNullOrEmpty(item.Answer) || (item.AdditionalAnswers?.Answers.Count ?? 0) > 0)
                                    {
                                        inspectionItemDefectLayout.Visibility = ViewStates.Visible;
                                        // For example, a comment with zero additional answers
                                        // shows the defect area with that comment text and hides
                                        // the question icon.
                                        view.FindViewById<TextView>(Resource.Id.tvDefect).Text = item.Answer;
                                        if ((item.AdditionalAnswers?.Answers.Count ?? 0) > 0)
                                        {
                                            ivDefectQuestions.Visibility = ViewStates.Visible;
                                            ivDefectQuestions.Tag = new Holder<CachedAnsweredQuestions>(item.AdditionalAnswers);
                                        }
                                        else
                                        {
                                            ivDefectQuestions.Visibility = ViewStates.Gone;
                                        }
                                    }
                                    else
                                    {
                                        inspectionItemDefectLayout.Visibility = ViewStates.Gone;
                                    }

                                    break;
                                case InspectionResults.Okay:
                                    btnOkay.SetBackgroundColor(selected);
                                    btnDefect.SetBackgroundColor(unselected);
                                    btnNA.SetBackgroundColor(unselected);
                                    inspectionItemDefectLayout.Visibility = ViewStates.Gone;
                                    break;
                                case InspectionResults.NotAchecked:
                                    btnOkay.SetBackgroundColor(unselected);
                                    btnDefect.SetBackgroundColor(unselected);
                                    btnNA.SetBackgroundColor(selected);
                                    inspectionItemDefectLayout.Visibility = ViewStates.Gone;
                                    break;
                                default:
                                    btnOkay.SetBackgroundColor(unselected);
                                    btnDefect.SetBackgroundColor(unselected);
                                    btnNA.SetBackgroundColor(unselected);
                                    inspectionItemDefectLayout.Visibility = ViewStates.Gone;
                                    break;
                            }

                            break;
                        }
                    case DisplayType.Asset:
                        (view.FindViewById<TextView>(Resource.Id.tvTitle)).Text = item.Answer;
                        break;
                    case DisplayType.Incident:
                        tvQuestion.Text = item.Question;
                        tvAnswer.Text = item.Answer;
                        pictureLayout.Visibility = ViewStates.Gone;
                        // With a null AdditionalAnswers the lifted comparison of null with 0 is
                        // false, so the icon stays hidden.
                        if (item.AdditionalAnswers?.Answers.Count > 0)
                        {
                            ivIncidentQuestions.Visibility = ViewStates.Visible;
                            ivIncidentQuestions.Tag = new Holder<CachedAnsweredQuestions>(item.AdditionalAnswers);
                        }
                        else
                        {
                            ivIncidentQuestions.Visibility = ViewStates.Gone;
                        }
                        break;
                    case DisplayType.Signature:
                        {
                            signatureLayout.Visibility = ViewStates.Visible;
                            // Cleared before adding, for the same reuse reason as the picture
                            // area.
                            signatureLayout.RemoveAllViews();
                            Bitmap bmp = null;
                            var imageView = BaseActivity.GetSignaturePad(item.Picture, ref bmp);
                            signatureLayout.AddView((imageView));
                        }
                        break;

                }
            }
            catch (Exception e)
            {
                // Any exception thrown while binding is caught and discarded, and the row keeps
                // whatever state it had reached.
                e.Message.ToString();
            }
        }

        // Additional Answers
        private void DefectQuestions_Click(object sender, EventArgs e)
        {
            DisplayAdditionalAnswers(sender as ImageView, "Defect Questions");
        }

        private void IncidentQuestions_Click(object sender, EventArgs e)
        {
            DisplayAdditionalAnswers(sender as ImageView, "Incident Questions");
        }

        /// <summary>
        /// Shared by both icons; only the title differs between defect and incident answers.
        /// </summary>
        private void DisplayAdditionalAnswers(ImageView iv, string title)
        {
            // If the Tag is null or not a Holder of answers, the result is null and the click does
            // nothing.
            var additionalAnswers = (iv.Tag as Holder<CachedAnsweredQuestions>)?.Value;

            if (additionalAnswers != null)
            {
                _viewModel.SelectedTripAdditionalQuestionTitle = title;
                // The title and the converted items are stored on the shared view model before the
                // replacement. This is the same hand-off this list receives from the summary
                // screen.
                _viewModel.SelectedTripAdditionalAnswers = _viewModel.GetTripDisplayItems(1, additionalAnswers);

                var tripAdditionalAnswerFragment = new TripAdditionalAnswerFragment();
                this.ReplaceContentFragment(tripAdditionalAnswerFragment, "TripAdditionalAnswer");
            }
        }
    }
}

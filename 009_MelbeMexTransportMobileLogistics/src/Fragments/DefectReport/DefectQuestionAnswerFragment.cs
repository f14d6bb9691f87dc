/*
 * Lists the selected defect's questions with their answers. A row shows the answer text when
 * present; otherwise it shows the answer's photos decoded into bitmaps. List row views are reused,
 * so every bitmap is tracked twice: in a fragment-wide list and under the row's details layout.
 * Rebinding a row therefore recycles that row's old bitmaps first. All bitmaps are recycled on
 * destroy and before the adapter is rebuilt for "Defects" or "SelectedDefect" changes, which are
 * only handled while resumed. The "Refresh" button asks the view model to refresh the selected
 * defect's answers.
 */
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data.DefectReport;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using static MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Button = MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.DefectReport
{
    public class DefectQuestionAnswerFragment : GenericListFragment<DefectQuestionAnswer>
    {
        private readonly DefectReportViewModel _defectReportViewModel = ServiceContainer.Resolve<DefectReportViewModel>();
        private Button _refreshButton;
        /// <summary>
        /// Every bitmap currently held by any row, so RecycleBitmaps can release them all at once.
        /// </summary>
        private List<Bitmap> _images;
        /// <summary>
        /// Keyed by a row's details layout, so a reused row view finds the bitmaps it showed for
        /// its previous item.
        /// </summary>
        private readonly Dictionary<LinearLayout, List<Bitmap>> _rowImages = new Dictionary<LinearLayout, List<Bitmap>>();

        public DefectQuestionAnswerFragment()
        {
            // Unlike the notes screen, the button is built in the constructor, so it exists before
            // InitialiseButtons adds it.
            _refreshButton = new Button("Refresh", Resource.Drawable.refresh, new EventHandler((sender, e) => { RequestRefresh(); }));
            _images = new List<Bitmap>();
        }

        protected override void InitialiseButtons()
        {
            base.InitialiseButtons();
            _buttonsViewModel.AddButton(_refreshButton);
        }

        protected override int ListViewItemResourceID => Resource.Layout.DefectAnswerItemLayout;

        /// <summary>
        /// Returns the view model's own list directly rather than a filtered copy.
        /// </summary>
        protected override IList<DefectQuestionAnswer> ListViewItems => _defectReportViewModel.SelectedDefectAnswers;

        protected override string Title => "DEFECT ANSWERS";

        protected override void InitialiseItemView(View view)
        {
        }

        protected override void UpdateItemViewValue(DefectQuestionAnswer item, View view)
        {
            var listItemTitle = view.FindViewById<TextView>(Resource.Id.listItemTitle);
            var listItemDetails = view.FindViewById<LinearLayout>(Resource.Id.listItemDetails);

            listItemTitle.Text = item.Question;
            // Previous child views are dropped, because the row may have been bound to another
            // answer.
            listItemDetails.RemoveAllViews();
            List<Bitmap> rowImages;
            // If a reused row previously showed two photos, both are removed from the
            // fragment-wide list, recycled, and the row list emptied before new photos are added.
            // A never-seen row gets a fresh list registered under its layout.
            if (_rowImages.TryGetValue(listItemDetails, out rowImages))
            {
                foreach (var img in rowImages) { _images.Remove(img); img.Recycle(); }
                rowImages.Clear();
            }
            else
            {
                rowImages = new List<Bitmap>();
                _rowImages[listItemDetails] = rowImages;
            }

            // A non-blank text answer takes precedence and its photos are not shown. With no text
            // and null or empty photos, the row shows only the question.
            if (!string.IsNullOrWhiteSpace(item.Answer))
            {
                var answer = new TextView(Activity);
                answer.Text = item.Answer;
                listItemDetails.AddView(answer);
            }
            else if (item.Photos != null)
            {
                if (item.Photos.Count > 0)
                {
                    foreach (var photo in item.Photos)
                    {
                        // A photo that throws while being turned into a view is skipped, and the
                        // remaining photos still load.
                        try
                        {
                            Bitmap bitmap = null;
                            // The helper returns the view to add and hands back the decoded bitmap
                            // through the ref argument.
                            listItemDetails.AddView(BaseActivity.GetPhotoPadImage(photo.Photo, ref bitmap));
                            // Only a bitmap actually produced is tracked, so later recycling never
                            // meets null.
                            if (bitmap != null)
                            { 
                                _images.Add(bitmap);
                                rowImages.Add(bitmap);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Answers are read-only here, so item clicks are ignored.
        /// </summary>
        protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
        }

        public override void OnPause()
        {
            _defectReportViewModel.PropertyChanged -= _defectReportViewModel_PropertyChanged;
            base.OnPause();
        }

        public override void OnResume()
        {
            base.OnResume();
            _defectReportViewModel.PropertyChanged += _defectReportViewModel_PropertyChanged;
        }

        public override void OnDestroy()
        {
            // Bitmaps are released before the base teardown, since no row will display them
            // afterwards.
            RecycleBitmaps();
            base.OnDestroy();
        }

        private void _defectReportViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Defects":
                case "SelectedDefect":
                    {
                        Activity.RunOnUiThread(() =>
                        {
                            // Recycling before rebuilding empties both trackers, so the new
                            // adapter's rows start with fresh bitmap lists.
                            RecycleBitmaps();
                            InitialiseAdapter();
                        });
                        break;
                    }
            }
        }

        private void RequestRefresh()
        {
            _defectReportViewModel.RefreshSelectedDefectAnswer();
        }

        private void RecycleBitmaps()
        {
            // Clearing the dictionary also discards the per-row lists, whose bitmaps were just
            // recycled through the fragment-wide list.
            foreach (var img in _images) { img.Recycle(); }
            _images.Clear();
            _rowImages.Clear();
        }
    }
}

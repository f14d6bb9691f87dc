/*
 * Shows the selected incident's question answers, each row holding the question and either its
 * text answer or its photos. UpdateItemViewValue fills the row's details layout and tracks every
 * decoded bitmap twice: in _images for bulk release and in _shownImages per details layout.
 * Because of this, a layout reused for another answer first recycles the bitmaps it showed.
 * RecycleBitmaps frees everything before the adapter is rebuilt for a new SelectedIncident and
 * again when the fragment is destroyed. The Refresh button asks the view model to reload the
 * selected incident's answers.
 */
using Android.Graphics;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using System.Collections.Generic;
using System;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Data.IncidentReport;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.IncidentReport
{
	public class IncidentQuestionAnswerFragment : GenericListFragment<IncidentQuestionAnswer>
	{
		private readonly IncidentReportViewModel _incidentReportViewModel = ServiceContainer.Resolve<IncidentReportViewModel>();
		private ButtonsViewModel.Button _refreshButton;
		private List<Bitmap> _images;
		private readonly Dictionary<LinearLayout, List<Bitmap>> _shownImages = new Dictionary<LinearLayout, List<Bitmap>>();
		public IncidentQuestionAnswerFragment()
		{
			_refreshButton = new ButtonsViewModel.Button("Refresh", Resource.Drawable.refresh, (object sender, EventArgs e) =>
			{
				RequestRefresh();
			}, null);
			_images = new List<Bitmap>();
		}

		protected override void InitialiseButtons()
		{
			base.InitialiseButtons();
			_buttonsViewModel.AddButton(_refreshButton);
		}
		protected override int ListViewItemResourceID
		{
			get { return Resource.Layout.DefectAnswerItemLayout; }
		}

		protected override IList<IncidentQuestionAnswer> ListViewItems
		{
			get { return _incidentReportViewModel.SelectedIncidentAnswers; }
		}

		protected override string Title
		{
			get { return "INCIDENT ANSWERS"; }
		}

		protected override void InitialiseItemView(View view)
		{
		}

		protected override void UpdateItemViewValue(IncidentQuestionAnswer item, View view)
		{
			var questionTitle = view.FindViewById<TextView>(Resource.Id.listItemTitle);
			var details = view.FindViewById<LinearLayout>(Resource.Id.listItemDetails);
			questionTitle.Text = item.Question;
			details.RemoveAllViews();
			List<Bitmap> shownImages;
			// A layout seen before still owns the bitmaps of its previous item. They are removed
			// from _images before being recycled here, so RecycleBitmaps does not recycle them a
			// second time.
			if (_shownImages.TryGetValue(details, out shownImages))
			{
				foreach (var shown in shownImages)
				{
					_images.Remove(shown);
					shown.Recycle();
				}
				shownImages.Clear();
			}
			else
			{
				shownImages = new List<Bitmap>();
				_shownImages[details] = shownImages;
			}
			// A non-blank text answer wins, and photos are shown only when the answer is blank and
			// at least one photo exists.
			if (!string.IsNullOrWhiteSpace(item.Answer))
			{
				TextView textView = new TextView(Activity);
				textView.Text = item.Answer;
				details.AddView(textView);
			}
			else if (item.Photos != null && item.Photos.Count > 0)
			{
				foreach (var photo in item.Photos)
				{
					try
					{
						Bitmap image = null;
#pragma warning disable CS0618 // Type or member is obsolete
						// GetPhotoPadImage returns the view to add and passes the decoded bitmap
						// out through image. A photo that throws is skipped, and the remaining
						// photos are still shown.
						details.AddView(BaseActivity.GetPhotoPadImage(photo.Photo, ref image));
#pragma warning restore CS0618 // Type or member is obsolete
						if (image != null)
						{
							_images.Add(image);
							shownImages.Add(image);
						}
					}
					catch { }
				}
			}
		}

		protected override void ListView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
		}

		public override void OnPause()
		{
			_incidentReportViewModel.PropertyChanged -= _defectReportViewModel_PropertyChanged;
			base.OnPause();
		}

		public override void OnResume()
		{
			base.OnResume();
			_incidentReportViewModel.PropertyChanged += _defectReportViewModel_PropertyChanged;
		}

		public override void OnDestroy()
		{
			RecycleBitmaps();
			base.OnDestroy();
		}

		private void _defectReportViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			string propertyName = e.PropertyName;
			if (propertyName == "SelectedIncident")
			{

				Activity.RunOnUiThread(() =>
				{
					RecycleBitmaps();
					InitialiseAdapter();
				});


			}
		}

		private void RequestRefresh()
		{
			_incidentReportViewModel.RefreshSelectedIncidentAnswer();
		}

		private void RecycleBitmaps()
		{
			foreach (var item in _images)
			{
				item.Recycle();
			}

			_images.Clear();
			_shownImages.Clear();
		}
	}
}

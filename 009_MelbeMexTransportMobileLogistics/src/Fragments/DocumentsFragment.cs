/*
 * Shows a searchable list of documents, either from the selected library or, when none is
 * selected, from every library merged and sorted, and opens a tapped document after downloading it
 * if needed. OnViewCreated wires up the search box and clear button, then builds the list on the
 * UI thread. Each change to the search text rebuilds the whole list through LoadDocumentList.
 * Tapping a row runs ProcessFile inside a progress dialog, which downloads the file when needed,
 * copies it to a fixed external path and starts a view intent for it. The view model's download
 * event turns the matching row from gray to white, finding the row by the file id kept in each
 * text view's Tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Lang;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Exception = System.Exception;
using IOFile = System.IO.File;
using IOPath = System.IO.Path;
using Resource = MelbeMex.Transport.Mobile.Logistics.Resource;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
	/// <summary>
	/// Lists out what documents to download or view
	/// </summary>
	public class DocumentsFragment : Fragment
	{
		private readonly DocumentsViewModel _documentsViewModel = ServiceContainer.Resolve<DocumentsViewModel>();
		private readonly LogisticsViewModel _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
	    /// <summary>
	    /// Set in OnAttach with an as-cast, so it is null when the host activity is not a
	    /// BaseActivity.
	    /// </summary>
	    private BaseActivity _activity;
	    /// <summary>
	    /// Text views of the rows now on screen, replaced on every LoadDocumentList;
	    /// DocumetsDownloadedEvent searches it by Tag to recolor one row.
	    /// </summary>
	    private List<TextView> _documentNames;
		private TextView _etSearch;
        private TextView _tvClearSearch;

		public override void OnAttach(Activity activity)
		{
			base.OnAttach(activity);
		    _activity = activity as BaseActivity;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate(Resource.Layout.SearchListFragmentLayout, container, false);
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);

            TextView tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
			_etSearch = View.FindViewById<TextView>(Resource.Id.etSearch);
            _tvClearSearch = View.FindViewById<TextView>(Resource.Id.tvClearSearch);

		    // With no library selected the list merges every library, so the title shows "All".
		    string libraryName = _documentsViewModel.SelectedDocumentLibrary != null ? _documentsViewModel.SelectedDocumentLibrary.LibraryName : "All";

            tvTitle.Text = "DOCUMENTS  (" + libraryName + ")";

            // If the search box already holds text, the clear button is shown to match;
            // Search_TextChanged keeps it in step after this.
            if (_etSearch.Text != string.Empty)
            {
                _tvClearSearch.Visibility = ViewStates.Visible;
            }

		    _etSearch.TextChanged += Search_TextChanged;
            _tvClearSearch.Click += ClearSearch_Click;

		    _activity.RunOnUiThread(() =>
		    {
                _activity.SetTitleTypeface(tvTitle);
                _activity.SetGeneralTypeface(_etSearch);
                _activity.SetGeneralTypeface(_tvClearSearch);
                LoadDocumentList();
            });

			// Removing before adding keeps a single subscription if OnViewCreated runs again on
			// this instance; OnDestroy removes it.
			_documentsViewModel.OnDocumentDownloaded -= DocumetsDownloadedEvent;
			_documentsViewModel.OnDocumentDownloaded += DocumetsDownloadedEvent;
		}

        public override void OnResume()
        {
            base.OnResume();

            ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;
        }

        public override void OnPause()
        {
            base.OnPause();
        
            ((BaseActivity) Activity).HideKeyboard(_etSearch);
        }

        public override void OnDestroy()
		{
			base.OnDestroy();
			_documentsViewModel.OnDocumentDownloaded -= DocumetsDownloadedEvent;
		}

		private void LoadDocumentList()
		{
			LinearLayout layList = View.FindViewById<LinearLayout>(Resource.Id.layList);
			// Old rows are cleared first, so the rebuild after each search keystroke does not
			// append duplicates.
			layList.RemoveAllViews();

			_documentNames = new List<TextView>();

			List<ManifestFile> manifestFiles = null;

			if (_documentsViewModel.SelectedDocumentLibrary != null)
			{
				// A selected library's list is used in its own order; only the merged list is
				// sorted, by ManifestFile's default ordering.
				manifestFiles = _documentsViewModel.SelectedDocumentLibrary.Documents;
			}
			else
			{
				manifestFiles = new List<ManifestFile>();

				// Gather all manifest documents together
				foreach (DocumentLibrary library in _documentsViewModel.DocumentLibraries)
				{
					manifestFiles.AddRange(library.Documents);
				}

				manifestFiles.Sort();
			}

			// Filter as needed
		    manifestFiles = manifestFiles.Where(d =>
		    {
		        return d.DisplayName.ToLower().Contains(_etSearch.Text.ToLower());
		    }).ToList();

			foreach (ManifestFile manifestFile in manifestFiles)
			{
				RelativeLayout layParent = new RelativeLayout(_activity);
				// Each row is a RelativeLayout of ListItemHeight followed by a Space of
				// ListSpacerHeight.
				layList.AddView(layParent, LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);

				layList.AddView(new Space(_activity), LinearLayout.LayoutParams.MatchParent, _activity.ViewModelMain.ListSpacerHeight);

				View viewItem = LayoutInflater.From(_activity).Inflate(Resource.Layout.ListItemLayout, layParent);

				ImageView ivLogo = viewItem.FindViewById<ImageView>(Resource.Id.ivLogo);
				TextView tvText = viewItem.FindViewById<TextView>(Resource.Id.tvText);

				_documentNames.Add(tvText);

				tvText.Text = manifestFile.DisplayName;
				// The file id goes in Tag so DocumetsDownloadedEvent can find this row; it reads
				// it back with an (int) cast.
				tvText.Tag = manifestFile.FileId;

				ivLogo.SetImageResource(Resource.Drawable.document);
				_activity.SetGeneralTypeface(tvText);

				// Files not yet downloaded are drawn gray until the download event turns them
				// white.
				if (!manifestFile.Downloaded)
				{
					tvText.SetTextColor(Color.Gray);
				}

				// The handler captures this iteration's manifestFile, so each row opens its own
				// file.
				layParent.Click += (sender, e) => { ProcessFile(manifestFile); };
			}
		}

		private void ProcessFile(ManifestFile manifestFile)
		{
			try
			{
			    ((BaseActivity) Activity).HideKeyboard(_etSearch);

				// The Downloaded flag is checked again after ProcessDownload, so a successful
				// download opens the file at once and a failed one shows the error message.
				_activity.Progress("Downloading / Opening", "Please wait...", true,
					(sender1, e1, a) =>
					{
						if (!manifestFile.Downloaded)
						{
							_documentsViewModel.ProcessDownload(manifestFile);
						}

						if (manifestFile.Downloaded)
						{
							OpenFileForView(manifestFile.FilePath);
						}

						if (!manifestFile.Downloaded)
						{
							_activity.Message("ERROR", "Cannot download document");
						}
					});
			}
			catch (Exception)
			{
				_activity.Message("ERROR", "Cannot open the file");
			}
		}

		private void OpenFileForView(string filePath)
		{
			// CopyToExternal returns null on any failure; then nothing is started and no message
			// is shown.
			Intent intent = CopyToExternal(filePath);

			if (intent != null)
			{
				StartActivity(intent);
			}
		}

		private Intent CopyToExternal(string filePath)
		{
			try
			{
				// The file is copied into a "Swift" folder under external storage, created if
				// missing, always under the name Document.pdf, so each open overwrites the last
				// copy.
				string localCopyFilename = IOPath.Combine(Android.OS.Environment.ExternalStorageDirectory.Path, "Swift");

				if (!Directory.Exists(localCopyFilename))
				{
					Directory.CreateDirectory(localCopyFilename);
				}

				localCopyFilename = IOPath.Combine(localCopyFilename, "Document.pdf");

				IOFile.Copy(filePath, localCopyFilename, true);

                var intent = new Intent(
                    Intent.ActionView);

                // A file URI with the PDF MIME type lets a PDF viewer handle the copy.
                intent.SetDataAndType(
                    Android.Net.Uri.FromFile(new Java.IO.File(localCopyFilename)),
                    "application/pdf");

			    // On this hardware type a profile override can fix the viewer package; an empty or
			    // whitespace value leaves the choice to the system.
			    if (ServiceContainer.Hardware == HardwareType.XamarinDevice)
			    {
			        string packageName = _logisticsViewModel.Logistics.CurrentProfile.GetOverrideString("DocumentViewerPackageName", string.Empty);

			        if (!string.IsNullOrWhiteSpace(packageName))
			        {
			            intent.SetPackage(packageName);
			        }
			    }

                return intent;
			}
			catch
			{
				return null;
			}
		}

		private void DocumetsDownloadedEvent(ManifestFile manifestFile)
		{
			_activity.RunOnUiThread(() =>
			{
				try
				{
					// If the downloaded file is not in the current filtered list, First throws and
					// the empty catch ignores it.
					_documentNames.First((tv) => { return (int)tv.Tag == manifestFile.FileId; }).SetTextColor(Color.White);
				}
				catch { }
			});
		}

        private void ClearSearch_Click(object sender, EventArgs e)
        {
            // Clearing the text raises TextChanged, which hides this button and reloads the full
            // list.
            _etSearch.Text = string.Empty;
        }

        private void Search_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            if (_etSearch.Text == string.Empty)
            {
                _tvClearSearch.Visibility = ViewStates.Invisible;
            }
            else
            {
                _tvClearSearch.Visibility = ViewStates.Visible;
            }

            LoadDocumentList();
        }
    }
}

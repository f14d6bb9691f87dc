/*
 * Lists the document libraries from the documents view model as tappable rows. Tapping a row
 * stores that library as the selection and opens DocumentsFragment. The Search button opens the
 * same fragment with no library selected. The list is built when the view is created and rebuilt
 * on each OnLibrariesLoaded event, which is handled only between OnResume and OnPause.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    #region Using Directives

    using global::Android.App;
    using global::Android.Views;
    using global::Android.Widget;
    using log4net;
    using System;
    using ViewModels;
    using Data;
    using Utilities;
    using Activities;

    #endregion

    public class LibrariesFragment : Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(LibrariesFragment));
        private readonly DocumentsViewModel _documentsViewModel = ServiceContainer.Resolve<DocumentsViewModel>();
        /// <summary>
        /// Static, so every instance of this fragment shares the one resolved button view model.
        /// </summary>
        private static readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        BaseActivity _activity;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, global::Android.OS.Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.ListFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, global::Android.OS.Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            TextView tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            tvTitle.Text = "LIBRARIES";

            // The title typeface and the first list build run on the UI thread.
            _activity.RunOnUiThread(() =>
            {
                _activity.SetTitleTypeface(tvTitle);
                LoadLibraryList();
            });
        }

        public override void OnResume()
        {
            base.OnResume();

            // Subscribing here and unsubscribing in OnPause means libraries that load while the
            // screen is hidden do not trigger a rebuild.
            _documentsViewModel.OnLibrariesLoaded += LibrariesLoadedEvent;

            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton("Search", Resource.Drawable.documents, Search_Click);
            });
        }

        public override void OnPause()
        {
            base.OnPause();

            _documentsViewModel.OnLibrariesLoaded -= LibrariesLoadedEvent;
        }

        private void LibrarySelected(DocumentLibrary library)
        {
            // DocumentsFragment finds the chosen library through this view model property.
            _documentsViewModel.SelectedDocumentLibrary = library;
            _activity.ReplaceContentFragment(new DocumentsFragment(), "Documents");
        }

        private void LoadLibraryList()
        {
            try
            {
                LinearLayout layList = View.FindViewById<LinearLayout>(Resource.Id.layList);
                // Rows are cleared first, so each rebuild replaces the list instead of appending
                // to it.
                layList.RemoveAllViews();

                foreach (var library in _documentsViewModel.DocumentLibraries)
                {
                    // Each library adds a row and then a spacer, both sized from the main view
                    // model.
                    RelativeLayout layItem = new RelativeLayout(_activity);
                    layList.AddView(layItem, ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight);
                    layList.AddView(new Space(_activity), ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListSpacerHeight);

                    var item = LayoutInflater.From(_activity).Inflate(Resource.Layout.ListItemLayout, layItem);

                    var ivLogo = item.FindViewById<ImageView>(Resource.Id.ivLogo);
                    var tvText = item.FindViewById<TextView>(Resource.Id.tvText);

                    ivLogo.SetImageResource(Resource.Drawable.documents);
                    tvText.Text = library.LibraryName;
                    _activity.SetGeneralTypeface(tvText);

                    // library is scoped to this iteration, so each row opens its own library.
                    layItem.Click += (sender, e) => LibrarySelected(library);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building the rows shows a generic error to the user, and the
                // exception text is only logged.
                _activity.Message("ERROR", "Error loading the library", null);
                _log.Debug("LibrariesFragment LoadLibraryList: " + ex.Message);
            }
        }

        private void LibrariesLoadedEvent()
        {
            // The loaded event may come from a background thread, so the rebuild is posted to the
            // UI thread.
            _activity.RunOnUiThread(() =>
            {
                LoadLibraryList();
            });
        }

        private void Search_Click(object sender, EventArgs e)
        {
            // A null selection tells DocumentsFragment that no library is chosen, and the Search
            // button relies on that to open documents without one.
            _documentsViewModel.SelectedDocumentLibrary = null;
            _activity.ReplaceContentFragment(new DocumentsFragment(), "Documents");
        }
    }
}

/*
 * Base screen for one leg of the selected job. It inflates a shared layout, holds the toolbar
 * buttons, and lays out detail rows, mass, assets, questions and photos, which subclasses choose
 * through InitialiseFragment and UpdateGui. Each resume subscribes to the jobs and questions view
 * models, rebuilds the buttons, then calls InitialiseFragment and UpdateGui in that order; a pause
 * unsubscribes. A photo round trip starts in AddPhotoClick, which asks a camera app to write a
 * fixed file, and ends in OnActivityResult, which reads that file back into the selected job and
 * rebuilds the screen. Every bitmap decoded for display is kept in _images so RecycleBitmaps can
 * free it before a rebuild and on destroy.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using Java.IO;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Jobs
{
    public abstract class LegDetailsFragment : Fragment
	{
        private readonly ILog _log = LogManager.GetLogger(typeof(LegDetailsFragment));

		/// <summary>
		/// AddQuestions resolves this the first time a leg has questions, and it stays null for
		/// legs without them. That is why the resume and pause handlers test it before touching its
		/// event.
		/// </summary>
		protected QuestionsViewModel _questionsViewModel;
		protected readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
		protected readonly JobsViewModel _jobsViewModel = ServiceContainer.Resolve<JobsViewModel>();
	    /// <summary>
	    /// Set in OnAttach, which Android runs before the view callbacks that use it; it is null if
	    /// the host activity is not a BaseActivity.
	    /// </summary>
	    protected BaseActivity _activity;
		
		protected TextView _tvTitle;
		protected TableLayout _table;
        protected LinearLayout _photoTable;

        /// <summary>
        /// These toolbar buttons are built once per view in OnViewCreated and reused, so add and
        /// remove calls on the buttons view model refer to the same instances.
        /// </summary>
        protected ButtonsViewModel.Button _addPhotoButton;
        protected ButtonsViewModel.Button _mapButton;
        protected ButtonsViewModel.Button _callButton;
        protected ButtonsViewModel.Button _actionButton;
	    /// <summary>
	    /// Bitmaps owned by this fragment; anything decoded for display is added here so
	    /// RecycleBitmaps can free it.
	    /// </summary>
	    protected List<Bitmap> _images;
	    


        public LegDetailsFragment()
        {
            _images = new List<Bitmap>();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.LegDetailsFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _tvTitle = View.FindViewById<TextView>(Resource.Id.tvTitle);
            _table = Activity.FindViewById<TableLayout>(Resource.Id.legDetailsTable);
            _photoTable = Activity.FindViewById<LinearLayout>(Resource.Id.legDetailsPhotoTable);
            
            // Add Photo and Action wrap their handlers in lambdas because those handlers ignore
            // the event arguments; what Action does is left to each subclass through ActionClick.
            _addPhotoButton = new ButtonsViewModel.Button("Add Photo", Resource.Drawable.camera, (sender, e) => AddPhotoClick());
	        _actionButton = new ButtonsViewModel.Button("Action", Resource.Drawable.refresh, (sender, args) => ActionClick());
            _mapButton = new ButtonsViewModel.Button("Map", Resource.Drawable.map, MapButton_Click);
            _callButton = new ButtonsViewModel.Button("Call", Resource.Drawable.phone2, CallButton_Click);

			_activity.RunOnUiThread(() => _activity.SetTitleTypeface(_tvTitle));
        }

        public override void OnResume()
        {
            base.OnResume();
            _log.Debug("LegDetailsFragment OnResume");

            _jobsViewModel.PropertyChanged += JobsViewModelOnPropertyChanged;

            if (_questionsViewModel != null)
            {
                _questionsViewModel.PropertyChanged += QuestionsViewModelPropertyChanged;
            }

            if (_jobsViewModel.SelectedJob == null)
            {
                // With no selected job there is nothing to show, so the back stack is unwound to
                // the entry named Jobs instead of the screen being built.
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
            else
            {
                // Buttons come first so InitialiseFragment and UpdateGui can adjust them
                // afterwards, for example UpdateActionText relabelling or removing the action
                // button, or HidePhotoPanel removing Add Photo.
                CreateButtons();
                InitialiseFragment();
                UpdateGui();
            }

            var layLegDetails = View.FindViewById<LinearLayout>(Resource.Id.layLegDetails);
            _activity.RunOnUiThread(()=> _activity.SetTypefaceToSettings(layLegDetails));
        }

        public override void OnPause()
        {
            _log.Debug("LegDetailsFragment OnPause");
            base.OnPause();
            // Removing the handlers balances the subscriptions made in OnResume, so a paused
            // fragment no longer reacts to view model changes.
            _jobsViewModel.PropertyChanged -= JobsViewModelOnPropertyChanged;

            if (_questionsViewModel != null)
            {
                _questionsViewModel.PropertyChanged -= QuestionsViewModelPropertyChanged;
            }
        }

        
        public override void OnAttach(Activity activity)
        {
            _log.Debug("LegDetailsFragment OnAttach");
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            // -1 is Android's RESULT_OK; a cancelled capture leaves the job unchanged.
            if ((int)resultCode == -1)
            {
                // Request code 25 is the one AddPhotoClick uses for the camera intent, and the
                // path rebuilt here must match the file that method asked the camera to write.
                if (requestCode == 25)
                {
                    var folder = new File(new File(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures), ServiceContainer.AppName), "JobImage.jpg");
                    var filePath = folder.AbsolutePath;
                    var imageBytes = filePath.GetBytesFromImage(32000);
                    _jobsViewModel.SelectedJob.AddPhotoImage(_jobsViewModel.SelectedLeg.LegId, imageBytes);
                   
		            // The leg's photo list has changed, so buttons, fragment content and the photo
		            // panel are rebuilt in the same order as in OnResume.
		            CreateButtons();
                    InitialiseFragment();
                    UpdateGui();
                }
            }

            base.OnActivityResult(requestCode, resultCode, data);
        }

        public override void OnDestroy()
        {
            // Frees every tracked bitmap when the fragment is destroyed.
            RecycleBitmaps();
            base.OnDestroy();
        }

	    protected abstract void ActionClick();
	    protected abstract void InitialiseFragment();

	    /// <summary>
	    /// Reacts to named change notifications and marshals view updates with RunOnUiThread. A
	    /// SelectedLeg change to null is ignored. A deleted or reloaded job sends the user back to
	    /// the Jobs entry.
	    /// </summary>
	    protected virtual void JobsViewModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName == "SelectedLeg")
            {
                if (_jobsViewModel.SelectedLeg != null)
                {
                    Activity.RunOnUiThread(UpdateGui);
                }
            }
            else if (propertyChangedEventArgs.PropertyName == "JobDeleted")
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
            else if (propertyChangedEventArgs.PropertyName == "SelectedLegStatusChanged")
            {
                _activity.RunOnUiThread(UpdateActionText);
            }
            else if (propertyChangedEventArgs.PropertyName == "JobReloaded")
            {
                FragmentManager.PopBackStack("Jobs", PopBackStackFlags.None);
            }
        }

        /// <summary>
        /// When the questions model moves to a new question, plain questions open in a
        /// QuestionFragment. Signature questions start SignatureActivity through the activity, so
        /// that result goes to the activity rather than to OnActivityResult here.
        /// </summary>
        void QuestionsViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("QuestionChanged"))
            {
                if (_questionsViewModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Question)
                {
                    _activity.ReplaceContentFragment(new QuestionFragment(), "Question");
                }
                else if (_questionsViewModel.CurrentQuestionAnswered.TagType == QuestionTag.TagTypes.Signature)
                {
                    var intent = new Intent(Activity, typeof(SignatureActivity));
                    Activity.StartActivityForResult(intent, 0);
                }
            }
        }

        /// <summary>
        /// The base version only releases previously decoded bitmaps. Overrides that rebuild photos
        /// should run it before AddPhotos, since AddPhotos appends fresh bitmaps to the same list.
        /// </summary>
        protected virtual void UpdateGui()
	    {
            RecycleBitmaps();
        }

	    /// <summary>
	    /// Maps the selected leg's status to its next step: Unknown or Created gives Arrive,
	    /// Confirmed gives Start, Commenced gives Complete. Any other status leaves title null, and
	    /// the action button is removed from the toolbar.
	    /// </summary>
	    protected virtual void UpdateActionText()
	    {
            string title = null;
            int resourceId = -1;
	        switch (_jobsViewModel.SelectedLeg.Status)
	        {
                case LegStatus.Unknown:
                case LegStatus.Created:
	                title = "Arrive";
                    resourceId = Resource.Drawable.arrived_at_job;
	                break;
                case LegStatus.Confirmed:
	                title = "Start";
	                resourceId = Resource.Drawable.job_en_route;
	                break;
                case LegStatus.Commenced:
	                title = "Complete";
	                resourceId = Resource.Drawable.completed_job;
	                break;
	        }

            if (title != null)
            {
                _actionButton.Text = title;
                _actionButton.Image = resourceId;
                _buttonsViewModel.AddButton(_actionButton);
            }
            else
            {
                _buttonsViewModel.RemoveButton(_actionButton);
            }
        }

	    /// <summary>
	    /// Appends a two-column label and value row to the details table; the right margin on the
	    /// label keeps the columns apart.
	    /// </summary>
	    protected void AddTableRow(string label, string value)
	    {
	        var row = new TableRow(_activity);

	        var tvLabel = new TextView(_activity);
	        tvLabel.Text = label;
	        TableRow.LayoutParams llp = new TableRow.LayoutParams();
	        llp.RightMargin = 10; 
	        tvLabel.LayoutParameters = llp; 
            row.AddView(tvLabel);

            var tvValue = new TextView(_activity);
	        tvValue.Text = value;
	        row.AddView(tvValue);

            _table.AddView(row);
        }

        /// <summary>
        /// Does nothing unless the leg has both a question action and its completed-answers record.
        /// The questions view model is resolved and subscribed only once, then primed with the list
        /// from GetListNoDownload and the existing answers. If no list is found, the question area
        /// stays empty.
        /// </summary>
        protected void AddQuestions(QuestionAction questionsAction, QuestionCompletedAction questionsCompletedAction, bool questionsReadonly = false)
        {
            if (questionsAction != null && questionsCompletedAction != null)
            {
                if (_questionsViewModel == null)
                {
                    _questionsViewModel = ServiceContainer.Resolve<QuestionsViewModel>();
                    _questionsViewModel.PropertyChanged += QuestionsViewModelPropertyChanged;
                }

				var list = _questionsViewModel.ListModel.GetListNoDownload(questionsAction.QuestionListId) as GenericProtocol.Logistics.Lists.QuestionList;
                if (list != null)
                {
                    _questionsViewModel.InitialiseNewQuestions(list, questionsCompletedAction.AnsweredQuestions, true, false);
                    _questionsViewModel.ReadOnly = questionsReadonly;

                    // The QuestionsFragment is added only once, tagged LegDetails, so repeated
                    // resumes reuse it. CommitAllowingStateLoss lets the commit go through even
                    // after the fragment state has been saved.
                    if (ChildFragmentManager. FindFragmentByTag("LegDetails") == null)
                    {
                        var transaction = ChildFragmentManager.BeginTransaction();
                        transaction.Replace(Resource.Id.legDetailsQuestionContent, new QuestionsFragment(), "LegDetails");
                        transaction.CommitAllowingStateLoss();
                    }
                }
            }
        }

	    /// <summary>
	    /// For legs that take no photos: hides the panel and drops the Add Photo button that
	    /// CreateButtons always adds.
	    /// </summary>
	    protected void HidePhotoPanel()
	    {
	        _photoTable.Visibility = ViewStates.Gone;
            _buttonsViewModel.RemoveButton(_addPhotoButton);
	    }

	    /// <summary>
	    /// Rebuilds the photo panel from scratch for the selected leg. Each photo is decoded to a
	    /// sampled bitmap at a requested 100 by 100, tracked in _images and numbered from 1, so
	    /// three photos show as Photo 1, Photo 2 and Photo 3. In editable mode each entry gets a
	    /// delete icon whose handler removes that photo from the job and calls UpdateGui to redraw.
	    /// </summary>
	    protected void AddPhotos(bool editable)
        {
            _photoTable.Visibility = ViewStates.Visible;
            _photoTable.RemoveAllViews();
            
            if (editable)
            {
                _buttonsViewModel.AddButton(_addPhotoButton);
            }
            else
            {
                _buttonsViewModel.RemoveButton(_addPhotoButton);
            }

            var images = _jobsViewModel.SelectedJob.GetPhotosForLeg(_jobsViewModel.SelectedLeg.LegId);
            var i = 1;
            foreach (PhotoImage image in images)
            {
                var imageView = new ImageView(_activity);
                imageView.Tag = new Holder<PhotoImage>(image);
                var decodedBitmap = image.Image.DecodeSampledBitmapFromBytes(100, 100);
                _images.Add(decodedBitmap);
                imageView.SetImageBitmap(decodedBitmap);

                if (editable)
                {
                    _activity.AddQuestion(_photoTable, null, String.Format("Photo {0}", i), imageView, true, Resource.Drawable.delete, new Holder<PhotoImage>(image), (obj, e) =>
                    {
                        _jobsViewModel.SelectedJob.DeletePhotoImage(_jobsViewModel.SelectedLeg.LegId, ((Holder<PhotoImage>)obj).Value);
                        UpdateGui();
                    }, true);
                }
                else
                {
                    _activity.AddQuestion(_photoTable, null, String.Format("Photo {0}", i), imageView, true, 0, null, null, true);
                }
                i++;
            }
        }

        /// <summary>
        /// Adds a Mass row only on hardware reported as ZebraTC70Mass, showing the current mass
        /// text. With showEdit, a 50 by 50 icon starts a mass declaration for the leg and opens
        /// mass management. Both the decoded resource and its scaled copy are tracked so both get
        /// recycled.
        /// </summary>
        protected void AddMass(bool showEdit)
        {
            if (ServiceContainer.Hardware == HardwareType.ZebraTC70Mass)
            {
                var row = new TableRow(_activity);
                var lbl = new TextView(_activity);
                lbl.Text = "Mass";
                row.AddView(lbl);

                var value = new TextView(_activity);
                value.Text = _jobsViewModel.CurrentMass;
                row.AddView(value);

                if (showEdit)
                {
                    var massImage = new ImageView(_activity);
                    var tmpBitmap = BitmapFactory.DecodeResource(_activity.Resources, Resource.Drawable.mass);
                    var bitmap = Bitmap.CreateScaledBitmap(tmpBitmap, 50, 50, true);
                    _images.Add(tmpBitmap);
                    _images.Add(bitmap);
                    massImage.SetImageBitmap(bitmap);
                    massImage.Click += (sender, e) =>
                    {
                        _jobsViewModel.StartMassDecForLeg();
                        _activity.ReplaceContentFragment(new MassManagementFragment(), "Mass");
                    };
                    row.AddView(massImage);
                }
                _table.AddView(row);
            }
        }

	    /// <summary>
	    /// Adds an Assets row only when the job needs assets; its button prepares the leg assets
	    /// view model before opening LegAssetsFragment.
	    /// </summary>
	    protected void AddAssetsButton()
	    {
            if (_jobsViewModel.AssetsRequired)
            {
                var row = new TableRow(_activity);
                var bt1 = new TextView(_activity);
                bt1.Text = "Assets";
                row.AddView(bt1);

                var button = new Button(_activity);
                button.Text = "Press for Details";
                button.Click += delegate
                {
                    ServiceContainer.Resolve<LegAssetsViewModel>().InititialiseAssets();
                    _activity.ReplaceContentFragment(new LegAssetsFragment(), "LegAssets");
                };
                row.AddView(button);
                _table.AddView(row);
            }
        }

	    /// <summary>
	    /// Returns true when assets are not required or are complete for the current leg. Otherwise
	    /// it shows a message, reinitialises the assets with errors marked, opens the assets screen
	    /// and returns false so the caller stops.
	    /// </summary>
	    protected bool ValidateAssets()
	    {
	        if (_jobsViewModel.AssetsRequired)
	        {
                var assetViewModel= ServiceContainer.Resolve<LegAssetsViewModel>();

                if (!assetViewModel.AssetsCompleteForCurrentLeg())
                {
                    _activity.Message("", "Please complete the Asset actions");
                    assetViewModel.InititialiseAssetsAndShowErrors();
                    _activity.ReplaceContentFragment(new LegAssetsFragment(), "LegAssets");
                    return false;
                }
            }
            return true;
        }

        private void MapButton_Click(object sender, EventArgs e)
        {
            var location = _jobsViewModel.SelectedLeg.Location;
            _activity.StartNavigation(location.Latitude, location.Longitude, location.Address);
        }

        /// <summary>
        /// First step of photo capture: ensures the app's folder under the public Pictures
        /// directory exists, then asks a camera app to write to JobImage.jpg there. Every capture
        /// reuses that one file, and OnActivityResult reads it back under request code 25.
        /// </summary>
        private void AddPhotoClick()
        {
	        if (_activity.IsThereAnAppToTakePictures())
	        {
	            var folder = new File(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures), ServiceContainer.AppName);

	            if (!folder.Exists())
	            {
	                folder.Mkdirs();
	            }

	            var photoIntent = new Intent(MediaStore.ActionImageCapture);

	            var file = new File(folder, "JobImage.jpg");
	            photoIntent.PutExtra(MediaStore.ExtraOutput, Android.Net.Uri.FromFile(file));

	            StartActivityForResult(photoIntent, 25);
	        }
	        else
	        {
	            _activity.Message("NO PHOTO APP", "This phone doesn't have an app to take photos");
	        }
	    }

        /// <summary>
        /// Rebuilds the toolbar inside RefreshUI in this order: the action button, Map only when
        /// latitude and longitude are both nonzero, Call only when there is a phone number, then
        /// Add Photo. A location at latitude 0 or longitude 0 therefore gets no Map button.
        /// </summary>
        private void CreateButtons()
        {
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton(_actionButton);
                if (_jobsViewModel.SelectedLeg.Location.Latitude != 0 && _jobsViewModel.SelectedLeg.Location.Longitude != 0)
                {
                    _buttonsViewModel.AddButton(_mapButton);
                }
                if (!string.IsNullOrEmpty(_jobsViewModel.SelectedLeg.Location.PhoneNumber))
                {
                    _buttonsViewModel.AddButton(_callButton);
                }
                _buttonsViewModel.AddButton(_addPhotoButton);
            });
        }

        /// <summary>
        /// On ZebraTC70 hardware the number is dialled directly with ACTION_CALL. Otherwise it goes
        /// to the in-app phone screen if the current profile enables the Phone app, and if not, a
        /// message is shown.
        /// </summary>
        void CallButton_Click(object sender, EventArgs e)
        {
            if (ServiceContainer.Hardware == HardwareType.ZebraTC70)
            {
                var callIntent = new Intent(Intent.ActionCall);
                callIntent.SetData(Android.Net.Uri.Parse(String.Format("tel:{0}", _jobsViewModel.SelectedLeg.Location.PhoneNumber)));
                _activity.StartActivity(callIntent);
            }
            else if (ServiceContainer.Resolve<LogisticsViewModel>().Logistics.CurrentProfile.IsAppEnabled(AppNames.Phone))
		    {
                var model = ServiceContainer.Resolve<PhoneViewModel>();
                model.PhoneNumber = new GenericProtocol.Logistics.Lists.PhoneItem
                {
                    PhoneNumber = _jobsViewModel.SelectedLeg.Location.PhoneNumber,
                    Name = string.Empty
                };
                _activity.ReplaceContentFragment(new PhoneFragment(), "Phone");
            }
            else
            {
                _activity.Message("Phone", "No Phone App enabled");
            }
        }

        /// <summary>
        /// Recycles each tracked bitmap and then empties the list, so a later call does not touch
        /// the same bitmaps again.
        /// </summary>
        private void RecycleBitmaps()
        {
            foreach (var bitmap in _images)
            {
                bitmap.Recycle();
            }

            _images.Clear();
        }
    }
}

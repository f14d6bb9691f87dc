/*
 * Collects one or more photo answers for the current question, showing a take-photo prompt row or
 * a thumbnail row for each answer. Tapping a row sends the camera app to write a fixed file under
 * the public Pictures folder. OnActivityResult reads that file back into the answer chosen by
 * CurrentPhotoBeingTaken and the row count. UpdateUi rebuilds all rows from MultiAnswers and frees
 * the earlier thumbnails each time. An "AddButtonPressed" notification appends an empty answer and
 * opens the camera for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Java.IO;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using Environment = Android.OS.Environment;
using ServiceContainer = MelbeMex.Transport.Mobile.Logistics.Utilities.ServiceContainer;
using Uri = Android.Net.Uri;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class QuestionPhotoFragment : Fragment
    {
        readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel>();
        BaseActivity _activity;
        LinearLayout _topLayout;
        /// <summary>
        /// The number of rows drawn by the last UpdateUi. Each row's index tag is taken from it
        /// before it is incremented. It is compared with the answer count to see whether only the
        /// empty prompt row is shown.
        /// </summary>
        int _photoCount;
        /// <summary>
        /// The delete control hidden when exactly one answer exists. The add handler makes it
        /// visible again once a second answer is added.
        /// </summary>
        LinearLayout _deleteViewHidden;

        /// <summary>
        /// Thumbnails decoded for the current rows, kept so they can be recycled on rebuild and on
        /// destroy.
        /// </summary>
        readonly List<Bitmap> _images;  

        public QuestionPhotoFragment()
        {
            _images = new List<Bitmap>();
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.QuestionMultiFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _topLayout = View.FindViewById<LinearLayout>(Resource.Id.questionsAnchor);
            UpdateUi();
        }

        public override void OnResume()
        {
            base.OnResume();
            _viewModel.PropertyChanged += _viewModel_PropertyChanged;
        }

        public override void OnPause()
        {
            base.OnPause();
            _viewModel.PropertyChanged -= _viewModel_PropertyChanged;
        }

        public override void OnDestroy()
        {
            RecycleBitmaps();
            base.OnDestroy();
        }

        public override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            // Request code 26 must match the one passed to StartActivityForResult in
            // TakePhotoClick. The file path must match the one given to the camera there.
            if (resultCode == Result.Ok && requestCode == 26)
            {
                var imageBytes = AndroidExtensions.GetBytesFromImage(new File(new File(Environment.GetExternalStoragePublicDirectory(Environment.DirectoryPictures), ServiceContainer.AppName), "QuestionImage.jpg").AbsolutePath, 32000);
                Answer answer = null;

                // The counts differ when no answers exist and only the prompt row was drawn: count
                // 0 against one row. Then index 0 inserts a new empty answer at the start to hold
                // the photo. When every answer has its own row, the tapped row index selects the
                // answer directly.
                if (_viewModel.CurrentQuestionAnswered.MultiAnswers.Count != _photoCount)
                {
                    if (_viewModel.CurrentPhotoBeingTaken == 0)
                    {
                        answer = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, "");
                        _viewModel.CurrentQuestionAnswered.InsertMultiAnswerAtStart(answer);
                    }
                    else
                    {
                        answer = _viewModel.CurrentQuestionAnswered.MultiAnswers[_viewModel.CurrentPhotoBeingTaken - 1];
                    }
                }
                else
                {
                    answer = _viewModel.CurrentQuestionAnswered.MultiAnswers[_viewModel.CurrentPhotoBeingTaken];
                }
                answer.Photo = imageBytes;
                
                UpdateUi();
            }
            base.OnActivityResult(requestCode, resultCode, data);
        }

        private void TakePhotoClick(int index)
        {
            if (AndroidExtensions.IsThereAnAppToTakePictures(Activity))
            {
                var dir = new File(Environment.GetExternalStoragePublicDirectory(Environment.DirectoryPictures), ServiceContainer.AppName);
                if (!dir.Exists())  dir.Mkdirs();
                // The index is stored in the view model because the result arrives later, in
                // OnActivityResult.
                _viewModel.CurrentPhotoBeingTaken = index;
                var intent = new Intent(MediaStore.ActionImageCapture);
                var file = new File(dir,"QuestionImage.jpg");
                intent.PutExtra(MediaStore.ExtraOutput, Uri.FromFile(file));
                StartActivityForResult(intent, 26);
            }
            else
            {
                _activity.Message("NO PHOTO APP", "This phone doesn't have an app to take photos");
            }
        }

        private void _viewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AddButtonPressed")
            {
                var answer = new Answer(_viewModel.CurrentQuestionAnswered.Question.ItemId, "");
                _viewModel.CurrentQuestionAnswered.AddMultiAnswer(answer);
                if (_deleteViewHidden != null)
                {
                    _deleteViewHidden.Visibility = ViewStates.Visible;
                }
                // All rows are rebuilt, including the new prompt row, so old thumbnails are
                // freed together with the rows that showed them.
                UpdateUi();
                // Take a case with two answers. Adding one gives three, UpdateUi draws three rows
                // and sets _photoCount to 3, and index 2 opens the camera for the last row. On
                // return the count 3 equals _photoCount 3, so MultiAnswers[2] gets the photo.
                TakePhotoClick(_photoCount -1);
            }
        }

        private void UpdateUi()
        {
            RecycleBitmaps();
            _topLayout.RemoveAllViews();
            _photoCount = 0;
            if (_viewModel.CurrentQuestionAnswered != null)
            {
                var answers = _viewModel.CurrentQuestionAnswered.MultiAnswers;
                // With no answers, a single prompt row is drawn so there is something to tap.
                if (answers.Count == 0)
                {
                    AddPhotoControl(null, true);
                }
                else
                {
                    // With exactly one answer, its delete control is hidden.
                    bool hide = answers.Count == 1;
                    foreach (var answer in answers)
                    {
                        AddPhotoControl(answer, hide);
                    }
                }
            }
        }

        private void AddPhotoControl(Answer answer, bool hideDelete)
        {
            if (answer == null || answer.Photo.Length == 0)
            {
                var takeView = LayoutInflater.From(Activity).Inflate(Resource.Layout.QuestionTakePhotoLayout,
                    _topLayout, false);
                _topLayout.AddView(takeView);
                // Each row carries its index in a Holder tag. Indices are valid only until the
                // next UpdateUi, which renumbers the rows, for example after a delete.
                takeView.Tag = new Utilities.Holder<int>(_photoCount);
                takeView.Click +=
                    delegate(object sender, EventArgs e)
                        {
                            var holder = (sender as View).Tag as Holder<int>;
                            TakePhotoClick(holder.Value);
                        };
                _activity.SetButtonTypeface(takeView, false);
            }
            else
            {
                var itemView = LayoutInflater.From(Activity).Inflate(Resource.Layout.QuestionPhotoLayout,
                    _topLayout, false);
                _topLayout.AddView(itemView);
                var butImage = itemView.FindViewById<LinearLayout>(Resource.Id.layButtonImage);
                _activity.SetButtonTypeface(butImage, false);
                butImage.Tag = new Utilities.Holder<int>(_photoCount);
                butImage.Click += delegate(object sender, EventArgs e)
                    {
                        var holder = (sender as View).Tag as Holder<int>;
                        TakePhotoClick(holder.Value);
                    };

                var image = itemView.FindViewById<ImageView>(Resource.Id.ivPhoto);

                // The photo bytes are decoded through the sampled-decode helper with 100 by 100
                // arguments for the thumbnail.
                var bmp = AndroidExtensions.DecodeSampledBitmapFromBytes(answer.Photo, 100, 100);
                _images.Add(bmp);
                image.SetImageBitmap(bmp);

                var layPhotoDelete = itemView.FindViewById<LinearLayout>(Resource.Id.layPhotoDelete);
                if (hideDelete)
                {
                    layPhotoDelete.Visibility = ViewStates.Invisible;
                    _deleteViewHidden = layPhotoDelete;
                }

                layPhotoDelete.Tag = new Utilities.Holder<int>(_photoCount);
                layPhotoDelete.Click += delegate(object sender, EventArgs e)
                    {
                        var holder =  (sender as View).Tag as Holder<int>;
                        
                        // The answer is removed by its row index, and then all rows are rebuilt so
                        // the remaining tags are renumbered from zero.
                        _viewModel.CurrentQuestionAnswered.RemoveMultiAnswer(_viewModel.CurrentQuestionAnswered.MultiAnswers[holder.Value]);
                        UpdateUi();
                    };
            }
            // Prompt and photo rows both count, keeping _photoCount equal to the number of rows
            // drawn.
            _photoCount++;
            _activity.AddListSpace(_topLayout);
        }

        private void RecycleBitmaps()
        {
            foreach (var bmp in _images)
            {
                bmp.Recycle();
            }
            _images.Clear();
        }
    }
}

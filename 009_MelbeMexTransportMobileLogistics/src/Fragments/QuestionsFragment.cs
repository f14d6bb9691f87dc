/*
 * Renders a read-only or tappable list of question and answer rows from QuestionsViewModel into a
 * layout anchor. It walks the view model's QuestionTag chain from FirstQuestion through
 * NextQuestion and adds each row through BaseActivity helpers. Tapping a row or the signature pad
 * hands the tag to ReviewQuestion, after the scroll position is saved so the next rebuild can
 * restore it. Rows are rebuilt on resume and whenever the view model raises "QuestionsChanged".
 * Bitmaps created for signature and photo rows are tracked in _images and recycled before each
 * rebuild and when the fragment is destroyed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Views;

#pragma warning disable 1591

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class QuestionsFragment : Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(QuestionsFragment));

        protected readonly QuestionsViewModel _viewModel = ServiceContainer.Resolve<QuestionsViewModel>();

        protected LinearLayout FieldsAnchor;
        protected BaseActivity _activity;
        protected ScrollView _scroller;

        private ListView _listView;
        /// <summary>
        /// Guards against opening the signature review more than once from repeated taps; cleared
        /// again in OnStart.
        /// </summary>
        private bool _sigClicked;
        /// <summary>
        /// Bitmaps created while building rows, kept so they can be recycled once their image views
        /// are discarded.
        /// </summary>
        private List<Android.Graphics.Bitmap> _images;

        public QuestionsFragment()
        {
            _log.Debug("QuestionsFragment created");
            _sigClicked = false;
            _images = new List<Android.Graphics.Bitmap>();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            _log.Debug("QuestionsFragment On Create View");
            return inflater.Inflate(Resource.Layout.QuestionsFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _log.Debug("QuestionsFragment ViewCreated");
            // The views are looked up in the activity's hierarchy. Any of them may be missing:
            // without FieldsAnchor no rows are built, and without _scroller the ListView path is
            // used for scroll restore.
            FieldsAnchor = Activity.FindViewById<LinearLayout>(Resource.Id.questionsFieldsAnchor);
            _scroller = Activity.FindViewById<ScrollView>(Resource.Id.scrollView);
            _listView = Activity.FindViewById<ListView>(Resource.Id.listView);
        }

        public override void OnAttach(Activity activity)
        {
            _log.Debug("QuestionsFragment OnAttach");
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override void OnDetach()
        {
            _log.Debug("QuestionsFragment OnDetach");
            _activity = null;
            base.OnDetach();
        }

        public override void OnStart()
        {
            _log.Debug("QuestionsFragment OnStart");
            base.OnStart();
            // Re-arms the signature tap when the fragment becomes visible again, for example after
            // returning from the signature pad.
            _sigClicked = false;
        }

        public override void OnResume()
        {
            _log.Debug("QuestionsFragment OnResume");
            base.OnResume();

            // Subscribed here and removed in OnPause, so only one handler is attached while the
            // fragment is in the foreground.
            _viewModel.PropertyChanged += QuestionsViewModelOnPropertyChanged;

            // Call manually if already created the control, because its not called when coming back from photo pad or signature pad
            if (FieldsAnchor != null)
            {
                CreateQuestionControls();
            }

            if (_viewModel.ActionTitleBarName != null)
            {
                _activity.ActionBar.Title = _viewModel.ActionTitleBarName;
            }
        }

        public override void OnPause()
        {
            _log.Debug("QuestionsFragment OnPause");
            base.OnPause();

            _viewModel.PropertyChanged -= QuestionsViewModelOnPropertyChanged;
        }

        public override void OnDestroy()
        {
            RecycleBitmaps();
            base.OnDestroy();
        }

        protected void CreateQuestionControls()
        {
            if (FieldsAnchor == null)
                return;

            // The old rows are about to be removed, so their tracked bitmaps are recycled and the
            // list is emptied before new ones are added.
            RecycleBitmaps();

            FieldsAnchor.RemoveAllViews();

            GC.Collect();

            if (!string.IsNullOrWhiteSpace(_viewModel.AdditionalQuestion))
            {
                var tvText = new TextView(Activity) { LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent) };
                tvText.Text = _viewModel.AdditionalQuestion;
                FieldsAnchor.AddView(tvText);

                _activity.RunOnUiThread(() =>
                {
                    _activity.SetTypefaceToSettings(tvText);
                });
            }

            // Rows need both the question data and the attached activity, whose helpers build
            // them.
            if (_viewModel.Questions != null && _activity != null)
            {
                AddQuestionControls();
            }

            // LastScrollerYPosition uses -1 to mean nothing to restore. The value is consumed once
            // and reset, so later rebuilds do not jump back.
            if (_scroller == null)
            {
                if (_listView != null && _viewModel.LastScrollerYPosition > -1)
                {
                    var y = _viewModel.LastScrollerYPosition;
                    _viewModel.LastScrollerYPosition = -1;
                    // In the ListView case the stored value is an item index taken from
                    // FirstVisiblePosition, not a pixel offset.
                    _listView.SetSelectionFromTop(y, 0);
                }
            }
            else
            {
                if (_viewModel.LastScrollerYPosition > -1)
                {
                    var yPos = _viewModel.LastScrollerYPosition;
                    _viewModel.LastScrollerYPosition = -1;
                    // Posted so the scroll runs after the current UI pass, once the newly added
                    // rows are part of the layout.
                    _scroller.Post(() => { _scroller.ScrollTo(0, yPos); });
                }
                _scroller.Visibility = ViewStates.Visible;
            }
        }

        protected virtual void QuestionsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Reacts only to "QuestionsChanged", and only when an anchor exists to rebuild into.
            // Virtual so subclasses can extend the reaction.
            if (propertyChangedEventArgs.PropertyName.Equals("QuestionsChanged") && FieldsAnchor != null)
            {
                _activity.RunOnUiThread(() =>
                {
                    CreateQuestionControls();
                });
            }
        }

        private void GetSignature(QuestionTag tag)
        {
            if (!_sigClicked)
            {
                _sigClicked = true;
                // Only the first tap goes through until OnStart resets the flag.
                _viewModel.ReviewQuestion(tag);
            }
        }

        private void ShowQuestionFragment(QuestionTag tag)
        {

            // Saves the current position before navigating away, so CreateQuestionControls can
            // restore it when the fragment resumes.
            if (_scroller == null)
            {
                if (_listView != null)
                {
                    _viewModel.LastScrollerYPosition = _listView.FirstVisiblePosition;
                }
            }
            else
            {
                _viewModel.LastScrollerYPosition = _scroller.ScrollY;
            }

            _viewModel.ReviewQuestion(tag);
        }

        private void AddQuestionControls()
        {
            var nextQuestionTag = _viewModel.FirstQuestion;
            // Signature rows are added only until a Review tag has been passed. A Signature tag
            // before any Review tag is shown, and one after it is skipped.
            var addSig = true;
            while (nextQuestionTag != null)
            {
                var tagType = nextQuestionTag.TagType;
                switch (tagType)
                {
                    case QuestionTag.TagTypes.Question:
                        // Every question type except Memory is shown in a single-line box.
                        var monoLineBox = nextQuestionTag.Question.QuestionType != QuestionTypes.Memory;

                        if (_viewModel.ReadOnly)
                        {
                            _activity.AddQuestion(FieldsAnchor, nextQuestionTag.QuestionNumber, nextQuestionTag.Question.Name, GetAnswer(nextQuestionTag), true, 0, null, null, monoLineBox);
                        }
                        else
                        {
                            // Editable rows wrap the tag in a Holder passed as the click sender,
                            // and the handler unwraps it. Read-only rows get no holder and no
                            // handler.
                            _activity.AddQuestion(FieldsAnchor, nextQuestionTag.QuestionNumber, nextQuestionTag.Question.Name, GetAnswer(nextQuestionTag), true, 0, new Holder<QuestionTag>(nextQuestionTag), (obj, e) =>
                            {
                                var tag = ((Holder<QuestionTag>) obj).Value;
                                ShowQuestionFragment(tag);
                            }, monoLineBox);
                        }
                        break;
                    case QuestionTag.TagTypes.Review:
                        addSig = false;
                        break;
                    case QuestionTag.TagTypes.Signature:
                        if (addSig)
                        {
                            if (_viewModel.ReadOnly)
                            {
                                // In read-only mode a signature is shown only as "Signed" or
                                // "Unsigned", depending on whether any signature bytes are
                                // present.
                                if (nextQuestionTag.Signature != null && nextQuestionTag.Signature.Length > 0)
                                {
                                    _activity.AddQuestion(FieldsAnchor, null, "Signature", "Signed", false, 0, null, null, true);
                                }
                                else
                                {
                                    _activity.AddQuestion(FieldsAnchor, null, "Signature", "Unsigned", false, 0, null, null, true);
                                }
                            }
                            else
                            {
                                Bitmap image = null;
                                // GetSignaturePad returns any bitmap it creates through the ref
                                // parameter, so it can be tracked for recycling.
                                AspectRatioImageView imageView = _activity.GetSignaturePad(nextQuestionTag.Signature, ref image);
                                if (image != null)
                                {
                                    _images.Add(image);
                                }

                                _activity.AddQuestion(FieldsAnchor, null, "Signature", imageView, false, 0, new Holder<QuestionTag>(nextQuestionTag), (obj, e) =>
                                {
                                    GetSignature(((Holder<QuestionTag>)obj).Value);
                                }, true);
                            }
                        }
                        break;
                }

                // A spacer follows every tag, including Review tags and skipped signatures.
                _activity.AddListSpace(FieldsAnchor);

                nextQuestionTag = nextQuestionTag.NextQuestion;
            }
        }

        /// <summary>
        /// Returns a value whose type depends on the question type: a list of strings (Pickone,
        /// YesNo, Memory), a string (DateTime, Numeric, FreeText) or a list of ImageView (Photo).
        /// Any other type gives null.
        /// </summary>
        private object GetAnswer(QuestionTag question)
        {
            var answer = question.Answer;
            object ans = null;

            switch (question.Question.QuestionType)
            {
                case QuestionTypes.Pickone:
                    var pickoneList = new List<string>();
                    // Uses only a list that is already available locally. If none is available, or
                    // there are no answers, the result is an empty list.
                    var pickoneItemsList = _viewModel.ListModel.GetListNoDownload(question.Question.ListId);

                    if (question.MultiAnswers.Count > 0 && pickoneItemsList != null)
                    {
                        // The outer loop runs over list items, so names come out in list order and
                        // each at most once. For example, answers "3" and "1" against items 1 "A",
                        // 2 "B", 3 "C" give ["A", "C"].
                        foreach (IListItem pickoneItem in pickoneItemsList)
                        {
                            foreach (Answer pickoneAnswer in question.MultiAnswers)
                            {
                                if (pickoneAnswer.QuestionAnswer.Equals(pickoneItem.ItemId.ToString()))
                                {
                                    pickoneList.Add(pickoneItem.Name);
                                    break;
                                }
                            }
                        }
                    }
                    ans = pickoneList;
                    break;
                case QuestionTypes.YesNo:
                    var yesNoList = new List<string>();

                    // A stored "Y" becomes ["Yes"], "N" becomes ["No"], and anything else,
                    // including no answer, gives an empty list.
                    if (answer != null && answer.QuestionAnswer.Equals("Y"))
                    {
                        yesNoList.Add("Yes");
                    }
                    else if (answer != null && answer.QuestionAnswer.Equals("N"))
                    {
                        yesNoList.Add("No");
                    }
                    ans = yesNoList;
                    break;
                case QuestionTypes.DateTime:
                    if (answer != null)
                    {
                        // The stored text is parsed, converted to local time and formatted for the
                        // status bar's locality.
                        ans = DateTime.Parse(answer.QuestionAnswer).ToLocalTime().ToLocalString(ServiceContainer.Resolve<StatusBarViewModel>().Locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond);
                    }
                    else
                    {
                        ans = string.Empty;
                    }
                    break;
                case QuestionTypes.Numeric:
                case QuestionTypes.FreeText:
                    if (answer != null)
                    {
                        ans = answer.QuestionAnswer;
                    }
                    else
                    {
                        ans = string.Empty;
                    }

                    break;
                case QuestionTypes.Memory:
                    var imageList = new List<String>();
                    foreach (var img in question.MultiAnswers)
                    {
                        imageList.Add(img.QuestionAnswer);
                    }
                    ans = imageList;
                    break;
                case QuestionTypes.Photo:
                    var imageViewList = new List<ImageView>();
                    foreach (var img in question.MultiAnswers)
                    {
                        Bitmap image = null;
                        // Each photo answer yields an image view. Any bitmap created for it is
                        // tracked so it can be recycled on the next rebuild or on destroy.
                        imageViewList.Add(_activity.GetPhotoPadImage(img.Photo, ref image));
                        if (image != null)
                        {
                            _images.Add(image);
                        }
                    }

                    ans = imageViewList;
                    break;
            }

            return ans;
        }

        private void RecycleBitmaps()
        {
            foreach (var bitmap in _images)
            {
                bitmap.Recycle();
            }
            // Clearing after recycling means the next call never recycles the same bitmap again.
            _images.Clear();
        }
    }
}

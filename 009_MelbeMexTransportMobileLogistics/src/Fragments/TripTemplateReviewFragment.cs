/*
 * Shows a read-only, numbered summary of every stage of the current trip in a layout anchor and
 * loads Next, Back and Cancel buttons into ButtonsViewModel. Stages are question lists, asset
 * declaration, inspections and incidents. The summary is rebuilt on every resume: old bitmaps are
 * recycled, rows are removed, and each stage is added with its own number. Question lists recurse
 * into conditional yes/no sublists with dotted numbers. Tapping a question or signature row saves
 * or latches state and calls ReviewItem with the stage item id and a review number. A scroll
 * position saved on a question tap is restored once on the next rebuild. OnAttach must supply a
 * BaseActivity before OnViewCreated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using log4net;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Views;
using Button = MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel.Button;
using static MelbeMex.Transport.Mobile.Logistics.ViewModels.TripViewModel;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class TripTemplateReviewFragment : Fragment
    {
        private log4net.ILog _log = LogManager.GetLogger(typeof(TripTemplateReviewFragment));
        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly TripViewModel _tripViewModel = ServiceContainer.Resolve<TripViewModel>();
        /// <summary>
        /// These buttons are built in OnViewCreated and handed to ButtonsViewModel. Each handler
        /// calls the matching TripViewModel method.
        /// </summary>
        private Button _nextButton;
        private Button _backButton;
        private Button _cancelButton;
        private TextView _tvTitle;
        /// <summary>
        /// Every summary row is added here; while it is null, OnResume skips building the summary.
        /// </summary>
        private LinearLayout FieldsAnchor;
        private BaseActivity _activity;
        private ScrollView _scroller;
        /// <summary>
        /// This latch lets repeated taps on a signature row call ReviewItem only once; OnStart
        /// resets it.
        /// </summary>
        private bool _sigClicked = false;
        /// <summary>
        /// Holds each Bitmap decoded for photo and signature rows, so RecycleBitmaps can release
        /// them on rebuild and on destroy.
        /// </summary>
        private List<Bitmap> _images; 

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.QuestionsWithButtonsFragmentLayout, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            // Views are found through the activity, so ids match anywhere in its layout.
            FieldsAnchor = Activity.FindViewById<LinearLayout>(Resource.Id.questionsWithButtonsFieldsAnchor);
            _images = new List<Bitmap>();
            _scroller = Activity.FindViewById<ScrollView>(Resource.Id.scrollView);
            _tvTitle = Activity.FindViewById<TextView>(Resource.Id.tvTitle);
            _nextButton = new Button("Next", Resource.Drawable.nextarrow, (sender, e) =>
            {
                _tripViewModel.NextButtonPressed();
            });
            _cancelButton = new Button("Cancel", Resource.Drawable.cancel, (sender, e) =>
            {
                _tripViewModel.CancelButtonPressed();
            });
            _backButton = new Button("Back", Resource.Drawable.prev, (sender, e) =>
            {
                _tripViewModel.BackButtonPressed();
            });
            _activity.RunOnUiThread(() => { _activity.SetTitleTypeface(_tvTitle); });
        }

        public override void OnStart()
        {
            base.OnStart();
            _sigClicked = false;
        }

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            _activity = activity as BaseActivity;
        }

        public override void OnDetach()
        {
            _activity = null;
            base.OnDetach();
        }

        public override void OnResume()
        {
            base.OnResume();
            // The handler is added here and removed in OnPause, so it is attached only between
            // resume and pause.
            _tripViewModel.PropertyChanged += TripViewModelOnPropertyChanged;
            if (FieldsAnchor != null)
            {
                // Rebuilding on every resume makes answers changed on another screen show up when
                // the user returns.
                CreateSummaryControls();
            }
            LoadButtons();

            // Every state other than PreTrip is titled as post trip.
            if (_tripViewModel.CurrentTripState == TripState.PreTrip)
            {
                _tvTitle.Text = "Pre Trip Summary";
            }
            else
            {
                _tvTitle.Text = "Post Trip Summary";
            }
        }


        public override void OnPause()
        {
            _log.Debug("QuestionsFragment OnPause");
			base.OnPause();
            _tripViewModel.PropertyChanged -= TripViewModelOnPropertyChanged;
        }

        public override void OnDestroy()
        {
            RecycleBitmaps();
            base.OnDestroy();
        }

        protected void TripViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
        }

        private void LoadButtons()
        {
            if (_tripViewModel.IsLastStage)
            {
                _nextButton.Text = "Finished";
            }
            else
            {
                _nextButton.Text = "Continue";
            }


            // Landscape orders the buttons Next, Back, Cancel; portrait orders them Cancel, Back,
            // Next. Cancel appears only in pre-trip, and clearing first stops repeated resumes
            // from duplicating buttons.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                if (_activity.IsLandscape)
                {
                    _buttonsViewModel.AddButton(_nextButton);
                    _buttonsViewModel.AddButton(_backButton);
                    if (_tripViewModel.CurrentTripState == TripState.PreTrip)
                    {
                        _buttonsViewModel.AddButton(_cancelButton);
                    }
                }
                else
                {
                    if (_tripViewModel.CurrentTripState == TripState.PreTrip)
                    {
                        _buttonsViewModel.AddButton(_cancelButton);
                    }
                    _buttonsViewModel.AddButton(_backButton);
                    _buttonsViewModel.AddButton(_nextButton);
                }
            });
        }

        protected void CreateSummaryControls()
        {
            if (FieldsAnchor == null)
                return;

            // The previous rows' bitmaps are released and the rows removed before new ones are
            // built. GC.Collect then forces a collection before new images are decoded.
            RecycleBitmaps();
            FieldsAnchor.RemoveAllViews();
            GC.Collect();

            // Top-level numbers start at 1 and advance for every stage, including stage kinds the
            // switch does not handle.
            int stepNumber = 1;
            foreach (var tripStage in _tripViewModel.TripItems)
            {
                switch (tripStage.Stage)
                {
                    case TripViewModel.TripStage.Question:
                        // Question stages read only the first entry of Answers. The Item's ItemId
                        // goes into each row's tag for ReviewItem, and stage 2's questions are
                        // shown as "2.1", "2.2".
                        AddQuestionControls(tripStage.Questions, tripStage.Answers[0].QuestionAnswers, ((ListItem) tripStage.Item).ItemId, stepNumber.ToString());
                        break;
                    case TripViewModel.TripStage.AssetDec:
                        _activity.AddQuestion(FieldsAnchor, stepNumber.ToString(), "Asset Declaration", _tripViewModel.GetAssetSummary(), true, 0, null, null, true);
                        break;
                    case TripViewModel.TripStage.Inspection:
                        // Inspections get sub-numbers; a third stage with two inspections shows
                        // "3.1" and "3.2". The label falls back to the vehicle display name when
                        // no asset is selected.
                        int inspectionNumber = 1;
                        foreach (var answer in tripStage.Answers)
                        {
                            string number = string.Format("{0}.{1}", stepNumber, inspectionNumber);

                            var inspection = (InspectionDisplay) answer.Inspection;
                            var nameLabel = $"Inspection: {(inspection.SelectedAsset != null ? inspection.SelectedAsset.Name : _tripViewModel.VehicleDisplayName)}";
                            _activity.AddQuestion(FieldsAnchor, number, nameLabel, inspection.InspectionSummary, true, 0, null, null, true);
                            inspectionNumber++;
                        }
                        break;
                    case TripViewModel.TripStage.Incident:
                        // The label is Yes or No from the first answer, with ", Incident " and the
                        // description appended when an incident exists.
                        var incidentLabel = tripStage.Answers[0].IncidentYesAnswer.Value ? "Yes" : "No";
                        var incident = tripStage.Answers[0].Incident;
                        if (incident != null)
                        {
                            incidentLabel = $"{incidentLabel}, Incident {incident.Description}";
                        }

                        _activity.AddQuestion(FieldsAnchor, stepNumber.ToString(), ((ListItem) tripStage.Item).Name, incidentLabel, true, 0, null, null, true);
                        break;
                }
                stepNumber++;
            }

            // A value of -1 means no saved position. The position is consumed once, and the scroll
            // is posted so it runs after the new rows are laid out.
            if (_tripViewModel.LastScrollerYPosition > -1)
            {
                int yPos = _tripViewModel.LastScrollerYPosition;
                _tripViewModel.LastScrollerYPosition = -1;
                _scroller.Post(() => { _scroller.ScrollTo(0, yPos); });
            }

            _scroller.Visibility = ViewStates.Visible;
            _activity.SetTypefaceToSettings(FieldsAnchor);
        }

        /// <summary>
        /// parentNumber prefixes the displayed number, while reviewNumber prefixes the number
        /// tagged for ReviewItem, which leaves out the stage number. With parent "2", the third
        /// question shows "2.3" with review "3". A yes sublist under it shows "2.3.1" with review
        /// "3.1".
        /// </summary>
        private void AddQuestionControls(QuestionList questions, AnsweredQuestions answers, int itemId, string parentNumber, string reviewNumber = null)
        {
            int stepNumber = 1;
            var numberFormat = parentNumber + ".{0}";
            var reviewFormat = "{0}";
            if (reviewNumber != null)
            {
                reviewFormat = reviewNumber + ".{0}";
            }
            foreach (QuestionItem question in questions.ListItems)
            {
                string number = string.Format(numberFormat, stepNumber);
                string revNumber = string.Format(reviewFormat, stepNumber);

                if (question.QuestionType == QuestionTypes.Photo)
                {
                    ImageView imageView = null;
                    // A photo row with no answer is added with a null image.
                    var answer = answers.GetAnswer(question.ItemId);
                    if (answer != null)
                    {
                        Bitmap bitmap = null;
                        // The decoded bitmap comes back through the ref argument so it can be
                        // tracked for recycling.
                        imageView = _activity.GetPhotoPadImage(answer.Photo, ref bitmap);
                        if (bitmap != null)
                        {
                            _images.Add(bitmap);
                        }
                    }

                    // The tag carries the stage item id and review number; the click handler reads
                    // it from the sender.
                    _activity.AddQuestion(FieldsAnchor, number, question.Name, imageView, true, 0, new Holder<Tuple<int, string>>(new Tuple<int, string>(itemId, revNumber)),
                        (obj, e) =>
                        {
                            ShowQuestionFragment(((Holder<Tuple<int, string>>)obj).Value);
                        }, true);
                }
                else 
                {
                    _activity.AddQuestion(FieldsAnchor, number, question.Name, GetAnswer(question, answers), true, 0, new Holder<Tuple<int, string>>(new Tuple<int, string>(itemId, revNumber)),
                        (obj, e) =>
                        {
                            ShowQuestionFragment(((Holder<Tuple<int, string>>)obj).Value);
                        }, true);

                    // Sublists are shown only for ListBoolean answers with conditional answers.
                    // "Y" picks YesQuestionList and "N" picks NoQuestionList, each only when its
                    // Id is positive. The recursion uses this row's numbers as prefixes.
                    if (question.QuestionType == QuestionTypes.ListBoolean)
                    {
                        var answer = answers.GetAnswer(question.ItemId);
                        if (answer != null)
                        {
                            if (answer.ConditionalAnsweredQuestions != null)
                            {
                                var model = ServiceContainer.Resolve<QuestionsViewModel>();
                                if (answer.QuestionAnswer.Equals("Y") && question.YesQuestionList != null && question.YesQuestionList.Id > 0)
                                {
                                    var yesQuestions = model.ListModel.GetListNoDownload(question.YesQuestionList) as QuestionList;
                                    AddQuestionControls(yesQuestions, answer.ConditionalAnsweredQuestions, itemId, number, revNumber);
                                }
                                else if (answer.QuestionAnswer.Equals("N") && question.NoQuestionList != null && question.NoQuestionList.Id > 0)
                                {
                                    var noQuestions = model.ListModel.GetListNoDownload(question.NoQuestionList) as QuestionList;
                                    AddQuestionControls(noQuestions, answer.ConditionalAnsweredQuestions, itemId, number, revNumber);
                                }
                            }
                        }
                    }
                }

                stepNumber++;
                _activity.AddListSpace(FieldsAnchor);
            }

            // The signature row has no displayed number. Its review number continues after the
            // last question, so three questions give "4". Its taps go through GetSignature instead
            // of ShowQuestionFragment.
            if (questions.SignatureRequired)
            {
                Bitmap bitmap = null;
                var sigImageView = _activity.GetSignaturePad(answers.Signature, ref bitmap);
                if (bitmap != null)
                {
                    _images.Add(bitmap);
                }
                var revNumber = string.Format(reviewFormat, stepNumber);

                _activity.AddQuestion(FieldsAnchor, null, "Signature", sigImageView, false, 0, new Holder<Tuple<int, string>>(new Tuple<int, string>(itemId, revNumber)),
                (obj, e) =>
                {
                    GetSignature(((Holder<Tuple<int, string>>)obj).Value);
                }, true);
            }
        }

        /// <summary>
        /// Returns a string for DateTime, Number and Text, a List&lt;string&gt; for the list types,
        /// and null for any other question type.
        /// </summary>
        private object GetAnswer(QuestionItem question, AnsweredQuestions answers)
        {
            var answer = answers.GetAnswer(question.ItemId);
            var answerObject = (object) null;
            switch (question.QuestionType)
            {
                case QuestionTypes.ListMultiSelect:
                    var list = new List<string>();
                    // Stored answers hold item ids as text. Matching names come out in the list's
                    // order, not the selection order, and the break adds each item at most once.
                    var listModel = ServiceContainer.Resolve<QuestionsViewModel>().ListModel.GetListNoDownload(question.ListId);
                    var multiAnswers = answers.GetMultiAnswers(question.ItemId);
                    if (multiAnswers.Count > 0 && listModel != null)
                    {
                        foreach (IListItem item in listModel)
                        {
                            foreach (var ans in multiAnswers)
                            {
                                if (ans.QuestionAnswer.Equals(item.ItemId.ToString()))
                                {
                                    list.Add(item.Name);
                                    break;
                                }
                            }
                        }
                    }
                    answerObject = list;
                    break;
                case QuestionTypes.ListBoolean:
                    var boolAnswer = new List<string>();
                    // "Y" gives ["Yes"], "N" gives ["No"]; a missing or other answer gives an
                    // empty list.
                    if (answer != null && answer.QuestionAnswer.Equals("Y"))
                    {
                        boolAnswer.Add("Yes");
                    }
                    else if (answer != null && answer.QuestionAnswer.Equals("N"))
                    {
                        boolAnswer.Add("No");
                    }
                    answerObject = boolAnswer;
                    break;
                case QuestionTypes.DateTime:
                    if (answer != null)
                    {
                        // The stored UTC text is converted to local time and formatted with the
                        // status bar's locality.
                        answerObject = DateTime.Parse(answer.QuestionAnswer).ToLocalTime().ToLocalString(ServiceContainer.Resolve<StatusBarViewModel>().Locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond);
                    }
                    else
                    {
                        answerObject = string.Empty;
                    }
                    break;
                case QuestionTypes.Number:
                case QuestionTypes.Text:
                    if (answer != null)
                    {
                        answerObject = answer.QuestionAnswer;
                    }
                    else
                    {
                        answerObject = string.Empty;
                    }
                    break;
                case QuestionTypes.MultiSelect:
                    var values = new List<string>();
                    foreach(var val in answers.GetMultiAnswers(question.ItemId))
                    {
                        // Plain MultiSelect shows the stored values as they are, without name
                        // lookup.
                        values.Add(val.QuestionAnswer);
                    }
                    answerObject = values;
                    break;
            }

            return answerObject;
        }

        private void GetSignature(Tuple<int,string> tag)
        {
            if (!_sigClicked)
            {
                _sigClicked = true;
                _tripViewModel.ReviewItem(tag);
            }
        }

        private void ShowQuestionFragment(Tuple<int, string> tag)
        {
            // The scroll offset is saved before navigating so the next CreateSummaryControls can
            // return to it.
            _tripViewModel.LastScrollerYPosition = _scroller.ScrollY;
            _tripViewModel.ReviewItem(tag);
        }

        private void RecycleBitmaps()
        {
            foreach (var bitmap in _images)
            {
                // Recycle frees the pixel memory, so these bitmaps must not be drawn afterwards.
                // Clearing the list stops a second recycle of the same bitmaps.
                bitmap.Recycle();
            }
            _images.Clear();
        }
    }
}

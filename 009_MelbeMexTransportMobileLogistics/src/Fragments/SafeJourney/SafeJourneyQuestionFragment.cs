/*
 * Hosts the question flow of a safe journey plan. It is a blank container whose child fragment, or
 * a separate signature activity, is chosen from SafeJourneyViewModel.CurrentQuestion. OnResume
 * subscribes to QuestionsViewModel and loads the current question. A "QuestionChanged"
 * notification clears the signature guard and loads again, and "SavePressed" sends the answers and
 * pops back to the previous screen. OnPause unsubscribes, so notifications act only while the
 * fragment is visible.
 */
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Views;
using MelbeMex.Transport.Mobile.Logistics.Utilities;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.SafeJourney
{
	public class SafeJourneyQuestionFragment : Fragment
	{
        private readonly SafeJourneyViewModel _safeJourneyViewModel = ServiceContainer.Resolve<SafeJourneyViewModel>();
		private BaseActivity _activity { get { return Activity as BaseActivity; } }

		private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
		private readonly QuestionsViewModel _questionsModel = ServiceContainer.Resolve<QuestionsViewModel>();

		// The question the signature screen was last started for, so resuming does not start it again.
		private object _signatureQuestion;

		public SafeJourneyQuestionFragment()
		{
		}

		#region Lifecycle

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);	// Must be first.
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// We display a blank layout as a container and the child fragment for questions, input, review displayed in our ChildFragmentManager
			return inflater.Inflate(Resource.Layout.BlankLayout, container, false);
		}

		public override void OnPause()
		{
			_questionsModel.PropertyChanged -= QuestionsViewModelPropertyChanged;

			base.OnPause();
		}

		public override void OnResume()
		{
			base.OnResume();

			_questionsModel.PropertyChanged += QuestionsViewModelPropertyChanged;

			LoadCurrentQuestion();
		}

		#endregion

		#region Methods

		public void LoadCurrentQuestion()
		{
			// Nothing is shown while no question type is set or there is no current question.
			if (_safeJourneyViewModel.QuestionType != SafeJourneyViewModel.SjpQuestions.None && _safeJourneyViewModel.CurrentQuestion != null)
			{
				switch (_safeJourneyViewModel.CurrentQuestion.TagType)
				{
					case QuestionTag.TagTypes.Question:
						{
							// CommitAllowingStateLoss lets the swap go through even after the
							// activity has saved its state, though the change is then not kept in
							// that saved state.
							ChildFragmentManager.BeginTransaction().Replace(Resource.Id.content_frame, new QuestionFragment()).CommitAllowingStateLoss();
							break;
						}
					case QuestionTag.TagTypes.Review:
						{
                            ChildFragmentManager.BeginTransaction().Replace(Resource.Id.content_frame, new QuestionsWithButtonsFragment()).CommitAllowingStateLoss();
							break;
						}
					case QuestionTag.TagTypes.Signature:
						{
							// The check compares by reference, so a new question object opens the
							// signature screen again even if it equals the old one.
							if (ReferenceEquals(_signatureQuestion, _safeJourneyViewModel.CurrentQuestion))
								break;

							_signatureQuestion = _safeJourneyViewModel.CurrentQuestion;
							Intent serviceIntent = new Intent(Activity, typeof(SignatureActivity));
							// Request code 0 is passed with the signature activity start.
							Activity.StartActivityForResult(serviceIntent, 0);

							break;
						}
					default:
						break;
				}
			}
		}

		#endregion

		#region Eventhandlers

		private void QuestionsViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "QuestionChanged":
					{
						// The guard is cleared first so that a signature question arriving with
						// this change can open the signature screen.
						_signatureQuestion = null;
						LoadCurrentQuestion();
						break;
					}
				case "SavePressed":
					{
                        // The answers are sent before popping, so this fragment leaves only after
                        // the send call returns.
                        _safeJourneyViewModel.SendQuestionAnswers();
						FragmentManager.PopBackStack();

						break;
					}
				default:
					break;
			}
		}

		#endregion
	}
}

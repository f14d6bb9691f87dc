/*
 * On every resume, reads the current step from the shared InspectionViewModel and shows the
 * matching child screen, or pops itself off the back stack when no step is set. The step lives in
 * the view model, not in the fragment. Other screens can therefore move the inspection forward,
 * and this fragment only reacts to the value it finds. Every step that opens a question screen
 * calls LoadInspectionStep before the replacement fragment is built, so that screen finds the
 * step's data already loaded.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments.Inspection
{
    public class InspectionFragment : Fragment
    {
        /// <summary>
        /// Resolved once when the fragment object is constructed; every later step lookup reads
        /// this same instance.
        /// </summary>
        private InspectionViewModel _viewModle = ServiceContainer.Resolve<InspectionViewModel>();

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // No layout of its own is inflated; the visible content comes from the fragments
            // placed by ReplaceContentFragment.
            return base.OnCreateView(inflater, container, savedInstanceState);
        }

        public override void OnResume()
        {
            base.OnResume();
            // Runs on every resume, not just the first, so the screen shown always follows
            // whatever step the view model holds at that moment.
            LoadInspectionSteps();
        }

        private void LoadInspectionSteps()
        {
            switch (_viewModle.Step)
            {
                case InspectionViewModel.InspectionSteps.None:
                    // None means there is no step to show, so this fragment removes itself and the
                    // previous back-stack entry returns.
                    this.FragmentManager.PopBackStack();
                    break;
                case InspectionViewModel.InspectionSteps.SelectAsset:
                    _viewModle.LoadInspectionStep();
                    this.ReplaceContentFragment(new QuestionFragment(), "SelectAssetQuestion");
                    break;
                case InspectionViewModel.InspectionSteps.NewDefectComment:
                    _viewModle.LoadInspectionStep();
                    this.ReplaceContentFragment(new QuestionFragment(), "DefectComment");
                    break;
                case InspectionViewModel.InspectionSteps.NewDefectQuestion:
                    _viewModle.LoadInspectionStep();
                    this.ReplaceContentFragment(new QuestionsWithButtonsFragment(), "DefectQuestions");
                    break;
                // Unlike the question steps, the summary is shown without calling
                // LoadInspectionStep first.
                case InspectionViewModel.InspectionSteps.InspectSummary:
                    this.ReplaceContentFragment(new InspectionSummaryFragment(), "InspectionSummary");
                    break;
                case InspectionViewModel.InspectionSteps.SelectDefect:
                    {
                        _viewModle.LoadInspectionStep();
                        this.ReplaceContentFragment(new QuestionFragment(), "SelectDefect");
                    }
                    break;
                case InspectionViewModel.InspectionSteps.ExistingDefectAddNotes:
                    break;
            }
        }
    }
}

/*
 * Shows the latest stop-work record held by the defect-report view model: its defects one per
 * line, its instructions, and a single Ok button that pops the back stack. OnAttach keeps the host
 * as a BaseActivity, and OnViewCreated then relies on it for orientation, fonts and device height,
 * so attaching must come before the view is built. OnResume hides the shared buttons through
 * ButtonsViewModel and refills both text views each time the fragment comes back to the front.
 */
using System.Text;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class StopWorkFragment : Fragment
    {
        private BaseActivity                _activity;
        private readonly DefectReportViewModel _defectsViewModel = ServiceContainer.Resolve<DefectReportViewModel>();
        private TextView                    _tvDefects;
        private TextView                    _tvInstructions;
        private LinearLayout                _layButtons;

        public override void OnAttach(Activity activity)
        {
            base.OnAttach(activity);
            // The host is expected to be a BaseActivity; with any other activity the cast gives
            // null.
            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return inflater.Inflate(Resource.Layout.StopWorkLayout, container, false);
        }
        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            _tvDefects = View.FindViewById<TextView>(Resource.Id.tvStopWorkDefects);
            _tvInstructions = View.FindViewById<TextView>(Resource.Id.tvStopWorkInstructions);
            _layButtons = View.FindViewById<LinearLayout>(Resource.Id.layButtons);

            // The button container gets weight 15 of the row in landscape and 25 in portrait, and
            // its width of 0 lets the weight alone decide its width.
            var weightSum = 15f;

            if (_activity.IsPortrait)
                weightSum = 25f;
            var layout = new LinearLayout(_activity);
            _layButtons.AddView(layout);
            layout.LayoutParameters = new LinearLayout.LayoutParams(0, LinearLayout.LayoutParams.MatchParent, weightSum);

            // Inflating with the new container as root attaches AlertButtonLayout inside it and
            // returns that root, so the searches below find the button's image and text.
            var v = LayoutInflater.From(_activity).Inflate(Resource.Layout.AlertButtonLayout, layout);
            var ivButton = v.FindViewById<ImageView>(Resource.Id.ivButton);
            var tvButton = v.FindViewById<TextView>(Resource.Id.tvButton);
            tvButton.Text = "Ok";
            ivButton.SetImageResource(Resource.Drawable.ok);

            // Text sizes are taken as percentages of the device height: 3 for the button and the
            // body layout, 4 for the heading.
            _activity.SetTypeface(tvButton, "fonts/effra_regular.ttf", Utility.GetPercent(_activity.DeviceHeight, 3));
            _activity.SetTypeface(View.FindViewById<TextView>(Resource.Id.tvStopWork), "fonts/effra_regular.ttf", Utility.GetPercent(_activity.DeviceHeight, 4));
            _activity.SetTypeface(View.FindViewById<LinearLayout>(Resource.Id.layStopWork), "fonts/effra_regular.ttf", Utility.GetPercent(_activity.DeviceHeight, 3));
            // The handler sits on the whole container, so a tap anywhere in the button area closes
            // the fragment.
            layout.Click += Button_Click;
        }
        public override void OnResume()
        {
            base.OnResume();
            ServiceContainer.Resolve<ButtonsViewModel>().ButtonsVisible = false;

            if (_defectsViewModel.LastStopWork != null)
            {
                var sb = new StringBuilder();

                // A newline goes before every defect except the first, so two defects A and B give
                // "A", a line break, then "B", with no trailing blank line.
                foreach (var defect in _defectsViewModel.LastStopWork.Defects)
                {
                    if (sb.Length > 0)
                        sb.AppendLine();

                    sb.Append(defect);
                }

                _tvDefects.Text = sb.ToString();

                _tvInstructions.Text = _defectsViewModel.LastStopWork.Instructions;
            }
            else
            {
                // With no stop-work record, both fields are cleared so text from an earlier
                // showing does not linger.
                _tvDefects.Text = String.Empty;
                _tvInstructions.Text = String.Empty;
            }
        }

        private void Button_Click(object sender, EventArgs e)
        {
            _activity.PopBackStack();
        }
    }
}

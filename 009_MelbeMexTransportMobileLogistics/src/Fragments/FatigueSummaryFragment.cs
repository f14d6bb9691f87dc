/*
 * Renders a driver's fatigue summary as a list of rows, coloured by how close each value is to its
 * limit. OnViewCreated draws whatever summary the view model already holds and subscribes
 * LoadSummary to the view model's update event, so each new summary clears and rebuilds the whole
 * list. The Refresh button is built in OnViewCreated and placed on the shared button bar in
 * OnResume. Refresh only acts once five minutes have passed since the view model's last refresh,
 * and it shows a loading placeholder until the update event delivers the new summary. Every row
 * passes through AddRow, with GetAllowedBrush, GetDueBrush or the required-rest comparison
 * choosing its colours.
 */
using System;
using System.Linq;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue;
using Android.Widget;
using Android.Views;
using Android.Graphics;
using Android.Content;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Services;
using ButtonsViewModel = MelbeMex.Transport.Mobile.Logistics.ViewModels.ButtonsViewModel;
using MelbeMex.Transport.GenericProtocol.Fatigue;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    public class FatigueSummaryFragment : Android.App.Fragment
    {
        /// <summary>
        /// Logger for this fragment; its one debug message names the breaches fragment rather than
        /// this class.
        /// </summary>
        private readonly ILog _log = log4net.LogManager.GetLogger(typeof(FatigueSummaryFragment));

        /// <summary>
        /// View models are resolved from the service container when the fragment is constructed, so
        /// this fragment shares the summary state and refresh time with other users of the
        /// container.
        /// </summary>
        readonly FatigueSummaryViewModel _viewModel = ServiceContainer.Resolve<FatigueSummaryViewModel>();
        readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        /// <summary>
        /// The list container that LoadSummary and AddRow append to; it is only assigned in
        /// OnViewCreated, so neither may run before that.
        /// </summary>
        LinearLayout layDriverBreaches = null;
        /// <summary>
        /// Locality is read once, at construction, and is used to format every date shown; a later
        /// change of locality is not picked up until a new fragment is made.
        /// </summary>
        Locality locality = ServiceContainer.Resolve<StatusBarViewModel>().Locality;

        /// <summary>
        /// Created in OnViewCreated and added to the button bar in OnResume, which relies on the
        /// view being created before the fragment resumes.
        /// </summary>
        ButtonsViewModel.Button _refreshButton = null;
        public override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }
        /// <summary>
        /// Inflates the generic list layout, which supplies the title and the list container used
        /// below.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            _log.Debug("FatigueBreachesFragment On Create View");
            View view = inflater.Inflate(Resource.Layout.ListFragmentLayout, container, false);
            return view;
        }
        public override void OnViewCreated(View view, Android.OS.Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            // The title and list are looked up through the fragment's View property, which holds
            // the view returned by OnCreateView.
            View.FindViewById<TextView>(Resource.Id.tvTitle).Text = "Fatigue Summary";

            layDriverBreaches = View.FindViewById<LinearLayout>(Resource.Id.layList);
            // Draws the current summary at once; if the view model has none yet, the null path
            // shows the loading message.
            LoadSummary(_viewModel.FatigueSummary);
            // Removing the handler before adding it keeps a single subscription if the view is
            // created again for the same fragment instance.
            _viewModel.OnFatigueSummaryUpdated -= LoadSummary;
            _viewModel.OnFatigueSummaryUpdated += LoadSummary;

            _refreshButton = new ButtonsViewModel.Button("Refresh", Resource.Drawable.refresh, delegate
            {
                RefreshClick();
            });
        }
        public override void OnResume()
        {
            base.OnResume();

            // The bar is rebuilt on each resume so that it shows only this fragment's Refresh
            // button.
            _buttonsViewModel.RefreshUI(() =>
            {
                _buttonsViewModel.ClearButtons();
                _buttonsViewModel.AddButton(_refreshButton);
            });
        }
        void RefreshClick()
        {
            // Throttles refreshing: with a last refresh at 10:00, a tap at 10:03 does nothing and
            // a tap at 10:05 refreshes.
            if ((DateTime.Now - _viewModel._lastRefreshTime).TotalMinutes >= 5)
            {
                // Shows the loading placeholder at once; the new summary is drawn later when the
                // view model raises its update event.
                LoadSummary(null);
                _viewModel.RefreshFatigueSummary();
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Unsubscribes so the view model no longer calls back into this fragment after it is
            // destroyed.
            _viewModel.OnFatigueSummaryUpdated -= LoadSummary;
        }
        /// <summary>
        /// Rebuilds the list from scratch. A null summary shows only a loading message, and a
        /// non-null summary shows a header followed by one row per limit that applies to the
        /// driver's scheme.
        /// </summary>
        void LoadSummary(FatigueSummary summary)
        {

            // All view work is posted to the UI thread, so it runs correctly whether the caller is
            // OnViewCreated, the refresh button or the view model's update event.
            this.Activity.RunOnUiThread(() =>
            {
                // Clearing first prevents each update from stacking a second copy of the rows.
                layDriverBreaches.RemoveAllViews();
                TextView text = new TextView(Activity);
                TableRow.LayoutParams textParams = new TableRow.LayoutParams();

                // The null summary is the loading state, and the method returns before any rows
                // are added.
                if (summary == null)
                {
                    text.Text = string.Format("Loading please wait...");
                    layDriverBreaches.AddView(text, -1, -2);
                    // The values -1 and -2 are the Android match-parent and wrap-content sizes,
                    // and each block of text is followed by a spacer of the list spacer height.
                    layDriverBreaches.AddView(new Space(Activity), -1, (this.Activity as BaseActivity).ViewModelMain.ListSpacerHeight);
                    (Activity as BaseActivity).SetGeneralTypeface(text);
                    return;
                }

                // The header shows the summary time converted to local time, the scheme name and
                // the minimum break text derived from IntType.
                text.Text = string.Format("As of {0} \nScheme: {1} (Minimum Break: {2})", summary.CurrentTime.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute), summary.SchemeName, FatigueModel.GetDurationText(summary.IntType));

                layDriverBreaches.AddView(text, -1, -2);
                layDriverBreaches.AddView(new Space(Activity), -1, (this.Activity as BaseActivity).ViewModelMain.ListSpacerHeight);
                (Activity as BaseActivity).SetGeneralTypeface(text);

                // Bold column header for the rows that follow: actual, allowed and remaining.
                AddRow(string.Empty, null, "Actual", null, "Allowed", null, "Remaining", null, true);

                #region Generic
                // Each limit row appears only when its allowed value or period is positive, so a
                // scheme that leaves a limit at zero shows no row for it.
                if (summary.Period1 > 0)
                    AddAllowedFlow(string.Format("Hrs in Period 1 ({0})", FatigueModel.GetBreakTextShort(summary.Period1)), summary.WorkHourInPeriod1, summary.WorkHourInPeriod1Allowed, true);
                if (summary.Period2 > 0)
                    AddAllowedFlow(string.Format("Hrs in Period 2 ({0})", FatigueModel.GetBreakTextShort(summary.Period2)), summary.WorkHourInPeriod2, summary.WorkHourInPeriod2Allowed, true);
                if (summary.Period3 > 0)
                    AddAllowedFlow(string.Format("Hrs in Period 3 ({0})", FatigueModel.GetBreakTextShort(summary.Period3)), summary.WorkHourInPeriod3, summary.WorkHourInPeriod3Allowed, true);
                if (summary.HrsSinceMajorBreakAllowed > 0)
                    AddAllowedFlow("Hrs Since Major Break", summary.HrsSinceMajorBreak, summary.HrsSinceMajorBreakAllowed, true);

                // Due-time rows are shown only for dates in 2015 or later. An earlier date, such
                // as a default date value, hides the row.
                if (summary.ContRestStartBy.Year >= 2015)
                    AddRow("Major Break Start By", null, summary.ContRestStartBy.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute), GetDueBrush(summary.ContRestStartBy, 60), null, null, null, null);

                if (summary.WorkHrsInLast24HrAllowed > 0)
                    AddAllowedFlow("Hrs In Last 24 hours", summary.WorkHrsInLast24Hr, summary.WorkHrsInLast24HrAllowed, true);
                // The Per 4 and Per 5 rows pass false for showRemain, so they show actual and
                // allowed without a remaining column.
                if (summary.Per4InDays > 0 && summary.HrsAllowedPer4 > 0)
                    AddAllowedFlow(string.Format("Hrs Last Per 4 ({0} days)", summary.Per4InDays), summary.HrsPer4, summary.HrsAllowedPer4, false);
                if (summary.Per5InDays > 0 && summary.HrsAllowedPer5 > 0)
                    AddAllowedFlow(string.Format("Hrs Last Per 5 ({0} days)", summary.Per5InDays), summary.HrsPer5, summary.HrsAllowedPer5, false);

                if (summary.HrsSince24HrBreakAllowed > 0)
                    AddAllowedFlow("Hrs since 24 hour break", summary.HrsSince24HrBreak, summary.HrsSince24HrBreakAllowed, true);
                if (summary.LongNightHourAllowed > 0)
                    AddAllowedFlow("Long Night Hours", summary.LongNightHour, summary.LongNightHourAllowed, true);
                
                // Same rule as the major-break row: a row is shown only when its date is in 2015
                // or later, and it is coloured by how close that time is.
                if (summary.First24HrStart.Year >= 2015)
                    AddRow("1st 24 Hour Break Start By", null, summary.First24HrStart.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute), GetDueBrush(summary.First24HrStart, 60), null, null, null, null);
                if (summary.Second24HrStart.Year >= 2015)
                    AddRow("2nd 24 Hour Break Start By", null, summary.Second24HrStart.ToLocalTime().ToLocalString(locality, DateTimeFormatType.ShortDayMonthYearHourMinute), GetDueBrush(summary.Second24HrStart, 60), null, null, null, null);
                #endregion

                #region QLD
                // The second header is added once if any of the night-rest rows below will appear;
                // each row then repeats its own part of this test.
                if ((summary.Per4InDays > 0 && summary.NightRestRequiredInPeriod4 > 0) ||
                    (summary.Per5InDays > 0 && summary.NightRestRequiredInPeriod5 > 0) ||
                    (summary.Per4InDays > 0 && summary.NightRestRequiredInPeriod4 > 0) ||
                    (summary.Per4InDays > 0 && summary.NightRestRequiredInPeriod4 > 0) ||
                    (summary.Per4InDays > 0 && summary.ConsecNightRestRequiredInPeriod4 > 0))
                {
                    // This header switches the columns to actual, required and remaining for the
                    // rest rows.
                    AddRow(string.Empty, null, "Actual", null, "Required", null, "Remaining", null, true);
                    if (summary.Per4InDays > 0 && summary.NightRestRequiredInPeriod4 > 0)
                    {
                        AddRequiredFlow(string.Format("Night Rest Last {0} Days", summary.Per4InDays), summary.NightRestInPeriod4, summary.NightRestRequiredInPeriod4);
                    }
                    if (summary.Per5InDays > 0 && summary.NightRestRequiredInPeriod5 > 0)
                    {
                        AddRequiredFlow(string.Format("Night Rest Last {0} Days", summary.Per5InDays), summary.NightRestInPeriod5, summary.NightRestRequiredInPeriod5);
                    }

                    if (summary.Per4InDays > 0 && summary.NightRestRequiredInPeriod4 > 0)
                    {
                        // This colour is either notice or plain text and never breach: notice when
                        // the required count is greater than the Extra value, otherwise plain
                        // text.
                        Color c = summary.NightRestRequiredInPeriod4 > summary.NightRestInPeriod4Extra ? Activity.Resources.GetColor(Resource.Color.fatigue_notice) : Activity.Resources.GetColor(Resource.Color.text);
                        // The label's day count is Per4InDays minus the required count. For
                        // example, with 7 days and 2 required, the label reads "Night Rest Last 5
                        // Days".
                        AddActualFlow(string.Format("Night Rest Last {0} Days", summary.Per4InDays - summary.NightRestRequiredInPeriod4), summary.NightRestInPeriod4Extra, c);
                    }

                    // The consecutive night-rest row and its Extra row are added together,
                    // coloured by the same notice-or-text rule as above.
                    if (summary.Per4InDays > 0 && summary.ConsecNightRestRequiredInPeriod4 > 0)
                    {
                        AddRequiredFlow(string.Format("Consec Night Rest Last {0} Days", summary.Per4InDays), summary.ConsecNightRestInPeriod4, summary.ConsecNightRestRequiredInPeriod4);
                        Color c = summary.ConsecNightRestRequiredInPeriod4 > summary.ConsecNightRestInPeriod4Extra ? Activity.Resources.GetColor(Resource.Color.fatigue_notice) : Activity.Resources.GetColor(Resource.Color.text);
                        AddActualFlow(string.Format("Consec Night Rest Last {0} Days", summary.Per4InDays - summary.ConsecNightRestRequiredInPeriod4), summary.ConsecNightRestInPeriod4Extra, c);
                    }
                }

                #endregion 
                });
        }
        /// <summary>
        /// Appends one four-column row, made of a description and three values, followed by a
        /// spacer. An empty or null text leaves that cell as the layout defines it, and a colour is
        /// applied only to a cell whose text was set.
        /// </summary>
        void AddRow(string text1, Color? colour1, string text2, Color? colour2, string text3, Color? colour3, string text4, Color? colour4, bool bold = false)
        {
            // When the host activity is not a BaseActivity, nothing is added at all.
            if (this.Activity is BaseActivity)
            {
                BaseActivity b = (this.Activity as BaseActivity);
                RelativeLayout r = new RelativeLayout(b);
                // The row container gets the activity's list item height, and it is added before
                // the item layout is inflated into it.
                layDriverBreaches.AddView(r, -1, b.ViewModelMain.ListItemHeight);
                layDriverBreaches.AddView(new Space(Activity), -1, (this.Activity as BaseActivity).ViewModelMain.ListSpacerHeight);

                // Inflating with r as the root attaches the item layout to r, so the views found
                // below live inside this row.
                View v = LayoutInflater.From(b).Inflate(Resource.Layout.FatigueSummaryItemLayout, r);
                TextView tvdesciption = v.FindViewById<TextView>(Resource.Id.tvDescription);
                TextView tvvalue1 = v.FindViewById<TextView>(Resource.Id.tvValue1);
                TextView tvvalue2 = v.FindViewById<TextView>(Resource.Id.tvValue2);
                TextView tvvalue3 = v.FindViewById<TextView>(Resource.Id.tvValue3);

                if (!string.IsNullOrEmpty(text1))
                {
                    tvdesciption.Text = text1;
                    if (colour1.HasValue)
                        tvdesciption.SetTextColor(colour1.Value);
                }

                if (!string.IsNullOrEmpty(text2))
                {
                    tvvalue1.Text = text2;
                    if (colour2.HasValue)
                        tvvalue1.SetTextColor(colour2.Value);
                }

                if (!string.IsNullOrEmpty(text3))
                {
                    tvvalue2.Text = text3;
                    if (colour3.HasValue)
                        tvvalue2.SetTextColor(colour3.Value);
                }

                if (!string.IsNullOrEmpty(text4))
                {
                    tvvalue3.Text = text4;
                    if (colour4.HasValue)
                        tvvalue3.SetTextColor(colour4.Value);
                }

                // The dialog typeface is applied first, so the bold style set below is the last
                // typeface change made to each cell.
                b.SetDialogTypeface(tvdesciption);
                b.SetDialogTypeface(tvvalue1);
                b.SetDialogTypeface(tvvalue2);
                b.SetDialogTypeface(tvvalue3);

                if (bold)
                {
                    tvdesciption.SetTypeface(null, TypefaceStyle.Bold);
                    tvvalue1.SetTypeface(null, TypefaceStyle.Bold);
                    tvvalue2.SetTypeface(null, TypefaceStyle.Bold);
                    tvvalue3.SetTypeface(null, TypefaceStyle.Bold);
                }
            }
        }
        /// <summary>
        /// Adds a row comparing an actual value with its allowed value. The actual and remaining
        /// cells share a colour from GetAllowedBrush, and remaining is clamped at zero: actual 640
        /// with allowed 630 shows remaining 0.
        /// </summary>
        void AddAllowedFlow(string description, int workHour, int workHourAllowed, bool showRemain)
        {
            // A tolerance of 60 means an actual value within 60 of the allowed value turns the
            // colour to notice.
            Color c = GetAllowedBrush(workHour, workHourAllowed, 60);
            if (showRemain)
            {
                AddRow(description, null,
                    FatigueModel.GetBreakTextShort(workHour), c,
                    FatigueModel.GetBreakTextShort(workHourAllowed), null,
                    FatigueModel.GetBreakTextShort(Math.Max(0, workHourAllowed - workHour)), c);
            }
            else
            {
                AddRow(description, null,
                    FatigueModel.GetBreakTextShort(workHour), c,
                    FatigueModel.GetBreakTextShort(workHourAllowed), null,
                    null, null);
            }
        }
        /// <summary>
        /// Adds a row comparing an actual count with a required count: breach when the actual count
        /// is below the required one, notice when they are equal, and plain text when it is above.
        /// For example, actual 2 with required 3 is breach.
        /// </summary>
        void AddRequiredFlow(string description, int actual, int required)
        {
            Color c;
            if (required > actual)
                c = Activity.Resources.GetColor(Resource.Color.fatigue_breach);
            else if (required == actual)
                c = Activity.Resources.GetColor(Resource.Color.fatigue_notice);
            else
                c = Activity.Resources.GetColor(Resource.Color.text);

            // The remaining cell is given an empty string, so AddRow leaves it unset and its
            // colour has no effect.
            AddRow(description, null,
                    actual.ToString(), c, required.ToString(), null,
                    string.Empty, c);
        }
        /// <summary>
        /// Fills only the actual cell; the empty strings for the other cells mean AddRow ignores
        /// the brush for them.
        /// </summary>
        void AddActualFlow(string description, int actual, Color brush)
        {
            AddRow(description, null,
                    actual.ToString(), brush, string.Empty, brush,
                    string.Empty, brush);
        }

        /// <summary>
        /// Picks a colour for a value against its limit. For example, with allowed 630 and
        /// tolerance 60, actual 640 gives breach, 600 gives notice because 600 is at least 570, and
        /// 500 gives plain text.
        /// </summary>
        public Color GetAllowedBrush(int actual, int allowed, int tolerance)
        {
            if (actual > allowed)
                return Activity.Resources.GetColor(Resource.Color.fatigue_breach);

            // Both bounds are inclusive: an actual value exactly at allowed minus the tolerance,
            // or exactly at allowed, gives notice.
            if (actual >= (allowed - tolerance))
                return Activity.Resources.GetColor(Resource.Color.fatigue_notice);

            return Activity.Resources.GetColor(Resource.Color.text);
        }
        /// <summary>
        /// Colours a due time compared against the current UTC time, so utcDueTime is expected in
        /// UTC. The tolerance is in minutes.
        /// </summary>
        public Color GetDueBrush(DateTime utcDueTime, int tolerance)
        {
            // A due time already passed gives breach.
            if (DateTime.UtcNow > utcDueTime)
                return Activity.Resources.GetColor(Resource.Color.fatigue_breach);

            // Within the tolerance before the due time gives notice. For example, with a due time
            // of 14:00 and a tolerance of 60, a current time of 13:15 gives notice and 12:30 gives
            // plain text.
            if (DateTime.UtcNow >= utcDueTime.AddMinutes(-1 * tolerance))
                return Activity.Resources.GetColor(Resource.Color.fatigue_notice);

            return Activity.Resources.GetColor(Resource.Color.text);
        }
    }
}

/*
 * Binds the legs of a ShellJob into list rows, each showing a title, a one-line address,
 * arrive/depart times and a status icon. GetView fills each row from the leg at that position. The
 * job supplies the title, and the adapter builds the address and time text itself. For signalled
 * legs, IsPickupImage chooses between the pickup and destination icons. The locality used to
 * format times is resolved once from the shared StatusBarViewModel when the adapter is created.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Services.Models.Jobs;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using Android.Views;

namespace MelbeMex.Transport.Mobile.Logistics.Adapters
{
    /// <summary>
    /// Each row reflects one ILeg, and the job is only used to build row titles.
    /// </summary>
    public class LegAdapter : ArrayAdapter<ILeg>
    {
        private readonly BaseActivity _activity;
        private readonly IList<ILeg> _legs;
        private readonly int _resourceId;
        private readonly ShellJob _job;
        /// <summary>
        /// Field initializers run before the constructor body, so StatusBarViewModel must already
        /// be registered in the service container when an adapter is created; Locality is read here
        /// once, not per row.
        /// </summary>
        readonly Data.Locality locality = Utilities.ServiceContainer.Resolve<StatusBarViewModel>().Locality;
        public LegAdapter(BaseActivity activity, int resourceId, List<ILeg> legs, ShellJob job) : base(activity, resourceId, legs)
        {
            _activity = activity;
            // _legs is the same list handed to the base adapter, and Count and GetView read from
            // it directly.
            _legs = legs;
            _resourceId = resourceId;
            _job = job;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ILeg leg = null;
            var view = convertView; // re-use an existing view, if one is available
            if (view == null) // otherwise create a new one
            {
                view = Context.GetSystemService(Context.LayoutInflaterService).JavaCast<LayoutInflater>().Inflate(_resourceId, parent, false);
            }

            // A position past the end leaves leg null, so the view is returned unfilled rather
            // than throwing.
            if (_legs.Count > position)
            {
                leg = _legs[position];
            }

            if (leg == null)
            {
                return view;
            }

            var legListItemTitle = view.FindViewById<TextView>(Resource.Id.legListItemTitle);
            var legListItemAddress = view.FindViewById<TextView>(Resource.Id.legListItemAddress);
            var legListItemTime = view.FindViewById<TextView>(Resource.Id.legListItemTime);

            legListItemTitle.Text = FormatTitle(leg);
            legListItemAddress.Text = FormatAddress(leg);
            legListItemTime.Text = FormatTime(leg);
            var legIcon = view.FindViewById<ImageView>(Resource.Id.legIcon);
            // Signalled legs get an arrival-style icon whose variant comes from IsPickupImage,
            // acknowledged and completed legs share the completed icon, and any other status falls
            // back to the unloaded icon.
            switch (leg.Status)
            {
                case LegStatus.ArriveSignalled:
                    if (IsPickupImage(leg))
                    {
                        legIcon.SetImageResource(Resource.Drawable.arrived_at_job);
                    }
                    else
                    {
                        legIcon.SetImageResource(Resource.Drawable.arrived_at_destination);
                    }
                    break;
                // Depart-signalled uses the same icon pair as arrive-signalled, so the icon alone
                // does not tell the two apart.
                case LegStatus.DepartSignalled:
                    if (IsPickupImage(leg))
                    {
                        legIcon.SetImageResource(Resource.Drawable.arrived_at_job);
                    }
                    else
                    {
                        legIcon.SetImageResource(Resource.Drawable.arrived_at_destination);
                    }
                    break;
                case LegStatus.ArriveAcknowledged:
                case LegStatus.DepartureAcknowledged:
                case LegStatus.Completed:
                    legIcon.SetImageResource(Resource.Drawable.completed_job);
                    break;
                default:
                    legIcon.SetImageResource(Resource.Drawable.job_unloaded);
                    break;
            }
            _activity.SetGeneralTypeface(view);
            // The height is set on every bind, so a recycled view always gets the same size; for
            // example, a ListItemHeight of 60 gives a row 120 high.
            view.LayoutParameters = new AbsListView.LayoutParams(ViewGroup.LayoutParams.MatchParent, _activity.ViewModelMain.ListItemHeight * 2);
            return view;

        }

        public override int Count
        {
            get
            {
                return _legs.Count;
            }
        }

        /// <summary>
        /// Returns true for pickup (arrived_at_job) icons: every Load leg, and any Forward leg with
        /// at least one action whose first action is Handover or which has any TransportIn action.
        /// Every other leg uses the destination icon.
        /// </summary>
        private bool IsPickupImage(ILeg leg)
        {
            if (leg.LegType == LegTypes.Load)
            {
                return true;
            }
            // for forward legs, if the 1st action is Handover, gets the pickup arrive/depart image
            if (leg.LegType == LegTypes.Forward && leg.ActionsCount > 0)
            {
                // The ActionsCount > 0 check above guarantees that index 0 exists.
                if (leg[0].LegActionType == LegActionTypes.Handover)
                {
                    return true;
                }

                // if the leg has a TransportIn action, use the pickup images instead.
                if (ShellJob.GetLegActionOfType(leg, LegActionTypes.TransportIn) != null)
                {
                    return true;
                }
            }
            return false;
        }

        private string FormatTitle(ILeg leg)
        {
            // The title text comes entirely from ShellJob.FormatTitle.
            var legTitle = _job.FormatTitle(leg);
            return legTitle;
        }

        /// <summary>
        /// Joins the name and address, keeps at most three lines (the name plus the first two
        /// address lines), then flattens them into one comma-separated line.
        /// </summary>
        private string FormatAddress(ILeg leg)
        {
            var locationAddress = String.Format("{0}\n{1}", leg.Location.Name, leg.Location.Address);
            var firstIndex = locationAddress.IndexOf("\n");
            if (firstIndex != -1)
            {
                var secondIndex = locationAddress.IndexOf("\n", firstIndex + 1);
                if (secondIndex != -1)
                {
                    var thirdIndex = locationAddress.IndexOf("\n", secondIndex + 1);
                    if (thirdIndex != -1)
                    {
                        // Example: name "Depot" and address "1 Main St\nTown\nRegion" give
                        // "Depot\n1 Main St\nTown\nRegion". The third newline sits before
                        // "Region", so the text is cut to "Depot\n1 Main St\nTown", which later
                        // becomes "Depot, 1 Main St, Town".
                        locationAddress = locationAddress.Substring(0, thirdIndex);
                    }
                }
            }
            locationAddress = locationAddress.Replace("\n", ", ");
            // An empty line between two others leaves ", , ", which this collapses; for example
            // "Depot\n\nTown" becomes "Depot, , Town" and then "Depot, Town".
            locationAddress = locationAddress.Replace(", ,", ",");
            
            return locationAddress.Trim();
        }

        /// <summary>
        /// DateTime.MinValue marks an unset time. With only arrival set the text is "Arrive: X",
        /// with only departure "Depart: Y", with both "Arrive: X Depart: Y", and with neither an
        /// empty string.
        /// </summary>
        private string FormatTime(ILeg leg)
        {
            string timeStr = string.Empty;
            if (!leg.Time.ArriveTime.Equals(DateTime.MinValue))
            {
                // The time is converted to local time before it is formatted with the cached
                // locality.
                timeStr = String.Format("Arrive: {0}", Utility.ToLocalString(leg.Time.ArriveTime.ToLocalTime(), locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
            }
            if (!leg.Time.DepartTime.Equals(DateTime.MinValue))
            {
                if (timeStr.Equals(string.Empty))
                {
                    timeStr = String.Format("Depart: {0}", Utility.ToLocalString(leg.Time.DepartTime.ToLocalTime(), locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond));
                }
                else
                {
                    // Placeholder {1} is the earlier arrival text, so it ends up in front of the
                    // departure part.
                    timeStr = String.Format("{1} Depart: {0}", Utility.ToLocalString(leg.Time.DepartTime.ToLocalTime(), locality, DateTimeFormatType.ShortDayMonthYearHourMinuteSecond), timeStr);
                }
            }
            return timeStr;
        }

    }
}

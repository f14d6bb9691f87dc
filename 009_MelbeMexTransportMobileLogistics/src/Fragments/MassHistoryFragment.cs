/*
 * Shows past mass declarations in a list fed by MassHistoryAdapter from MassHistoryViewModel.
 * Tapping a row copies that declaration into the current vehicle through the view model and pops
 * this fragment off the back stack. A failed copy keeps the screen open and shows an error, with a
 * specific message when the declaration's scheme is no longer assigned.
 */
using System;
using Android.App;
using Android.Database;
using Android.OS;
using Android.Views;
using Android.Widget;
using log4net;
using MelbeMex.Transport.Mobile.Logistics.Activities;
using MelbeMex.Transport.Mobile.Logistics.Adapters;
using MelbeMex.Transport.Mobile.Logistics.Data.Mass;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;
using System.Linq;

namespace MelbeMex.Transport.Mobile.Logistics.Fragments
{
    /// <summary>
    /// Displays list of historic mass declarations.
    /// </summary>
    public class MassHistoryFragment : Fragment
    {
        private ILog _log = LogManager.GetLogger(typeof(MassHistoryFragment));

        private readonly ButtonsViewModel _buttonsViewModel = ServiceContainer.Resolve<ButtonsViewModel>();
        private readonly MassHistoryViewModel _viewModel = ServiceContainer.Resolve<MassHistoryViewModel>();

        /// <summary>
        /// Set by a cast in OnAttach. It is used without a null check for the adapter, the typeface
        /// and error messages, so the host must derive from BaseActivity.
        /// </summary>
        private BaseActivity _activity;
        private ListView _massListView;

        public override void OnAttach(Activity activity)
        {
            _log.Debug("MassHistoryFragment OnAttach");
            base.OnAttach(activity);

            _activity = activity as BaseActivity;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.MassHistoryLayout, container, false);

            return view;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            _log.Debug("MassHistoryFragment ViewCreated");

            _massListView = View.FindViewById<ListView>(Resource.Id.massHistoryListView);
            _massListView.ItemClick += (sender, e) => 
            {
                MassHistorySelected(e.Position);
            };
            // The adapter is given the view model itself, so rows come from the same History that
            // MassHistorySelected indexes.
            _massListView.Adapter = new MassHistoryAdapter(_activity, Resource.Layout.MassHistoryItemLayout, _viewModel);

            _activity.SetTitleTypeface(view.FindViewById<TextView>(Resource.Id.tvTitle));
        }

        private void MassHistorySelected(int position)
        {
            // ElementAtOrDefault returns null for a position outside History, so such a tap is
            // ignored.
            HistoricVehicleMass historicMass = _viewModel.History.ElementAtOrDefault(position);
            if (historicMass != null)
            {
                try
                {
                    _viewModel.SetCurrentVehicleFromHistory(historicMass.DeclaredVehicleMass);
                    // Popping happens only after the copy succeeds, so any failure keeps the list
                    // on screen.
                    FragmentManager.PopBackStack();
                }
                catch (SchemeNotFoundException ex)
                {
                    // A missing scheme is an expected case, logged at Debug. Any other exception
                    // is logged at Error with a generic message.
                    string errMsg = "Failed to copy historic declaration. This scheme is no longer assigned to this vehicle";
                    _log.Debug(errMsg, ex);
                    _activity.Message("Error", errMsg);
                }
                catch (Exception ex)
                {
                    string errMsg = "Failed to copy historic declaration";
                    _log.Error(errMsg, ex);
                    _activity.Message("Error", errMsg);
                }
            }
        }
    }
}

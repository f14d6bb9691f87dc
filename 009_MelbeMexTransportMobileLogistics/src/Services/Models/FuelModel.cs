/*
 * Tracks fuel burned and distance travelled per ignition-on trip for the current profile, and
 * turns them into fuel-per-distance figures. Run wires the model to ignition changes from the
 * status model, engine readings from the M16 service, fuel type list arrivals and burn-rate target
 * changes on the profile. Ignition on creates a TripFuelUsage row seeded from the latest engine
 * data, or defers creation until the next reading if none is available. Each engine reading then
 * moves the trip's end counters forward within rate limits and saves the row, and ignition off
 * clears its current flag and drops it from memory. The open trip is shared by these handlers and
 * guarded by _currentTripSync, while the averages are read back from stored rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.M16;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using MelbeMex.Transport.Mobile.Logistics.ViewModels;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public class FuelModel : BaseModel, IFuelModel, IRunnable
    {
        private ILog _log = LogManager.GetLogger(typeof(FuelModel));
        private LogisticsViewModel _logisticsViewModel;
        private CurrentProfileService _currentProfile;
        private IStatusModel _statusModel;
        private IM16Service _m16Service;

        /// <summary>
        /// Guards _currentTrip and its counters, which the ignition, engine data and query paths
        /// all touch.
        /// </summary>
        private readonly object _currentTripSync = new object();
        /// <summary>
        /// The trip in progress, or null when none is open.
        /// </summary>
        private TripFuelUsage _currentTrip;
        /// <summary>
        /// Set when a trip should start but no engine data was available yet; the next
        /// EngineDataArrived call consumes it.
        /// </summary>
        private bool _startTripWhenEngineDataReceived = false;

        public event EngineDataUpdated OnEngineDataForFuel;
        public event FuelBurnRateTargetChanged OnFuelBurnRateTargetChanged;

        public float NominatedFuelUsage => _currentProfile.FuelBurnRateTarget;

        public int CurrentTripTotalFuel
        {
            get
            {
                // With no open trip the total stays 0, and a negative difference (FuelEnd below
                // FuelStart, e.g. 1185 - 1200 = -15) is also reported as 0.
                var total = 0;
                lock (_currentTripSync)
                {
                    if (_currentTrip != null)
                    {
                        total = _currentTrip.FuelEnd - _currentTrip.FuelStart;
                    }
                }
                if (total < 0)
                    total = 0;
                return total;
            }
        }

        public ListId FuelTypeListId { get; private set; }

        public override void Initialise(string name, IConfigSection configSection)
        {
            base.Initialise(name, configSection);
        }

        public void Run()
        {
            // Run must be called before the other members, because the profile, status model and
            // M16 service fields stay null until it resolves them.
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _currentProfile = ServicesList.Instance["CurrentProfile"] as CurrentProfileService;
            _currentProfile.OnFuelBurnRateTargetChanged += CurrentProfile_OnFuelBurnRateChanged;

            var models = ServicesList.Instance["Models"] as IModelList;
            var mcc = ServicesList.Instance["Mcc"] as MelbeMex.Transport.Mobile.Logistics.Services.Comms.InterfaceCommsService;
            mcc.DataHandler.OnFuelTypesListReceived += DataHandler_OnFuelTypesListReceived;


            //Get the status model and identfy ignition events so we can stop and start trips
            _statusModel = models.GetModel("Status") as IStatusModel;

            if (_statusModel != null)
            {
                _statusModel.OnIgnitionChanged += IgnitionChanged;
            }

            //Get the M16 service so we can request engine values for actual fuel usage calculation
            _m16Service = ServicesList.Instance["M16"] as IM16Service;

            if (_m16Service != null)
            {
                _m16Service.OnEngineData += EngineDataArrived;
            }

            //Find if there is a current trip
            var currentTrip = Database.GetConnection(System.Threading.CancellationToken.None).Table<TripFuelUsage>().Where(f => f.ProfileId == _currentProfile.CurrentProfileId && f.CurrentTrip).ToListAsync();
            currentTrip.Wait();

            if (currentTrip.Result.Count > 0)
            {
                lock (_currentTripSync)
                {
                    // If several rows are flagged, only the first is resumed.
                    _currentTrip = currentTrip.Result[0];
                }

                //This situation shouldnt really exist but recover anyhow by stopping the trip
                if (_statusModel.Ignition != TriStateStatus.Connected_On)
                {
                    // A resumed trip with ignition not on is closed straight away rather than
                    // extended.
                    StopTrip();
                }
            }
            else
            {
                //If ignition on the start the trip
                if (_statusModel.Ignition == TriStateStatus.Connected_On)
                {
                    // CurrentEngineData may be null here, in which case StartTrip defers creation
                    // to the next engine reading.
                    StartTrip(_m16Service.CurrentEngineData);
                }
            }

            var listModel = GetModel<ListModel>("Lists");
            // Only a positive list id is looked up; if the list isn't held locally the id falls
            // back to ListId(0, 0).
            if (_currentProfile?.FuelTypeListId > 0)
            {
                FuelTypeListId = listModel.GetListNoDownload(new ListId(_currentProfile.FuelTypeListId, -1))?.Id ?? new ListId(0, 0);
            }
        }

        private void DataHandler_OnFuelTypesListReceived(MelbeMex.Transport.GenericProtocol.Logistics.Lists.IList data)
        {
            // A newly received fuel types list replaces whatever id Run resolved.
            FuelTypeListId = data.Id;
        }
        /// <summary>
        /// Gets the average fuel usage for a given date.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public double GetAvgFuelUsage(DateTime date)
        {
            try
            {
                //Get trips for the day related to the current profile
                var trips = Database.GetConnection(System.Threading.CancellationToken.None).Table<TripFuelUsage>().Where(f =>
                    f.ProfileId == _currentProfile.CurrentProfileId).ToListAsync();
                trips.Wait();

                // All of the profile's trips are loaded, then filtered in memory to those whose
                // End falls on the given calendar day.
                var filteredTrips = trips.Result.Where(f => f.End.Day == date.Day && f.End.Month == date.Month && f.End.Year == date.Year).ToList();

                int totalFuel = 0;
                double totalDistance = 0d;
                // Each trip uses ECM distance when positive, else GPS distance; trips without
                // positive fuel or any positive distance add nothing.
                foreach (var t in filteredTrips)
                {
                    var fuel = t.FuelEnd - t.FuelStart;
                    var ecmDist = t.DistanceECMEnd - t.DistanceECMStart;
                    var gpsDist = t.DistanceGPSEnd - t.DistanceGPSStart;

                    //Prefer to use ECM for odo
                    if (fuel > 0 && ecmDist > 0)
                    {
                        totalFuel += fuel;
                        totalDistance += ecmDist;
                    }
                    //otherwise fallback to GPS. wont be very accurate because of quantisation
                    else if (fuel > 0 && gpsDist > 0)
                    {
                        totalFuel += fuel;
                        totalDistance += (double)gpsDist;
                    }
                }

                //Calculate the avg
                if (totalDistance > 0)
                {
                    // The result is pooled fuel over pooled distance, not a mean of per-trip
                    // ratios: trips of 10/100 and 30/100 give 40 / 200 = 0.2.
                    return totalFuel / totalDistance;
                }

                return 0.0;
            }
            catch (Exception ex)
            {
                // Any failure, including a failed query, yields 0.
                _log.Debug("FuelModel.GetAvgFuelUsage: " + ex.Message);
                return 0.0;
            }
        }

        /// <summary>
        /// Falls back in order: the open trip by ECM distance, the open trip by GPS distance,
        /// today's average, then yesterday's average.
        /// </summary>
        public double GetLastTripFuelUsage()
        {
            try
            {
                if (_currentTrip != null)
                {
                    var currentTripFuel = 0;
                    var currentTripDistanceECM = 0.0;
                    var currentTripDistanceGPS = 0.0M;
                    // Counters are copied under the lock so the three differences come from one
                    // consistent snapshot.
                    lock (_currentTripSync)
                    {
                        currentTripFuel = _currentTrip.FuelEnd - _currentTrip.FuelStart;
                        currentTripDistanceECM = _currentTrip.DistanceECMEnd - _currentTrip.DistanceECMStart;
                        currentTripDistanceGPS = _currentTrip.DistanceGPSEnd - _currentTrip.DistanceGPSStart;
                    }

                    if (currentTripFuel > 0 && currentTripDistanceECM > 0)
                        return currentTripFuel / currentTripDistanceECM;

                    if (currentTripFuel > 0 && currentTripDistanceGPS > 0)
                        return currentTripFuel / (double)currentTripDistanceGPS;
                }

                var avgFuel = GetAvgFuelUsage(DateTime.Today);
                if (avgFuel > 0)
                    return avgFuel;

                // Yesterday's value is returned even when it is 0.
                return GetAvgFuelUsage(DateTime.Today.AddDays(-1));
            }
            catch
            {
                return 0.0;
            }
        }

        private void IgnitionChanged(TriStateStatus ignition)
        {
            // Only Connected_On starts a trip; every other state, including unknown ones, closes
            // an open trip.
            if (ignition == TriStateStatus.Connected_On)
            {
                StartTrip(_m16Service.CurrentEngineData);
            }
            else
            {
                if (_currentTrip != null)
                {
                    StopTrip();
                }
            }
        }

        /// <summary>
        /// Extends the open trip from each reading, or starts a deferred trip when the flag is set
        /// and no trip is open.
        /// </summary>
        private void EngineDataArrived(EngineData engineData)
        {
            //If trip not null then update trip data
            if (_currentTrip != null)
            {
                bool updated = false;
                lock (_currentTripSync)
                {
                    // Re-checked inside the lock because StopTrip may have cleared the trip after
                    // the outer check.
                    if (_currentTrip == null)
                        return;
                    _currentTrip.End = DateTime.Now;
                    // Elapsed time as a TimeSpan; the limits below divide by its TotalMinutes.
                    var totalMinutesInTrip = _currentTrip.End - _currentTrip.Start;
                    if (_currentTrip.FuelEnd != engineData.TotalFuel)
                    {
                        // A zero start counter is treated as unset and replaced by this reading,
                        // so the trip measures from here.
                        if (_currentTrip.FuelStart == 0)
                            _currentTrip.FuelStart = engineData.TotalFuel;
                        var fuelUsedForTrip = (engineData.TotalFuel - _currentTrip.FuelStart);
                        //Dont allow more than 100l/hr to be burnt as should only ever be 20l/hr or so for a semi-trailer
                        if (fuelUsedForTrip > 0 && fuelUsedForTrip / totalMinutesInTrip.TotalMinutes < 100.0 / 60.0)
                        {
                            _currentTrip.FuelEnd = engineData.TotalFuel;
                            updated = true;
                        }
                    }

                    if (_currentTrip.DistanceECMEnd != engineData.Odometer)
                    {
                        if (_currentTrip.DistanceECMStart == 0)
                            _currentTrip.DistanceECMStart = engineData.Odometer;
                        var distanceInTrip = engineData.Odometer - _currentTrip.DistanceECMStart;
                        //we do not allow more than 120km per hr. this is to cater for unrealistic readings as we allow dev to be
                        //taken to a job, which may be few hundred km away
                        if (distanceInTrip > 0 && distanceInTrip / totalMinutesInTrip.TotalMinutes < (120.0 / 60.0))
                        {
                            _currentTrip.DistanceECMEnd = engineData.Odometer;
                            updated = true;
                        }
                    }

                    if (_currentTrip.DistanceGPSEnd != engineData.GpsOdometer)
                    {
                        if (_currentTrip.DistanceGPSStart == 0)
                            _currentTrip.DistanceGPSStart = engineData.GpsOdometer;
                        var gpsDistanceInTrip = engineData.GpsOdometer - _currentTrip.DistanceGPSStart;
                        //we do not allow more than 120km per hr. this is to cater for unrealistic readings as we allow dev to be
                        //taken to a job, which may be few hundred km away
                        if (gpsDistanceInTrip > 0 && (double)gpsDistanceInTrip / totalMinutesInTrip.TotalMinutes < (120.0 / 60.0))
                        {
                            _currentTrip.DistanceGPSEnd = engineData.GpsOdometer;
                            updated = true;
                        }
                    }

                    // The row is saved on every reading, since End always moves; the save isn't
                    // awaited.
                    Database.GetConnection(System.Threading.CancellationToken.None).UpdateAsync(_currentTrip);
                }

                // Listeners are told only when at least one end counter was accepted, and only
                // after the lock is released.
                if (OnEngineDataForFuel != null && updated)
                {
                    OnEngineDataForFuel(engineData);
                }
            }
            else if (_startTripWhenEngineDataReceived)
            {
                // Clearing the flag first means one deferred request starts at most one trip.
                _startTripWhenEngineDataReceived = false;
                StartTrip(engineData);
            }
        }

        private void StartTrip(EngineData data)
        {
            // Without engine data there is nothing to seed the counters from, so the start is
            // deferred.
            if (data == null)
            {
                _startTripWhenEngineDataReceived = true;
                return;
            }

            var startTime = DateTime.Now;
            lock (_currentTripSync)
            {
                // Start and end values are equal, so every trip difference reads zero until later
                // readings are accepted.
                _currentTrip = new TripFuelUsage
                {
                    CurrentTrip = true,
                    Start = startTime,
                    End = startTime,
                    ProfileId = _currentProfile.CurrentProfileId,
                    FuelStart = data.TotalFuel,
                    FuelEnd = data.TotalFuel,
                    DistanceECMStart = data.Odometer,
                    DistanceECMEnd = data.Odometer,
                    DistanceGPSStart = data.GpsOdometer,
                    DistanceGPSEnd = data.GpsOdometer
                };
                // The insert isn't awaited; later updates go against the same object.
                Database.GetConnection(System.Threading.CancellationToken.None).InsertAsync(_currentTrip);
            }
        }

        private void StopTrip()
        {
            lock (_currentTripSync)
            {
                // The row is kept with its current flag off, so Run won't resume it but the daily
                // averages still count it.
                _currentTrip.CurrentTrip = false;
                Database.GetConnection(System.Threading.CancellationToken.None).UpdateAsync(_currentTrip);
                _currentTrip = null;
            }
        }

        private void CurrentProfile_OnFuelBurnRateChanged()
        {
            if (OnFuelBurnRateTargetChanged != null)
            {
                // Relays the profile's burn-rate target change to this model's listeners.
                OnFuelBurnRateTargetChanged();
            }
        }
    }
}

/*
 * Holds one driver's points data: the current deductions, which start at a score of 100, a history
 * of deductions keyed by date, and weekly graph data per label that is cached in memory and stored
 * through the SQLite connection for the current profile. Lookups return cached data when they have
 * it; otherwise they ask the MCC interface to request it from the server and return null, and the
 * answers come back through UpdateHistory and SaveLabelData. Until LoadData has filled the graph
 * cache, graph lookups miss and go to the server. When the current deductions raise their change
 * event, every graph gets the new score and OnGraphDataUpdated fires at most once.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.GenericProtocol.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    /// <summary>
    /// holds a drivers deductions, history, grpah data
    /// </summary>
    public class DriverPointsHistory 
    {
        private static ILog _log = LogManager.GetLogger(typeof(DriverPointsHistory));

        public delegate void GraphDataUpdated(DriverPointsHistory driverHistory);
        public event GraphDataUpdated OnGraphDataUpdated;

        private int _id;
        private DriverDeductions _deductions;
        private Dictionary<DateTime, DriverDeductions> _detailedHistory;
        private Dictionary<int, LabelGraphData> _graphData;
        DriverPointsMcc _mccInterface;

        public int Id
        {
            get { return _id;  }
        }

        public int CurrentScore
        {
            // Throws if CurrentDeductions has been set to null, because the setter accepts null.
            get { return _deductions.Score;  }
        }

        public DriverDeductions CurrentDeductions
        { 
            get { return _deductions; }
            set
            {
                // The handler is detached from the old object before the new one is stored, so
                // replaced deductions no longer update the graphs. With null, nothing stays
                // subscribed.
                if (_deductions != null)
                    _deductions.OnDeductionsChanged -= DeductionsChanged;
                _deductions = value;
                if (_deductions != null)
                    _deductions.OnDeductionsChanged += DeductionsChanged;
            }
        }

        public DriverPointsMcc MccInterface
        {
            set { _mccInterface = value; }
        }

        public DriverPointsHistory(int driverId)
        {
            _id = driverId;
            // Default deductions: full score of 100 and no rule breaks, until the caller replaces
            // them through CurrentDeductions.
            _deductions = new DriverDeductions
            {
                Score = 100,
                Deductions = new List<RuleBreakData>(),
                DriverId = driverId
            };
            // The constructor assigns the field directly, skipping the setter, so it subscribes
            // here itself.
            _deductions.OnDeductionsChanged += DeductionsChanged;

            _detailedHistory = new Dictionary<DateTime, DriverDeductions>();
            _graphData = new Dictionary<int, LabelGraphData>();
        }

        #region public methods

        /// <summary>
        /// Checks to see if any point need to be removed
        /// </summary>
        public void CheckForExpiredDeductions()
        {
            _deductions.RemoveExpiredDeductions();
        }

        /// <summary>
        /// Gets the drivers points history for a week
        /// </summary>
        /// <returns>The history.</returns>
        /// <param name="date">Date.</param>
        public DriverDeductions GetHistory(DateTime date)
        {
            //if we have the data return it
            if (_detailedHistory.ContainsKey(date))
            {
                // Dictionary lookup needs exact DateTime equality, so the time of day must match
                // the stored key as well.
                return _detailedHistory[date];
            }

            //otherwise request it from the server
            else if (_mccInterface != null)
            {
                _mccInterface.RequestDriverHistory(_id, date);
            }

            // Null means the data is not cached yet. The request has been sent, or there is no
            // interface to send it, and callers must ask again after UpdateHistory has stored the
            // reply.
            return null;
        }

        public void UpdateHistory(DriverDeductions deductions, DateTime date)
        {
            if (_detailedHistory.ContainsKey(date))
            {
                // On replace, the existing entry's Id is copied onto the new object so it keeps
                // the same record identity.
                deductions.Id = _detailedHistory[date].Id;
                _detailedHistory[date] = deductions;
            } else
            {
                _detailedHistory.Add(date, deductions);
            }
        }

        /// <summary>
        /// Gets the label data.
        /// </summary>
        /// <returns>The label data.</returns>
        /// <param name="labelId">Label identifier.</param>
        /// <param name="startOfWeek">Start of week.</param>
        public LabelDataForWeek GetLabelData(int labelId, DateTime startOfWeek)
        {
            //if we have the data return it
            if (_graphData.ContainsKey(labelId))
            {
                var data = _graphData[labelId].GetDataForWeek(startOfWeek);
                // A partial week is still returned, and a fresh request covers seven days from
                // startOfWeek. For example, a Monday start asks up to the following Monday.
                if (!data.HasAllData)
                {
                    if (_mccInterface != null)
                        _mccInterface.RequestGraphData(_id, labelId, startOfWeek, startOfWeek.AddDays(7));
                }
                return data;
            }

            //otherwise request it from the server
            else if (_mccInterface != null)
            {
                _mccInterface.RequestGraphData(_id, labelId, startOfWeek, startOfWeek.AddDays(7));
            }

            // Unknown label: nothing cached yet, so the caller gets null and must retry once
            // SaveLabelData has stored the reply.
            return null;
        }

        public async Task SaveLabelData(int labelId, LabelTypes labelType, LabelDataForWeek data)
        {
            var profileId = (ServicesList.Instance["CurrentProfile"] as CurrentProfileService).CurrentProfileId;
            var db = Database.GetConnection(System.Threading.CancellationToken.None);

            //if we dont have a data set for this type already
            if (!_graphData.ContainsKey(labelId))
            {
                var newLabelData = new LabelGraphData
                {
                    LabelGraphId = labelId,
                    LabelType = labelType,
                    ProfileId = profileId,
                    DriverId = _id,
                    Data = new List<LabelDataForWeek>()
                };

                // The new graph record is inserted first so that its Id can be stamped as
                // LabelGraphDataId on the week rows saved below.
                await db.InsertAsync(newLabelData);

                _graphData.Add(labelId, newLabelData);
            }

            //add the data to the current list and rebind the graph
            _graphData[labelId].AddData(data);

            //save down the data
            data.ProfileId = profileId;
            // Profile and driver ids are stamped on each week row so that ClearGraphData and
            // LoadData can select them.
            data.DriverId = _id;
            data.LabelGraphDataId = _graphData[labelId].Id;
            await db.InsertAsync(data);
        }

        /// <summary>
        /// Clears the graph data.
        /// </summary>
        public async Task ClearGraphData()
        {
            _graphData.Clear();
            var db = Database.GetConnection(System.Threading.CancellationToken.None);
            var profileId = (ServicesList.Instance["CurrentProfile"] as CurrentProfileService).CurrentProfileId;
            // Only rows for this profile and driver are removed. The memory cache was already
            // emptied above.
            await db.ExecuteAsync("DELETE FROM LabelGraphData WHERE ProfileId = ? AND DriverId = ?", profileId, _id);
            await db.ExecuteAsync("DELETE FROM LabelDataForWeek WHERE ProfileId = ? AND DriverId = ?", profileId, _id);
        }

        public async Task LoadData()
        {
            var profileId = (ServicesList.Instance["CurrentProfile"] as CurrentProfileService).CurrentProfileId;
            var db = Database.GetConnection(System.Threading.CancellationToken.None);

            var graphUpdates = await db.Table<LabelGraphData>().Where(c=>c.ProfileId == profileId && c.DriverId == _id).ToListAsync();

            // The cache is cleared only after the query returns, so a failed query leaves the old
            // cache in place.
            _graphData.Clear();
            foreach (var data in graphUpdates)
            {
                // Each LabelGraphId must be unique for this profile and driver: a duplicate row
                // makes Add throw and stops the load part way.
                _graphData.Add(data.LabelGraphId, data);
                // Week rows are linked by the graph record's database Id, not by its label id.
                var data_graph = await db.Table<LabelDataForWeek>().Where(c => c.LabelGraphDataId == data.Id).ToListAsync();
                data.Data = data_graph;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Rasise if the driver deductions have changed
        /// used to rebind the badges
        /// </summary>
        /// <param name="deductions">Deductions.</param>
        void DeductionsChanged(DriverDeductions deductions)
        {
            _log.InfoFormat("Deductions changed - {0}", deductions.Score);

            bool graphUpdated = false;

            //update the graph information
            foreach (var graphData in _graphData.Values)
            {
                // Every graph is updated even after one reports a change, so that all of them
                // carry the new score before the single event is raised.
                if (graphData.UpdateDriverScore(deductions.Score))
                {
                    _log.Info("graph Updated");
                    graphUpdated = true;
                }
            }

            //if the graph was updated
            if (graphUpdated && OnGraphDataUpdated != null)
            {
                OnGraphDataUpdated(this);
            }
        }

        #endregion
    }
}

/*
 * Keeps a driver's running score and the rule breaks that lowered it. Adding a break subtracts its
 * Points from Score, and removing an expired break adds them back. Each add and each update raises
 * OnDeductionsChanged; RemoveExpiredDeductions raises it only when it removed at least one break.
 * SaveDeductions writes this row first, then stores each break as a RuleBreakData row carrying
 * this row's Id. Deductions must be set to a list before any add or remove method is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SQLite;
using MelbeMex.Sys.Services;
using MelbeMex.Transport.Mobile.Logistics.Services;
using log4net;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints{
    public class DriverDeductions
    {
        private static ILog _log = LogManager.GetLogger(typeof(DriverDeductions));

        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }
        public int DriverId { get; set; }
        public int Score { get; set; }
        public DateTime? Date { get; set; }

        [Ignore]
        public List<RuleBreakData> Deductions { get; set; }

        public delegate void DeductionsChanged(DriverDeductions deductions);
        public event DeductionsChanged OnDeductionsChanged;

        /// <summary>
        /// Appends at the end whatever the break's Time. The score has no floor, so it can go below
        /// zero.
        /// </summary>
        public void AddNewDeduction(RuleBreakData deduction)
        {
            Deductions.Add(deduction);
            Score -= deduction.Points;
            _log.InfoFormat("add new Deduction {0}, new score {1}", deduction.Points, Score);
            if (OnDeductionsChanged != null)
            {
                OnDeductionsChanged(this);
            }
        }

        /// <summary>
        /// Inserts before the first break with a later Time, which keeps an ascending list
        /// ascending. For example, with breaks at 10:00 and 12:00, a new break at 11:00 goes in at
        /// index 1. A break whose Time equals an existing one goes after it, because the comparison
        /// is strict.
        /// </summary>
        public void AddNewServerDeduction(RuleBreakData deduction)
        {
            var index = 0;
            var placed = false;
            while (!placed && index < Deductions.Count)
            {
                if (deduction.Time < Deductions[index].Time)
                {
                    Deductions.Insert(index, deduction);
                    placed = true;
                }
                index++;
            }

            if (!placed)
            {
                Deductions.Add(deduction);
            }

            Score -= deduction.Points;
            _log.InfoFormat("add new server Deduction {0}, new score {1}", deduction.Points, Score);
            if (OnDeductionsChanged != null)
            {
                OnDeductionsChanged(this);
            }
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift breaks that have not been checked yet.
        /// Expiry is compared against local DateTime.Now.
        /// </summary>
        public void RemoveExpiredDeductions()
        {
            var removedDedcution = false;
            for (var index = Deductions.Count -1 ; index >= 0 ; index--)
            {
                if (Deductions[index].Expires < DateTime.Now)
                {
                    _log.InfoFormat("removing rule break {0}, as it expired at {1}", Deductions[index].Id, Deductions[index].Expires);
                    Score += Deductions[index].Points;
                    Deductions.RemoveAt(index);
                    removedDedcution = true;
                }
            }

            if (removedDedcution && OnDeductionsChanged != null)
            {
                OnDeductionsChanged(this);
            }
        }

        /// <summary>
        /// After this call both objects hold the same list instance, so a later change through
        /// either object shows in the other.
        /// </summary>
        public void UpdateCurrentDeductions(DriverDeductions deductions)
        {
            Score = deductions.Score;
            Deductions = deductions.Deductions;

            if (OnDeductionsChanged != null)
            {
                OnDeductionsChanged(this);
            }
        }

        /// <summary>
        /// Static, so only one save runs at a time across every DriverDeductions instance.
        /// </summary>
        private static readonly SemaphoreSlim saveLock = new SemaphoreSlim(1, 1);

        public async Task SaveDeductions()
        {
            ProfileId = ((CurrentProfileService)ServicesList.Instance["CurrentProfile"]).CurrentProfileId;

            try
            {
                await saveLock.WaitAsync();
                // A positive Id means the row already exists. Its old breaks are deleted and then
                // rewritten in full below, rather than updated one by one.
                if (Id > 0)
                {
                    // Delete the old rule breaks
                    await Database.GetConnection().ExecuteAsync("DELETE FROM RuleBreakData WHERE DriverDeductionsId = ?", Id);
                    await Database.GetConnection().UpdateAsync(this);
                }
                else
                {
                    await Database.GetConnection().InsertAsync(this);
                }

                // Should exist after inserting / updating
                var deductions = Deductions.ToList();
                foreach (var deduction in deductions)
                {
                    deduction.DriverDeductionsId = Id;
                }

                await Database.GetConnection().InsertAllAsync(deductions);
            }
            finally
            {
                saveLock.Release();
            }
        }
    }
}

/*
 * Drives a rule through its cycle. RuleStateChanged turns the state on, CheckDuration starts the
 * duration timer, and BreakRule reports the break to the model and starts the reset timer.
 * ResetTimerFinished then restarts the duration if the state is still on. Each timer is given the
 * current generation number, and each Stop call increments it, so a callback from a cancelled
 * timer sees a mismatch and exits. AddModels must be called before any break can happen, because
 * BreakRule calls the model. Equality compares the rule's settings only, not its Id, ProfileId or
 * timer state.
 */
using System;
using SQLite;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;

namespace MelbeMex.Transport.Mobile.Logistics.Data.DriverPoints
{
    /// <summary>
    /// A timed rule: after the state has stayed on for Duration ms the rule breaks, and Reset ms
    /// then pass before it can break again. The timers run on pool threads and share fields under a
    /// single lock.
    /// </summary>
    public class MDTRule
    {
        [PrimaryKey,AutoIncrement]
        public int Id { get; set; }
        public int ProfileId { get; set; }

        public int RuleId { get; set; }
        public int Points { get; set; }
        public int Output1 { get; set; }
        public int Output2 { get; set; }
        public MDTRuleType RuleType { get; set; }
        public int Speed { get; set; }
        public int Duration { get; set; }
        public int Reset { get; set; }

        private IDriverPoints _pointsModel;
        private bool _state;
        private System.Threading.Timer _durationTimer;
        private System.Threading.Timer _resetTimer;
        private bool _awaitingReset;
        private bool _oneOffRuleBreak;
        private readonly object _lock = new object();
        private int _durationGeneration;
        private int _resetGeneration;

        public void AddModels(IDriverPoints pointsModel)
        {
            _pointsModel = pointsModel;
        }

        /// <summary>
        /// Acts only when the state actually changes. Turning off cancels a pending duration timer.
        /// Turning on while a reset is pending starts nothing now; ResetTimerFinished checks the
        /// state later. The lock can be re-entered, so the nested calls from OneOffRuleBreak and
        /// BreakRule work.
        /// </summary>
        public void RuleStateChanged(bool state)
        {
            lock (_lock)
            {
                if (_state != state)
                {
                    _state = state;
                    // turn off the timer
                    StopDurationTimer();
                    if (_state && !_awaitingReset)
                    {
                        CheckDuration();
                    }
                }
            }
        }

        /// <summary>
        /// Ignored while a reset is pending. If the state is already on, RuleStateChanged does
        /// nothing and the flag stays set until the next BreakRule.
        /// </summary>
        public void OneOffRuleBreak()
        {
            lock (_lock)
            {
                if (!_awaitingReset)
                {
                    _oneOffRuleBreak = true;
                    RuleStateChanged(true);
                }
            }
        }

        /// <summary>
        /// A Duration of zero or less breaks the rule at once. For example, if the timer starts at
        /// generation 3 and StopDurationTimer runs before it fires, the generation becomes 4 and
        /// the callback returns without breaking.
        /// </summary>
        private void CheckDuration()
        {
            if (Duration > 0)
            {
                _durationTimer = new System.Threading.Timer(DurationTimerFinished, _durationGeneration, Duration,
                    System.Threading.Timeout.Infinite);
            }
            else
            {
                BreakRule();
            }
        }

        /// <summary>
        /// Runs under the lock. A one-off break turns the state straight back off, so it does not
        /// repeat after the reset. With Reset at zero or less there is no lockout, but a state that
        /// stays on does not break again until it goes off and on.
        /// </summary>
        private void BreakRule()
        {
            // let model know it happened
            _pointsModel.MdtRuleBroken(this);

            if (_oneOffRuleBreak)
            {
                _oneOffRuleBreak = false;
                RuleStateChanged(false);
            }

            // if there is a reset, await that
            if (Reset > 0)
            {
                _awaitingReset = true;
                StopResetTimer();
                _resetTimer = new System.Threading.Timer(ResetTimerFinished, _resetGeneration, Reset,
                    System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// The state argument is the boxed generation number, and Equals compares it by value.
        /// </summary>
        private void DurationTimerFinished(object state)
        {
            lock (_lock)
            {
                if (!state.Equals(_durationGeneration))
                {
                    return;
                }
                StopDurationTimer();
                if (_state)
                {
                    BreakRule();
                }
            }
        }

        /// <summary>
        /// If the state is still on, a full duration starts again. With Duration 5000, Reset 60000
        /// and the state held on, breaks happen at 5 s and then at 70 s.
        /// </summary>
        private void ResetTimerFinished(object state)
        {
            lock (_lock)
            {
                if (!state.Equals(_resetGeneration))
                {
                    return;
                }
                StopResetTimer();
                _awaitingReset = false;
                if (_state)
                {
                    CheckDuration();
                }
            }
        }

        /// <summary>
        /// The generation is incremented even when no timer exists, so any callback already queued
        /// becomes stale.
        /// </summary>
        private void StopDurationTimer()
        {
            _durationGeneration++;
            if (_durationTimer != null)
            {
                _durationTimer.Dispose();
                _durationTimer = null;
            }
        }

        private void StopResetTimer()
        {
            _resetGeneration++;
            if (_resetTimer != null)
            {
                _resetTimer.Dispose();
                _resetTimer = null;
            }
        }

        /// <summary>
        /// Stops both timers and makes pending callbacks stale, but leaves _state and
        /// _awaitingReset as they are.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                StopDurationTimer();
                StopResetTimer();
            }
        }

        /// <summary>
        /// A null left side equals only a null right side. Otherwise the result comes from Equals,
        /// which treats a null other as unequal.
        /// </summary>
        public static bool operator ==(MDTRule rule1, MDTRule rule2)
        {
            if ((object)rule1 == null)
            {
                return (object)rule2 == null;
            }

            return rule1.Equals(rule2);
        }

        public static bool operator !=(MDTRule rule1, MDTRule rule2)
        {
            return !(rule1 == rule2);
        }

        public bool Equals(MDTRule other)
        {
            if (other == null)
                return false;

            if (RuleId == other.RuleId && Points == other.Points && Output1 == other.Output1 && Output2 == other.Output2 && RuleType == other.RuleType && Speed == other.Speed && Duration == other.Duration && Reset == other.Reset)
            {
                return true;
            }

            return false;
        }
    }
}

/*
 * Holds a reminder's time before a break and audio flag, plus a settable flag that starts false
 * and records whether the break-due alert has fired.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Models.Fatigue
{
    public class BreakAlertReminder
    {
        public BreakAlertReminder(int time, bool playAudio)
        {
            TimeBeforeBreak = time;
            PlayAudio = playAudio;
            BreakDueAlertFired = false;
        }

        public int TimeBeforeBreak { get; private set; }
        public bool PlayAudio { get; private set; }
        public bool BreakDueAlertFired { get; set; }
    }
}

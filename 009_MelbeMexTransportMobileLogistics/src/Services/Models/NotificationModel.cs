using log4net;
using MelbeMex.Sys.Services;
using System.Collections.Generic;
using System.Linq;


namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public class Notification
    {
        public enum Types
        {
            Message,
            Job
        };

        public Types Type { get; set; }

        public int TotalCount { get; set; }

        public int NewCount { get; set; }

        public System.DateTime Time { get; set; }

        // Persistent notification do NOT shift show the newest notification on top the list of notification.
        public bool Persistent { get; set; }

        // This is the delegate of new wararning arrival.
        public delegate void Delegate(Notification notification);
    }

    public class NotificationModel : BaseModel, IRunnable
    {
        private static ILog _log = LogManager.GetLogger(typeof(NotificationModel));

        // A list of pending notifications.
        private readonly List<Notification> _notifications;

        /// <summary>
        /// The list of pending notifications
        /// </summary>
        public List<Notification> Notifications
        {
            get { return _notifications; }
        }

        // Warning update event.
        public event Notification.Delegate OnNotificationsUpdated;

        #region IRunnable Members

        public NotificationModel()
        {
            _notifications = new List<Notification>();
        }

        public void Run()
        {
        }

        // When there is a new notification arrive.
        public void UpdateNotifications(Notification newNotification)
        {
            // At most one notification per type is kept; this finds the existing one of the same
            // type, if any.
            Notification currentNotification = _notifications.FirstOrDefault(n => (n.Type == newNotification.Type));

            if (newNotification.Persistent)
            {
                if (currentNotification == null)
                {
                    // A notification of certain kind doesn't exist in the list, make a new notification for it.
                    _notifications.Add(newNotification);
                }
                else
                {
                    // A notification of certain kind exists in the list, so update it.
                    int index = _notifications.IndexOf(currentNotification);
                    // Replacing at the same index keeps a persistent notification in its current
                    // position.
                    _notifications.RemoveAt(index);
                    _notifications.Insert(index, newNotification);
                }
            }
            else
            {
                // Removing then adding moves a non-persistent type to the end of the list, so the
                // list end is the newest.
                if (currentNotification != null)
                {
                    // If m_notifications contains this type in it already removes it first. It's the easiest way of moving the item to the top of the list.
                    _notifications.Remove(currentNotification);
                }
                // If m_notifications does not contain this type in it move it to the top of the list.
                _notifications.Add(newNotification);
            }

            // If there is any worning listener available.
            if (OnNotificationsUpdated != null)
            {
                // Listeners receive only the incoming notification, not the whole list; a handler
                // that throws stops the update from reaching later handlers.
                OnNotificationsUpdated(newNotification);
            }
        }
        #endregion
    }
}

/*
 * Exposes the notification list of the active notification model and forwards that model's update
 * events to this view model's own subscribers. It follows the logistics view model: Running
 * attaches the logistics notification model, Stopped detaches it, and each swap raises an
 * "Initialised" property change so views re-read the list. It also supplies label text for each
 * notification type.
 */
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Utilities;
using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class NotificationViewModel : ViewModelBase
    {
        private readonly LogisticsViewModel _logisticsViewModel;
        private NotificationModel _notificationModel;
        private static ILog _log = LogManager.GetLogger(typeof(NotificationViewModel));

        /// <summary>
        /// With no model this returns a fresh empty list, so bindings never see null; otherwise it
        /// is the model's own list.
        /// </summary>
        public List<Notification> Notifications => _notificationModel == null ? new List<Notification>() : _notificationModel.Notifications;

        public event Notification.Delegate OnNotificationsChanged;

        public NotificationViewModel()
        {
            _logisticsViewModel = ServiceContainer.Resolve<LogisticsViewModel>();
            _logisticsViewModel.PropertyChanged += LogisticsViewModelPropertyChanged;

            if (_logisticsViewModel.CurrentLogisticsState == LogisticsViewModel.LogisticsStates.Running)
            {
                InitialiseModel(_logisticsViewModel.Logistics.NotificationModel);
            }
        }

        /// <summary>
        /// Only Message and Job have labels; any other type gets an empty string, and GetCountText
        /// below works the same way.
        /// </summary>
        public string GetTotalText(Notification.Types type)
        {
            switch (type)
            {
                case Notification.Types.Message:
                    return "Messages";
                case Notification.Types.Job:
                    return "Jobs";
                default:
                    return string.Empty;
            }
        }

        public string GetCountText(Notification.Types type)
        {
            switch (type)
            {
                case Notification.Types.Message:
                    return "Unread";
                case Notification.Types.Job:
                    return "New";
                default:
                    return string.Empty;
            }
        }

        private void LogisticsViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName.Equals("CurrentLogisticsState"))
            {
                // States other than Running and Stopped leave the current model as it is.
                switch (_logisticsViewModel.CurrentLogisticsState)
                {
                    case LogisticsViewModel.LogisticsStates.Running:
                        InitialiseModel(_logisticsViewModel.Logistics.NotificationModel);
                        break;
                    case LogisticsViewModel.LogisticsStates.Stopped:
                        InitialiseModel(null);
                        break;
                }
            }
        }

        private void InitialiseModel(NotificationModel model)
        {
            // The old handler is removed before the model is replaced, so a detached model no
            // longer reaches this view model and re-attaching the same model does not subscribe it
            // twice; passing null only detaches.
            if (_notificationModel != null)
            {
                _notificationModel.OnNotificationsUpdated -= NotificationModel_OnNotificationChanged;
            }

            _notificationModel = model;

            if (_notificationModel != null)
            {
                _notificationModel.OnNotificationsUpdated += NotificationModel_OnNotificationChanged;
            }

            // Raised even when the model becomes null, so views reload Notifications and show the
            // empty list.
            OnPropertyChanged("Initialised");
        }

        private void NotificationModel_OnNotificationChanged(Notification notification)
        {
            // Passes the notification on unchanged; nothing happens when there are no subscribers.
            OnNotificationsChanged?.Invoke(notification);
        }
    }
}

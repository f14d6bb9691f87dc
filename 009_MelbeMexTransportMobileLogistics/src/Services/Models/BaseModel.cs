/*
 * Base for models: Initialise stores the name and config section, and the class offers lookups of
 * sibling models and the shared response timer through the "Models" service, packet sending
 * through the "NEC" service, version details from the model's own assembly, and property-change
 * notification.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using log4net;
using MelbeMex.Sys;
using MelbeMex.Sys.Config;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms.NecProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public abstract class BaseModel : IProvider, IDisposable, IVersion, IModel, INotifyPropertyChanged
    {
        private static ILog _log = LogManager.GetLogger(typeof(BaseModel));

        private string _name;
        private IConfigSection _config;
        public string Name { get { return _name; } }
        public IConfigSection Config { get { return _config; } }
        /// <summary>
        /// Looked up on every access, so the "Models" service must be registered before this is
        /// read.
        /// </summary>
        public ResponseTimer Timer { get { return (ServicesList.Instance["Models"] as IModelList).Timer; } }

        public IModel GetModel(string modelName)
        {
            return (ServicesList.Instance["Models"] as IModelList).GetModel(modelName);
        }

        public T GetModel<T>(string modelName) where T : IModel
        {
            return (ServicesList.Instance["Models"] as IModelList).GetModel<T>(modelName);
        }

        protected void SendPacket(NECPacket necPacket, int retries = 10)
        {
            // Does nothing when no "NEC" service is registered, otherwise hands the packet over
            // with the retry count, 10 by default. For private messages the debug log also names
            // the subtype read from the first payload byte.
            var necComs = ServicesList.Instance["NEC"] as INECComs;
            if (necComs != null)
            {
                if (_log.IsDebugEnabled)
                {
                    if (necPacket.MessageType != MessageType.PrivateMessage)
                    {
                        _log.Debug("Send " + necPacket.MessageType.ToString());
                    }
                    else
                    {
                        _log.Debug("Send " + necPacket.MessageType.ToString() + " " +
                                   ((NECPrivateMessageType)necPacket.Payload[0]).ToString());
                    }
                }
                necComs.SendPacket(necPacket, retries); // Just send message, don't know if it will actually get sent.
            }
        }

        public string VersionNumber { get { return String.Format("{0}.{1}", MajorNumber, MinorNumber); } }
        public int MajorNumber { get { return this.GetType().Assembly.GetName().Version.Major; } }
        public int MinorNumber { get { return this.GetType().Assembly.GetName().Version.Minor; } }
        /// <summary>
        /// Creation time of the assembly file on disk.
        /// </summary>
        public DateTime Date { get { return new FileInfo(this.GetType().Assembly.ManifestModule.FullyQualifiedName).CreationTime; } }
        public virtual string Description { get { return _name; } }

        /// <summary>
        /// Overrides should call this first, as AppLauncherModel does, so Name and Config are set.
        /// </summary>
        public virtual void Initialise(string name, IConfigSection configSection)
        {
            _name = name;
            _config = configSection;
        }

        public virtual void Dispose()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local stops an unsubscribe between the null check and the
            // call from causing a null reference.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

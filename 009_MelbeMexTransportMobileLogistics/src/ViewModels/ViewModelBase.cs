using System;
using System.Collections.Generic;
using MelbeMex.Transport.Mobile.Logistics.Data;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    /// <summary>
    /// Base of the view models: property change, a busy flag and validation errors.
    /// </summary>
    public class ViewModelBase : PropertyChangedBase
    {
        private readonly List<string> _errors = new List<string>();
        private bool _isBusy;

        public event EventHandler IsBusyChanged;

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                // There is no equality check: every set raises both PropertyChanged and
                // IsBusyChanged, even with the same value.
                _isBusy = value;
                OnPropertyChanged("IsBusy");
                var handler = IsBusyChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        public bool IsValid
        {
            get { return _errors.Count == 0; }
        }

        /// <summary>
        /// This only announces IsValid. Overrides call ValidateProperty for each rule and then
        /// this.
        /// </summary>
        protected virtual void Validate()
        {
            OnPropertyChanged("IsValid");
        }

        /// <summary>
        /// Adds the error while validate returns true, removes it otherwise.
        /// </summary>
        protected void ValidateProperty(Func<bool> validate, string error)
        {
            if (validate())
            {
                // Each message is stored once, so a single Remove clears it.
                if (!_errors.Contains(error))
                {
                    _errors.Add(error);
                }
            }
            else
            {
                _errors.Remove(error);
            }
        }
    }
}

/*
 * Raises PropertyChanged with a given property name, for subclasses to call.
 */
using System.ComponentModel;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copies the handler first, so an unsubscribe between the check and the call cannot
            // lead to a null call.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

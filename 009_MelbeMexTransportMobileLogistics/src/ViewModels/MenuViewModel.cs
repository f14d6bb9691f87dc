/*
 * Holds the selected menu index and reports every assignment both as a property change and through
 * MenuIndexChanged.
 */
using System;

namespace MelbeMex.Transport.Mobile.Logistics.ViewModels
{
    public class MenuViewModel : ViewModelBase
    {
        private int menuIndex;
        public event EventHandler MenuIndexChanged;

        public int MenuIndex
        {
            get { return menuIndex; }
            set
            {
                // There is no equality check, so assigning the same value still raises both
                // notifications.
                menuIndex = value;
                OnMenuIndexChanged();
            }
        }

        private void OnMenuIndexChanged()
        {
            OnPropertyChanged("MenuIndex");
            MenuIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

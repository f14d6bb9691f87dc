/*
 * Describes the address book contract: a saved address list with add and delete, a settable
 * default state, and list ids for fleet-wide and per-driver address lists, with events raised when
 * the saved list or default state changes.
 */
using System.Collections.Generic;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public delegate void SavedAddressChanged(List<AddressItem> addresses);
    public delegate void DefaultStateChanged(string state);

    public interface IAddressModel
    {
        event SavedAddressChanged OnSavedAddressChanged;
        event DefaultStateChanged OnDefaultStateChanged;

        List<AddressItem> SavedAddress { get; }

        void SaveAddress(AddressItem address);

        bool DeleteAddress(AddressItem address);

        string DefaultState { get; set; }

        ListId FleetAddressListId { get; }

        ListId GetDriverAddressListId(int driverId);
    }
}

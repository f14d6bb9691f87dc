/*
 * Declares a callback that carries one free-dial flag, and the communication states: two GPRS
 * variants, satellite, and none.
 */
using Android.App;
using Android.Content;
using Android.Support.V4.App;
using Android.Telephony;
using MelbeMex.Sys.Comms;
using MelbeMex.Sys.IO.Nec;
using MelbeMex.Transport.GenericProtocol;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.Mobile.Logistics.Data;
using MelbeMex.Transport.Mobile.Logistics.Services.Comms;
using MelbeMex.Transport.Mobile.Logistics.Services.Models;
using MelbeMex.Transport.Mobile.Logistics.Services.Network;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    public delegate void 
        AllowFreeDialChanged(bool freeDial);

    /// <summary>
    /// None is the last member, so a default-initialised CommsState is Gprs, not None.
    /// </summary>
    public enum CommsState
    {
        Gprs,
        GprsWithQueue,
        Satellite,
        None
    }
}

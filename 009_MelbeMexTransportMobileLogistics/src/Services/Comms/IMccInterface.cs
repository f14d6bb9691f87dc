/*
 * Defines the packet-level contract for interfaces on the Mcc link. Each one states its
 * InterfaceType and channel, parses raw payload bytes, and returns bool outcomes for
 * acknowledgements, retry failures and keep-alive checks. It raises events to send messages and to
 * pass on received packets.
 */
using System;
using MelbeMex.Sys;
using MelbeMex.Sys.Services;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    /// <summary>
    /// MSTP is the first member, so it is the default InterfaceType value.
    /// </summary>
    public enum InterfaceType
    {
        MSTP,
        Logistics,
        DriverPoints,
        Downloads,
        Fatigue,
        Tracking
    }

    public interface
    IMccInterface : IProvider, IDisposable, IVersion
    {
        int Channel { get; set; }
        InterfaceType InterfaceType { get; }
        bool ReceiveOldProtocolPacketsOnDefaultChannel { get; }

        void SetResponseTimer(ResponseTimer timer);

        void UpdateFleetAndVehicle(int fleetId, int vehicleId, UnitKey unitKey, bool unitFirstInitialised);

        bool ParseDataPacket(byte[] payloadData);

        bool AcknowledgeReceived(IMccPacket packet);

        bool PayloadRetryFail(IMccPacket packet);

        bool IsKeepAlive(IMccPacket packet);

        event SendMessageToMcc OnSendMessageToMcc;

        event MccPacketDelegate OnPacketReceived;
    }
}

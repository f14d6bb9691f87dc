/*
 * Declares the callback signatures the communications layer uses to hand results to listeners:
 * driver messages, error reports, login results, owner-tagged data, packet timestamps,
 * predefined-function start and stop, third-party app downloads and outbound packets.
 */
using System;
using MelbeMex.Transport.GenericProtocol.Logistics;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.PreDefinedFunction;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Comms
{
    public delegate void MccDriverMessage(int id, string message, bool reply, string name, string address, string phoneNumber,
        double latitude, double longitude, DateTime expireDate);
    public delegate void MccErrorMessage(LogisticsErrorCodes errorCode, string message, byte[] associatedData);
    public delegate void MccLogin(bool success, string message);
    public delegate void MccOwnerDataReceived(object data, int ownerId);
    /// <summary>
    /// Can share the name of the object-typed delegate above because C# treats delegates with
    /// different type-parameter counts as distinct types; T gives listeners a typed payload instead
    /// of object.
    /// </summary>
    public delegate void MccOwnerDataReceived<T>(T data, int ownerId);
    public delegate void MccPacketDelegate(DateTime time, MCCPacketType packetType);
    public delegate void MccPredefinedFunctionDelegate(PredefinedFunction function, bool start, byte[] parameters);
    public delegate void NewTalon3rdPartyAppToDownload(Talon3rdPartyAppVersionInfo appInfo, string downloadUrl);
    public delegate void SendMessageToMcc(byte[] data, int channel, MCCPacketType packetType, bool oldProtocol);
}

/*
 * A parameterless delegate that returns a value of type A when invoked.
 */
namespace MelbeMex.Transport.Mobile.Logistics.Services.Network
{
    using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

    public delegate A FunctionInvoker<A>();
}

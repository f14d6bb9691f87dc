/*
 * Defines the base model contract: each model has a name and a response timer, and can look up
 * other models by name, optionally as a given type. The model list can be enumerated and also
 * supplies an event factory.
 */
using System.Collections.Generic;
using MelbeMex.Sys.Threading;
using MelbeMex.Transport.GenericProtocol.Logistics.Jobs;
using MelbeMex.Transport.GenericProtocol.Logistics.Lists;

namespace MelbeMex.Transport.Mobile.Logistics.Services.Models
{
    public interface IModel
    {
        string Name { get; }
		ResponseTimer Timer { get; }

        IModel GetModel(string modelName);

        T GetModel<T>(string modelName) where T : IModel; 
    }

	public interface IModelList : System.Collections.IEnumerable
	{
		IModel GetModel(string modelName);

		T GetModel<T>(string modelName) where T : IModel;

		ResponseTimer Timer { get; }
		IEventFactory EventFactory { get; }
	}
}

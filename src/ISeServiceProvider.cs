/*
 * A registry of services keyed by type: register an object under T, then retrieve it with the same
 * T.
 */
using System;

namespace TorteDex.SensorExplorer.Model
{
    public interface ISeServiceProvider
    {
        void RegisterService<T>(T serviceProvider);

        void UnregisterService(Type serviceType);

        T RetrieveService<T>();

        event EventHandler<ServiceUpdatedEventArgs> ServiceStatusUpdated;
    }
}

/*
 * Provides one shared registry that maps a type to the service object registered for it. The
 * constructor is private, so callers reach the registry only through GetInstance, which creates it
 * on the first call and returns that same object afterwards.
 */
using System;
using System.Collections.Generic;

namespace TorteDex.SensorExplorer.Model
{
    public class ServiceUpdatedEventArgs : EventArgs
    {
        public ServiceUpdate Update { get; set; }

        public ServiceUpdatedEventArgs(ServiceUpdate update)
        {
            Update = update;
        }
    }

    public class SeServiceProvider : ISeServiceProvider
    {
        private readonly Dictionary<Type, object> _serviceObjects = new Dictionary<Type, object>();

        private static SeServiceProvider _instance;

        private SeServiceProvider()
        {
        }

        public static ISeServiceProvider GetInstance()
        {
            if (_instance == null)
            {
                _instance = new SeServiceProvider();
            }

            return _instance;
        }

        #region ISeServiceProvider members

        public void RegisterService<T>(T serviceProvider)
        {
            // Keyed by the compile-time T, not the object's runtime type, so retrieval must use
            // the same T. A second registration for one T throws ArgumentException.
            _serviceObjects.Add(typeof (T), serviceProvider);
        }

        public void UnregisterService(Type serviceType)
        {
            // Always throws NotSupportedException, so a registered service stays for the life of
            // the instance.
            throw new NotSupportedException();
        }

        public T RetrieveService<T>()
        {
            // Throws KeyNotFoundException when nothing is registered for T.
            return (T) _serviceObjects[typeof (T)];
        }

        public event EventHandler<ServiceUpdatedEventArgs> ServiceStatusUpdated;

        #endregion
    }
}

// Stand-in for the plug-in SDK's service container (Evritra.Modern.Utilities.Patterns.Ioc.InstanceContainer):
// one process-wide map from a service type to the instance registered for it.
using System;
using System.Collections.Concurrent;

namespace Evritra.Modern.Utilities.Patterns.Ioc
{
    public class InstanceContainer
    {
        private static readonly InstanceContainer Instance = new InstanceContainer();
        private readonly ConcurrentDictionary<Type, object> _instances = new ConcurrentDictionary<Type, object>();

        public static InstanceContainer GetInstance() => Instance;

        public void RegisterInstance<T>(T instance) => _instances[typeof(T)] = instance;

        /// <summary>The instance registered for T, or default(T) when none is.</summary>
        public T Resolve<T>() => _instances.TryGetValue(typeof(T), out var instance) ? (T)instance : default(T);
    }
}

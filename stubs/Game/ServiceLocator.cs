// Stand-in for the game's code: the registry of the game's services (the game state manager among them).
using System;
using System.Collections.Generic;

namespace Landfall.TABS
{
    public static class ServiceLocator
    {
        private static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static void RegisterService<T>(T service)
        {
            services[typeof(T)] = service;
        }

        /// <summary>The registered service, or null.</summary>
        public static T GetService<T>()
        {
            object service;
            return services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }
}

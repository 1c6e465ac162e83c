// Stand-in for the host application's service registry (Maps.Common.Services).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.Common.Services
{
    /// <summary>
    /// The application-wide registry of services, by the type they are registered as.
    /// </summary>
    public static class MapsServices
    {
        private static readonly Dictionary<Type, List<object>> services = new Dictionary<Type, List<object>>();

        /// <summary>
        /// Returns the service last registered as T, or the default of T when there is none.
        /// </summary>
        public static T GetService<T>()
        {
            lock (services)
            {
                return services.TryGetValue(typeof(T), out var list) ? (T)list[list.Count - 1] : default;
            }
        }

        /// <summary>
        /// Returns every service registered as T, in the order they were registered.
        /// </summary>
        public static IEnumerable<T> GetServices<T>()
        {
            lock (services)
            {
                return services.TryGetValue(typeof(T), out var list) ? list.Cast<T>().ToList() : new List<T>();
            }
        }

        /// <summary>
        /// Registers a service as T.
        /// </summary>
        public static void AddService<T>(T service)
        {
            lock (services)
            {
                if (!services.TryGetValue(typeof(T), out var list))
                {
                    list = new List<object>();
                    services.Add(typeof(T), list);
                }

                list.Add(service);
            }
        }

        /// <summary>
        /// Removes every service.
        /// </summary>
        public static void Clear()
        {
            lock (services)
            {
                services.Clear();
            }
        }
    }
}

// Stand-in for the host application's settings service (Rendario.Applications.Perseus.Host).
using System;
using System.Collections.Concurrent;
using Maps.Common.Services;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Hands out the settings objects the host registered, by type.
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        private readonly ConcurrentDictionary<Type, object> settings = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// Returns the settings object registered for T, or the default of T.
        /// </summary>
        public T GetSettings<T>()
        {
            return this.settings.TryGetValue(typeof(T), out object value) ? (T)value : default;
        }

        /// <summary>
        /// Registers the settings object for T.
        /// </summary>
        public void AddSettings<T>(T value)
        {
            this.settings[typeof(T)] = value;
        }
    }
}

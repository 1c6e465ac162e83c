// Stand-in for the host application's service container (Rendario.Applications.Perseus.Host).
using Maps.Common.Services;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// The application's service container; it keeps its services in MapsServices, so both find the same ones.
    /// </summary>
    public class ServiceContainer : IServiceContainer
    {
        /// <summary>
        /// Returns the service registered as T, or null.
        /// </summary>
        public T GetService<T>()
        {
            return MapsServices.GetService<T>();
        }

        /// <summary>
        /// Registers a service as T.
        /// </summary>
        public void AddService<T>(T service)
        {
            MapsServices.AddService(service);
        }
    }
}

// Stand-in for the host application's service container contract (Rendario.Applications.Perseus.Interfaces).
namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// Holds services by type.
    /// </summary>
    public interface IServiceContainer
    {
        /// <summary>
        /// Returns the service registered as T, or null.
        /// </summary>
        T GetService<T>();

        /// <summary>
        /// Registers a service as T.
        /// </summary>
        void AddService<T>(T service);
    }
}

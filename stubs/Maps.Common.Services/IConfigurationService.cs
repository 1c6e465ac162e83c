// Stand-in for the host application's settings service contract (Maps.Common.Services).
namespace Maps.Common.Services
{
    /// <summary>
    /// Hands out the application's settings objects.
    /// </summary>
    public interface IConfigurationService
    {
        /// <summary>
        /// Returns the settings object registered for T.
        /// </summary>
        T GetSettings<T>();
    }
}

// Stand-in for the host application's licence service (Rendario.Applications.Perseus.Host).
using Maps.Plugins.Data;
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// A licence service without licences: every option is refused.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        /// <summary>
        /// Returns a licence that is not activated.
        /// </summary>
        public LicenseInfo GetLicense(LicenseOptionName option)
        {
            return new LicenseInfo(false);
        }
    }
}

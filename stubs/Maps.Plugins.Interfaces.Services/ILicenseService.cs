// Stand-in for the host application's licence contract (Maps.Plugins.Interfaces.Services).
using Maps.Plugins.Data;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Tells which options are licensed.
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>
        /// The licence of an option.
        /// </summary>
        LicenseInfo GetLicense(LicenseOptionName option);
    }

    /// <summary>
    /// The licence of one option.
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Creates the licence.
        /// </summary>
        public LicenseInfo(bool isActivated)
        {
            this.IsActivated = isActivated;
        }

        /// <summary>
        /// True when the option may be used.
        /// </summary>
        public bool IsActivated { get; }
    }
}

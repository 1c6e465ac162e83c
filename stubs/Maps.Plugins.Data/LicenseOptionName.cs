// Stand-in for the host application's licensed options (Maps.Plugins.Data).
namespace Maps.Plugins.Data
{
    /// <summary>
    /// The licensed options.
    /// </summary>
    public enum LicenseOptionName
    {
        /// <summary>Tile registration.</summary>
        TileRegistration,
    }
}

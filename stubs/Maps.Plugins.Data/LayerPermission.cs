// Stand-in for the host application's layer lock permission (Maps.Plugins.Data).
namespace Maps.Plugins.Data
{
    /// <summary>
    /// The access a layer lock grants.
    /// </summary>
    public enum LayerPermission
    {
        /// <summary>Write access.</summary>
        Write,
    }
}

// Stand-in for the host application's image data contract (Maps.Plugins.Interfaces.Services).
namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// Reads image data; the plug-in only looks it up.
    /// </summary>
    public interface IImageDataService
    {
    }
}

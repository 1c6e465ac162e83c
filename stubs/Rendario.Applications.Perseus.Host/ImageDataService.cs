// Stand-in for the host application's image data service (Rendario.Applications.Perseus.Host).
using Maps.Plugins.Interfaces.Services;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// The image data service; the plug-in only looks it up.
    /// </summary>
    public class ImageDataService : IImageDataService
    {
    }
}

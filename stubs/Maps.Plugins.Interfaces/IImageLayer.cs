// Stand-in for the host application's Maps-side image layer (Maps.Plugins.Interfaces).
namespace Maps.Plugins.Interfaces
{
    /// <summary>
    /// A layer as the Maps-side services see it.
    /// </summary>
    public interface IImageLayer
    {
    }
}

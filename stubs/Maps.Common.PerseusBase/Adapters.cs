// Stand-in for the host application's layer adapters (Maps.Common.PerseusBase).
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// Wraps project layers for the Maps-side services.
    /// </summary>
    public static class Adapters
    {
        /// <summary>
        /// Returns the Maps-side view of the layer.
        /// </summary>
        public static IImageLayer CreateAdapter(ILayer layer)
        {
            return new LayerAdapter(layer);
        }
    }

    /// <summary>
    /// A project layer seen as a Maps-side image layer; two adapters are equal when their layers are.
    /// </summary>
    public class LayerAdapter : IImageLayer
    {
        /// <summary>
        /// Wraps the layer.
        /// </summary>
        public LayerAdapter(ILayer layer)
        {
            this.Layer = layer;
        }

        /// <summary>
        /// The wrapped layer.
        /// </summary>
        public ILayer Layer { get; }

        /// <summary>
        /// True when the other object adapts the same layer.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is LayerAdapter other && Equals(this.Layer, other.Layer);
        }

        /// <summary>
        /// The hash of the wrapped layer.
        /// </summary>
        public override int GetHashCode()
        {
            return this.Layer?.GetHashCode() ?? 0;
        }
    }
}

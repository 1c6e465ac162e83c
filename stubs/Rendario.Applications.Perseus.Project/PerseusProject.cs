// Stand-in for the host application's project (Rendario.Applications.Perseus.Project).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// A project: a folder on disk, its layer groups and the jobs left queued when it was saved.
    /// </summary>
    public class PerseusProject
    {
        /// <summary>
        /// Creates an empty project kept in the given folder.
        /// </summary>
        public PerseusProject(string fileSystemLocation)
        {
            this.FileSystemLocation = fileSystemLocation;
            this.LayerGroups = new List<LayerGroup>();
            this.QueuedTileRegistrations = new Queue<TileRegistrationJob>();
            this.QueuedTileOptomizations = new Queue<OptomizeJob>();
        }

        /// <summary>
        /// Gets the project folder.
        /// </summary>
        public string FileSystemLocation { get; }

        /// <summary>
        /// Gets the top-level layer groups.
        /// </summary>
        public IList<LayerGroup> LayerGroups { get; }

        /// <summary>
        /// Gets the tile registrations left queued when the project was saved.
        /// </summary>
        public Queue<TileRegistrationJob> QueuedTileRegistrations { get; }

        /// <summary>
        /// Gets the optimisations left queued when the project was saved.
        /// </summary>
        public Queue<OptomizeJob> QueuedTileOptomizations { get; }

        /// <summary>
        /// Returns every layer of type T in the groups, nested groups included.
        /// The flag is not used by the stand-in.
        /// </summary>
        public IEnumerable<T> AllLayers<T>(bool flag)
        {
            return Flatten(this.LayerGroups).OfType<T>();
        }

        /// <summary>
        /// Returns the layer or group with the id, or null.
        /// </summary>
        public ILayer FindLayer(Guid guid)
        {
            return this.AllLayers<ILayer>(false).FirstOrDefault(layer => layer.Guid == guid);
        }

        /// <summary>
        /// Returns the group whose Layers holds the layer, or null when it is in none.
        /// The flag is not used by the stand-in.
        /// </summary>
        public ILayerGroup FindOwnerGroup(ILayer layer, bool flag)
        {
            return this.AllLayers<ILayerGroup>(false).FirstOrDefault(group => group.Layers.Contains(layer));
        }

        /// <summary>
        /// Appends " (2)", " (3)", ... to the layer's name while another layer of the project has that name.
        /// The group and the flag are not used by the stand-in.
        /// </summary>
        public void AssignUniqueLayerName(ILayerGroup group, ImagePyramidLayer layer, bool flag)
        {
            HashSet<string> takenNames = new HashSet<string>(
                this.AllLayers<ILayer>(false).Where(other => other != layer).Select(other => other.DisplayName));

            string baseName = layer.DisplayName;
            string name = baseName;
            for (int number = 2; takenNames.Contains(name); number++)
            {
                name = baseName + " (" + number + ")";
            }

            layer.DisplayName = name;
        }

        /// <summary>
        /// Removes the layer from the group that holds it.
        /// </summary>
        public void DeleteLayer(ImagePyramidLayer layer)
        {
            this.FindOwnerGroup(layer, false)?.Layers.Remove(layer);
        }

        private static IEnumerable<ILayer> Flatten(IEnumerable<ILayer> layers)
        {
            foreach (ILayer layer in layers)
            {
                yield return layer;
                if (layer is ILayerGroup group)
                {
                    foreach (ILayer child in Flatten(group.Layers))
                    {
                        yield return child;
                    }
                }
            }
        }
    }
}

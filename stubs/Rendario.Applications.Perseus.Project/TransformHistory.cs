// Stand-in for the host application's layer transform history (Rendario.Applications.Perseus.Project).
using System.Collections;
using System.Collections.Generic;
using Maps.Plugins.DataTypes;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>
    /// The transforms applied to a layer, oldest first.
    /// </summary>
    public class TransformHistory : IEnumerable<TransformData>
    {
        private readonly List<TransformData> transforms = new List<TransformData>();

        /// <summary>
        /// Appends a transform.
        /// </summary>
        public void Add(TransformData transform)
        {
            this.transforms.Add(transform);
        }

        /// <summary>
        /// Appends every transform of this history to the target history.
        /// </summary>
        public void CopyTo(TransformHistory target)
        {
            foreach (TransformData transform in this.transforms)
            {
                target.Add(transform);
            }
        }

        /// <summary>
        /// Enumerates the transforms, oldest first.
        /// </summary>
        public IEnumerator<TransformData> GetEnumerator()
        {
            return this.transforms.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}

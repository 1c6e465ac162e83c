// Stand-in for the host application's image pyramid manager (Rendario.Applications.Perseus.Host).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Maps.Common.Pyramid;
using Rendario.Applications.Perseus.Project;
using Rendario.Common.Quantities;
using Rendario.Stitching.ServiceClient;

namespace Rendario.Applications.Perseus.Host
{
    /// <summary>
    /// Imports the image the in-process stitching service last wrote as a layer's pyramid.
    /// </summary>
    public class ImagePyramidManager : IImagePyramidManager
    {
        private readonly InProcessServicesManager servicesManager;
        private readonly ConcurrentDictionary<Guid, ImagePyramid> pyramids = new ConcurrentDictionary<Guid, ImagePyramid>();

        /// <summary>
        /// Creates the manager importing what the given services manager's stitching services write.
        /// </summary>
        public ImagePyramidManager(InProcessServicesManager servicesManager)
        {
            this.servicesManager = servicesManager;
        }

        /// <summary>
        /// The folder name of the pyramid for a time frame, plane and channel, e.g. T0_Z0_C1.
        /// </summary>
        public string GetPyramidFolderName(int frame, int plane, int channel)
        {
            return $"T{frame}_Z{plane}_C{channel}";
        }

        /// <summary>
        /// Makes the last stitched image the layer's pyramid and adds a channel definition per channel;
        /// null when nothing has been stitched.
        /// </summary>
        public ImagePyramid ImportPyramid(ImagePyramidLayer layer)
        {
            StitchedImage image = this.servicesManager.LastStitchedImage;
            if (image == null)
            {
                return null;
            }

            var pyramid = new ImagePyramid
            {
                PhysicalSize = new PyramidSize { Width = new Length(image.PhysicalWidth), Height = new Length(image.PhysicalHeight) },
            };

            for (int channel = 0; channel < image.ChannelCount; channel++)
            {
                layer.ChannelDefinitions.Add(new ChannelDefinition { DisplayName = "Channel " + (channel + 1) });
            }

            this.pyramids[layer.Guid] = pyramid;
            return pyramid;
        }

        /// <summary>
        /// Forgets the layer's pyramid.
        /// </summary>
        public void ClearPyramid(Guid layerGuid, bool deleteFiles)
        {
            this.pyramids.TryRemove(layerGuid, out _);
        }
    }
}

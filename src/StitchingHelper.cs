using System.IO;

namespace Rendario.Applications.Perseus.StitchManager
{
    /// <summary>
    /// Helper class for the stitching plugin
    /// </summary>
    public class StitchingHelper
    {
        /// <summary>
        /// Get a non-conflicting StitchedLayer name .
        /// </summary>
        /// <param name="sourceLayerName">
        /// The source layer name.
        /// </param>
        /// <param name="outputLocation">
        /// The output location.
        /// </param>
        /// <returns>
        /// returns the name suggestion.
        /// </returns>
        public static string GetStitchedLayerName(string sourceLayerName, string outputLocation)
        {
            var name = sourceLayerName + " (stitched)";

            var count = 1;
            // A name is taken if a folder has it or any file has it plus an extension, so "x
            // (stitched).tif" blocks "x (stitched)".
            while (Directory.Exists(Path.Combine(outputLocation, name)) || Directory.GetFiles(outputLocation, name + ".*", SearchOption.TopDirectoryOnly).Length != 0)
            {
                count++;
                // Numbering starts at 2, because the unnumbered name counts as the first.
                name = sourceLayerName + " (stitched) (" + count + ")";
            }

            return name;
        }
    }
}

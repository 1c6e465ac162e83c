using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager.Extensions;

namespace Rendario.Applications.Perseus.StitchManager
{
	partial class StitchManagerWatcher
	{
		/// <summary>
		/// True while the layer is still being acquired.
		/// </summary>
		private bool IsLayerBeingAcquired(TileLayer tileLayer)
		{
			return tileLayer.IsLockedByAcquisition();
		}
	}
}

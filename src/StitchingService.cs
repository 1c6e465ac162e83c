namespace Rendario.Applications.Perseus.StitchManager
{
    using Rendario.Applications.Perseus.DispatcherInterfaces;
    using Rendario.Stitching.ServiceClient;

    /// <summary>
    /// Factory for generating a service instance
    /// </summary>
    public static class StitchingService
    {
        /// <summary>
        /// The factory.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="mapsServicesManager">
        /// The maps services manager.
        /// </param>
        /// <returns>
        /// The service.
        /// </returns>
        public delegate IStitchingServiceProxy Factory(StitchParameters parameters, IMapsServicesManager mapsServicesManager);

        /// <summary>
        /// The create service.
        /// </summary>
        /// <param name="parameters">
        /// The parameters.
        /// </param>
        /// <param name="mapsServicesManager">
        /// The maps services manager.
        /// </param>
        /// <returns>
        /// The service.
        /// </returns>
        public static IStitchingServiceProxy CreateService(StitchParameters parameters, IMapsServicesManager mapsServicesManager)
        {
            var cmdArgument = parameters.CmdArguments;

            // The command arguments from the parameters are passed to the created service, and the
            // result is wrapped in a proxy.
            return new StitchingServiceProxy(mapsServicesManager.CreateRendarioService(RendarioService.PerseusStitchingService, cmdArgument));
        }
    }
}

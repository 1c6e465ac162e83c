using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.StitchManager.Registration;
using Maps.Common.PerseusBase;
using Maps.Common.Services;

namespace Rendario.Applications.Perseus.StitchManager
{
    /// <summary>
    /// Entry point that the host application calls to load the plug-in.
    /// </summary>
    public static class StitchManagerPlugin
    {
        /// <summary>
        /// Creates the stitch manager and offers it, with the registration service, through the
        /// application's service container.
        /// </summary>
        public static void Initialize(IPerseusApplication application)
        {
            IStitchingSettings settings = MapsServices.GetService<IConfigurationService>().GetSettings<IStitchingSettings>();
            var stitchManager = new StitchManager(application, settings, registrationEnabled: true);
            stitchManager.Initialize();

            application.ServiceContainer.AddService<IStitchManager>(stitchManager);
            application.ServiceContainer.AddService<IRegistrationService>(new RegistrationService(MapsServices.GetService<IProcessingJobDirector>()));
        }
    }
}

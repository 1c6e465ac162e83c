/*
 * Checks that starting the plugin fixture registers the stitch manager in the host container,
 * makes a registration service resolvable and adds exactly one stitching metadata provider.
 */
using System.Linq;
using Maps.Common.Services;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Interfaces.Registration;
using Rendario.Applications.Perseus.StitchManager.Metadata;
using Xunit;

namespace StitchManager.Tests
{
    public class StartTests
    {
        [Fact]
        public void InitializeOffersTheStitchManagerAndRegistrationServiceAndRegistersTheMetadataProvider()
        {
            using (var fixture = new PluginFixture())
            {
                Assert.NotNull(fixture.Host.ServiceContainer.GetService<IStitchManager>());
                // The registration service is looked up through the static MapsServices locator,
                // not the host's service container.
                Assert.NotNull(MapsServices.GetService<IRegistrationService>());
                Assert.Single(fixture.Host.MetadataService.Providers.OfType<StitchingMetadataProvider>());
            }
        }

    }
}

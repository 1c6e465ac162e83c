/*
 * Tests the stitching metadata provider, stitched-layer naming and stitching-service creation
 * against a PluginFixture host. The metadata tests add image pyramid layers to the fixture
 * project's first layer group, then fetch the host's single StitchingMetadataProvider to write,
 * check, copy and read back per-layer metadata, or to confirm that bad input is only logged. The
 * naming test builds clashing folders and files in an output folder, and the service test checks
 * the command line that the host's services manager receives. Each test builds and disposes its
 * own fixture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.StitchManager;
using Rendario.Applications.Perseus.StitchManager.Metadata;
using Rendario.Stitching.ServiceClient;
using Rendario.Stitching.Types;
using Xunit;

namespace StitchManager.Tests
{
    public class MetadataAndNamingTests
    {
        [Fact]
        public void SetMetadataWritesTheLayersMetadataFileAndGetMetadataReadsItBack()
        {
            using (var fixture = new PluginFixture())
            {
                ImagePyramidLayer layer = this.AddImageLayer(fixture);

                this.Provider(fixture).SetMetadata(layer.Guid, this.Metadata("Objective", "20x"));

                Assert.True(File.Exists(this.MetadataFile(layer)));
                // The two metadata objects are separate instances, so the check compares their
                // InitialMetadata dictionaries by content, not by reference.
                Assert.Equal(this.Metadata("Objective", "20x").InitialMetadata, this.Provider(fixture).GetMetadata<StitchingMetadata>(layer.Guid).InitialMetadata);
            }
        }

        [Fact]
        public void CheckMetadataTellsWhetherANonEmptyMetadataFileIsThere()
        {
            using (var fixture = new PluginFixture())
            {
                ImagePyramidLayer layer = this.AddImageLayer(fixture);
                StitchingMetadataProvider provider = this.Provider(fixture);

                Assert.False(provider.CheckMetadata(layer.Guid));
                // WriteAllBytes does not create missing folders, so the metadata folder is made
                // first.
                Directory.CreateDirectory(Path.GetDirectoryName(this.MetadataFile(layer)));
                File.WriteAllBytes(this.MetadataFile(layer), Array.Empty<byte>());
                // An empty file still counts as no metadata.
                Assert.False(provider.CheckMetadata(layer.Guid));
                provider.SetMetadata(layer.Guid, this.Metadata("Objective", "20x"));
                Assert.True(provider.CheckMetadata(layer.Guid));
            }
        }

        [Fact]
        public void GetAllLayerMetadataGivesTheInitialMetadataOrNullWhenThereIsNone()
        {
            using (var fixture = new PluginFixture())
            {
                ImagePyramidLayer layer = this.AddImageLayer(fixture);
                StitchingMetadataProvider provider = this.Provider(fixture);

                // With no metadata set, the result is null rather than an empty sequence.
                Assert.Null(provider.GetAllLayerMetadata(layer.Guid));
                provider.SetMetadata(layer.Guid, this.Metadata("Objective", "20x"));
                Assert.Equal(new[] { new KeyValuePair<string, string>("Objective", "20x") }, provider.GetAllLayerMetadata(layer.Guid));
            }
        }

        [Fact]
        public void StoringAllLayerMetadataCopiesOneLayersMetadataToAnother()
        {
            using (var fixture = new PluginFixture())
            {
                ImagePyramidLayer source = this.AddImageLayer(fixture);
                ImagePyramidLayer target = this.AddImageLayer(fixture);
                this.Provider(fixture).SetMetadata(source.Guid, this.Metadata("Objective", "20x"));

                // The copy goes through the host's metadata service rather than the provider, yet
                // the provider must read it back for the target layer; the two zeros are passed as
                // given.
                fixture.Host.MetadataService.StoreAllLayerMetadata(source.Guid, target.Guid, 0, 0);

                Assert.Equal(this.Metadata("Objective", "20x").InitialMetadata, this.Provider(fixture).GetMetadata<StitchingMetadata>(target.Guid).InitialMetadata);
            }
        }

        /// <summary>
        /// The string picks the case. In every case SetMetadata must not throw, must print the
        /// layer Guid to the console, and must leave no Metadata/&lt;guid&gt; folder under the
        /// project location.
        /// </summary>
        [Theory]
        [InlineData("metadata without entries")]
        [InlineData("metadata of another type")]
        [InlineData("a layer that is not in the project")]
        public void MetadataThatCannotBePersistedOrHasNoImageLayerIsLoggedAndNotWritten(string what)
        {
            using (var fixture = new PluginFixture())
            {
                ImagePyramidLayer layer = this.AddImageLayer(fixture);
                // Only the third case uses a fresh Guid that no layer in the project has.
                Guid layerGuid = what == "a layer that is not in the project" ? Guid.NewGuid() : layer.Guid;
                // Gives an empty StitchingMetadata, a plain string, or valid one-entry metadata.
                object metadata = what == "metadata without entries" ? new StitchingMetadata()
                    : what == "metadata of another type" ? "Objective=20x" : this.Metadata("Objective", "20x");
                // Console output is captured to read the log and is restored in finally, so a
                // throwing call cannot leave later tests writing into this StringWriter.
                TextWriter console = Console.Out;
                var log = new StringWriter();
                Console.SetOut(log);
                try
                {
                    this.Provider(fixture).SetMetadata(layerGuid, metadata);
                }
                finally
                {
                    Console.SetOut(console);
                }

                Assert.Contains(layerGuid.ToString(), log.ToString());
                Assert.False(Directory.Exists(Path.Combine(fixture.Project.FileSystemLocation, "Metadata", layerGuid.ToString())));
            }
        }

        [Fact]
        public void OnlyStitchingMetadataIsServed()
        {
            using (var fixture = new PluginFixture())
            {
                StitchingMetadataProvider provider = this.Provider(fixture);

                Assert.True(provider.CanServe(typeof(StitchingMetadata)));
                // A base type such as object is rejected too, so CanServe matches
                // StitchingMetadata itself.
                Assert.False(provider.CanServe(typeof(object)));
                Assert.False(provider.CanServe(typeof(RegistrationDetails)));
            }
        }

        [Fact]
        public void ShorterMetadataWrittenOverLongerReadsBack()
        {
            using (var fixture = new PluginFixture())
            {
                ImagePyramidLayer layer = this.AddImageLayer(fixture);
                StitchingMetadataProvider provider = this.Provider(fixture);

                // A 2000-character value makes the first file long, so reading back only the short
                // entry shows that no bytes of the longer content were left behind.
                provider.SetMetadata(layer.Guid, this.Metadata("Description", new string('x', 2000)));
                provider.SetMetadata(layer.Guid, this.Metadata("Objective", "20x"));

                Assert.Equal(this.Metadata("Objective", "20x").InitialMetadata, provider.GetMetadata<StitchingMetadata>(layer.Guid).InitialMetadata);
            }
        }

        [Fact]
        public void TheStitchedLayerNameIsNumberedWhileAFolderOrAFileOfAnyExtensionHasIt()
        {
            using (var fixture = new PluginFixture())
            {
                string output = Directory.CreateDirectory(Path.Combine(fixture.Folder, "Output")).FullName;
                // With nothing in the folder, the plain " (stitched)" name is free.
                Assert.Equal("Scan (stitched)", StitchingHelper.GetStitchedLayerName("Scan", output));

                Directory.CreateDirectory(Path.Combine(output, "Scan (stitched)"));
                // A folder with that name counts as a clash, so numbering starts at (2).
                Assert.Equal("Scan (stitched) (2)", StitchingHelper.GetStitchedLayerName("Scan", output));

                File.WriteAllBytes(Path.Combine(output, "Scan (stitched) (2).tif"), Array.Empty<byte>());
                File.WriteAllBytes(Path.Combine(output, "Scan (stitched) (3).jp2"), Array.Empty<byte>());
                // Worked case: the folder takes the base name, the .tif file takes (2) and the
                // .jp2 file takes (3), so any extension counts and (4) is the first free name.
                Assert.Equal("Scan (stitched) (4)", StitchingHelper.GetStitchedLayerName("Scan", output));
            }
        }

        [Fact]
        public void TheServiceIsCreatedThroughTheServicesManagerWithEachValueQuotedAndItsQuotesAndTrailingBackslashesEscaped()
        {
            using (var fixture = new PluginFixture())
            {
                var parameters = new StitchParameters();
                parameters.Parameters["log"] = "C:\\Logs \"main\"";
                // A null value gives a bare switch with no value.
                parameters.Parameters["verbose"] = null;
                parameters.Parameters["preset"] = "Fluorescence";
                parameters.Parameters["output"] = "C:\\Out\\";

                IStitchingServiceProxy service = StitchingService.CreateService(parameters, fixture.Host.ServicesManager);

                // Each entry becomes " -key", then a space and the value in quotes if it is not
                // null. Inner quotes become \" and a trailing backslash is doubled, so C:\Out\
                // ends as "C:\Out\\" and its closing quote stays unescaped. Entries appear in the
                // order they were added.
                Assert.Equal(" -log \"C:\\Logs \\\"main\\\"\" -verbose -preset \"Fluorescence\" -output \"C:\\Out\\\\\"", fixture.Host.ServicesManager.LastArguments);
                Assert.Equal(CommunicationState.Opened, service.Channel.State);
            }
        }

        private StitchingMetadataProvider Provider(PluginFixture fixture)
        {
            // Single throws unless exactly one StitchingMetadataProvider is registered.
            return fixture.Host.MetadataService.Providers.OfType<StitchingMetadataProvider>().Single();
        }

        private ImagePyramidLayer AddImageLayer(PluginFixture fixture)
        {
            var layer = new ImagePyramidLayer("Stitched", false);
            // The layer goes into the first layer group, so the fixture project must already hold
            // one.
            fixture.Project.LayerGroups[0].Layers.Add(layer);
            return layer;
        }

        private string MetadataFile(ImagePyramidLayer layer)
        {
            // This is the per-layer folder from the configuration provider, joined with the fixed
            // file name that the provider is expected to write.
            string folder = MapsServices.GetService<IConfigurationProvider>().GetLayerMetaDataFolder(Adapters.CreateAdapter(layer));
            return Path.Combine(folder, "stitchedMetadata.data");
        }

        private StitchingMetadata Metadata(string key, string value)
        {
            var metadata = new StitchingMetadata();
            // Uses the InitialMetadata indexer, so the dictionary must exist right after
            // construction.
            metadata.InitialMetadata[key] = value;
            return metadata;
        }
    }
}

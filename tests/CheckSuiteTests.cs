using System;
using System.IO;
using Selronor.Demo;
using Selronor.Verification;
using Xunit;

namespace Selronor.Tests
{
    // The project's self-check suites that need no recorded survey data, each run as it stands: a suite throws with its
    // first failed claim and otherwise returns how many checks passed. (The suites that assert facts of the real Kotka
    // and Gulf data sets are named in the README.) The engine and the project's statics (zoom profile, annotation
    // surface, render registries, environment) are one per process, hence the shared collection.
    [Collection("Player")]
    public class CheckSuiteTests
    {
        /// <summary>Runs a suite with a fresh folder for the files it writes, and a fresh data-protection key.</summary>
        static int InTemporaryFolder(Func<string, int> suite)
        {
            string folder = Path.Combine(Path.GetTempPath(), "selronor-checks-" + Guid.NewGuid().ToString("N"));
            string savedData = Environment.GetEnvironmentVariable("SELRONOR_PERSISTENT_DATA");
            string savedKeys = Environment.GetEnvironmentVariable("SELRONOR_DPAPI_DIR");
            Environment.SetEnvironmentVariable("SELRONOR_PERSISTENT_DATA", Path.Combine(folder, "data"));
            Environment.SetEnvironmentVariable("SELRONOR_DPAPI_DIR", Path.Combine(folder, "keys"));
            try { return suite(Path.Combine(folder, "checks")); }
            finally
            {
                Environment.SetEnvironmentVariable("SELRONOR_PERSISTENT_DATA", savedData);
                Environment.SetEnvironmentVariable("SELRONOR_DPAPI_DIR", savedKeys);
                try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        // Chart presentation: distance fade, draped lines, overlays, zoom bands, hover, camera and land placement.
        [Fact] public void MapDistance() => Assert.True(MapDistanceChecks.Run() > 0);
        [Fact] public void SubmarinePlacement() => Assert.True(SubmarinePlacementChecks.Run() > 0);
        [Fact] public void NavigationOverlay() => Assert.True(NavigationOverlayChecks.Run() > 0);
        [Fact] public void ZoomCalibration() => Assert.True(InTemporaryFolder(ZoomCalibrationChecks.Run) > 0);
        [Fact] public void ChartHover() => Assert.True(ChartHoverChecks.Run() > 0);
        [Fact] public void CameraNavigation() => Assert.True(CameraNavigationChecks.Run() > 0);
        [Fact] public void LandPlacement() => Assert.True(LandPlacementChecks.Run() > 0);

        // Land: roads and vegetation.
        [Fact] public void RoadEngineering() => Assert.True(RoadEngineeringChecks.Run() > 0);
        [Fact] public void Vegetation() => Assert.True(VegetationChecks.Run() > 0);

        // World workspace, fleet sharing and the unified navigation basics (NMEA, chart encryption, geodesy, meshes).
        [Fact] public void WorldNavigation() => Assert.True(WorldNavigationChecks.Run() > 0);
        [Fact] public void FleetSharing() => Assert.True(FleetSharingChecks.Run() > 0);
        [Fact] public void UnifiedNavigation() => Assert.True(InTemporaryFolder(_ => UnifiedNavigationChecks.Run()) > 0);

        // Voyages: guidance, SQLite store and routing; the workspace suite also runs SpatialIndexChecks and
        // DepthAreaColourChecks.
        [Fact] public void Voyage() => Assert.True(InTemporaryFolder(VoyageChecks.Run) > 0);
        [Fact] public void VoyageWorkspace() => Assert.True(InTemporaryFolder(VoyageWorkspaceChecks.Run) > 0);
    }
}

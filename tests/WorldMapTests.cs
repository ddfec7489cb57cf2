/*
 * Checks the world-map helpers: WorldNavigation's metre projection and region lookup, validation
 * and file round trip of the static ZoomCalibration profile, and how AisTrafficLayer turns a
 * snapshot into traffic. The zoom test replaces the shared Profile and restores it in finally. The
 * AIS test creates a GameObject and destroys it in finally, so neither leaves state for later
 * tests.
 */
using System;
using System.IO;
using Selronor.Demo;
using UnityEngine;
using Xunit;

namespace Selronor.Tests
{
    [Collection("Player")]
    public class WorldMapTests
    {
        /// <summary>
        /// World takes latitude then longitude: (0, 180) lands on the east edge and (90, 0) on the
        /// north pole.
        /// </summary>
        [Fact]
        public void WorldProjectionIsTheAtlasMetres()
        {
            // x is east, z is north, y is sea level.
            Vector3 east = WorldNavigation.World(0, 180), north = WorldNavigation.World(90, 0);
            // The ±180° edge is half the WGS84 equator; ±90° is a quarter of it.
            Assert.InRange(east.x, 20037506f, 20037510f);
            // With the WGS84 equatorial radius of 6378137 m, π × 6378137 ≈ 20037508.3 and π/2 ×
            // 6378137 ≈ 10018754.2, so each range holds its value with about 2 m of float slack.
            Assert.InRange(north.z, 10018753f, 10018756f);
            Assert.Equal(0f, east.y);
            // The projection is mirrored about longitude 0, so -180 gives exactly the negated east
            // edge.
            Assert.Equal(-east.x, WorldNavigation.World(0, -180).x);
        }

        [Fact]
        public void DetailRegionIsTheNearbyRegionalScene()
        {
            Assert.Equal("Kotka3D", WorldNavigation.Region(60.44, 26.94));
            // Since 84 km still maps to Kotka3D and Helsinki at 115 km does not, Region's cutoff
            // around that scene lies between those distances.
            Assert.Equal("Kotka3D", WorldNavigation.Region(60.2, 25.5)); // about 84 km west
            Assert.Equal("NoaaCharts", WorldNavigation.Region(51.7, 178.6));
            // Across the antimeridian from the Alaska cells.
            Assert.Equal("NoaaCharts", WorldNavigation.Region(51.4, -179.9));
            Assert.Null(WorldNavigation.Region(60.17, 24.94)); // Helsinki, about 115 km
            Assert.Null(WorldNavigation.Region(0, 0));
        }

        [Fact]
        public void ZoomProfileDefaultsValidateAndFaultsAreRefused()
        {
            ZoomProfile defaults = ZoomCalibration.Defaults();
            ZoomCalibration.Validate(defaults);
            // Version 2 is refused even with valid bands; the loaded profile in the next test
            // reports version 1.
            Assert.Throws<InvalidDataException>(() => ZoomCalibration.Validate(new ZoomProfile { version = 2, bands = ZoomCalibration.Defaults().bands }));
            Assert.Throws<InvalidDataException>(() => ZoomCalibration.Validate(new ZoomProfile { bands = new ZoomBand[0] }));
            ZoomProfile large = ZoomCalibration.Defaults(); large.bands[3].lightScale = 2.6f;
            Assert.Throws<InvalidDataException>(() => ZoomCalibration.Validate(large));
            // Bit 15 (value 32768) in band 0's visible mask must be refused.
            ZoomProfile mask = ZoomCalibration.Defaults(); mask.bands[0].visible = 1 << 15;
            Assert.Throws<InvalidDataException>(() => ZoomCalibration.Validate(mask));
        }

        [Fact]
        public void ZoomProfileSavesAndLoads()
        {
            ZoomProfile active = ZoomCalibration.Profile;
            string directory = Path.Combine(Path.GetTempPath(), "selronor-zoom-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(directory, "zoom.json");
            try
            {
                ZoomCalibration.Profile = ZoomCalibration.Defaults();
                // Renaming band 4 marks the saved file, so after the reset to defaults the name
                // can only come back through Load.
                ZoomCalibration.Profile.bands[4].name = "Koko alue";
                ZoomCalibration.Save(file);
                ZoomCalibration.Profile = ZoomCalibration.Defaults();
                // Revision is read after the reset, so Load must raise it by exactly one.
                int revision = ZoomCalibration.Revision;
                ZoomCalibration.Load(file);
                Assert.Equal(revision + 1, ZoomCalibration.Revision);
                Assert.Equal(1, ZoomCalibration.Profile.version);
                Assert.Equal(5, ZoomCalibration.Profile.bands.Length);
                Assert.Equal(.75f, ZoomCalibration.Band(20).sectorScale, 4);
                // 5000 resolves to band 4, above band 3's upper bound of 150 metres per pixel
                // checked below.
                Assert.Equal("Koko alue", ZoomCalibration.Band(5000).name);
                Assert.Equal(150f, ZoomCalibration.Profile.bands[3].upperMetresPerPixel);
            }
            finally
            {
                // Restores the shared profile even when an assertion fails, so tests that run
                // later see the one they expect.
                ZoomCalibration.Profile = active;
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void AisLayerAppliesSnapshotToItsTraffic()
        {
            // Timestamps are relative to now, so the fixes are 5 s and 60 s old and the two
            // metadata records 1 s and 90 s old.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The bundled snapshot's form: GeoJSON locations (longitude first) and vessel metadata.
            string json = "{\"locations\":{\"type\":\"FeatureCollection\",\"features\":[" +
                "{\"geometry\":{\"type\":\"Point\",\"coordinates\":[26.95,60.41]},\"properties\":{\"mmsi\":230990001,\"navStat\":0,\"heading\":88,\"sog\":10.5,\"cog\":90.5,\"timestampExternal\":" + (now - 5000) + "}}," +
                "{\"geometry\":{\"type\":\"Point\",\"coordinates\":[27.1,60.3]},\"properties\":{\"mmsi\":230990002,\"navStat\":5,\"heading\":511,\"sog\":0,\"cog\":360,\"timestampExternal\":" + (now - 60000) + "}}," +
                "{\"geometry\":{\"type\":\"Point\",\"coordinates\":[27.2,91]},\"properties\":{\"mmsi\":230990003,\"timestampExternal\":" + now + "}}]}," +
                "\"vessels\":[{\"mmsi\":230990001,\"shipType\":70,\"referencePointA\":80,\"referencePointB\":20,\"referencePointC\":8,\"referencePointD\":7,\"draught\":57,\"name\":\"TESTI@@\",\"callSign\":\"OJAB\",\"destination\":\"KOTKA\",\"timestamp\":" + (now - 1000) + "}," +
                "{\"mmsi\":230990001,\"shipType\":70,\"referencePointA\":5,\"referencePointB\":5,\"referencePointC\":2,\"referencePointD\":2,\"draught\":10,\"name\":\"OLD\",\"callSign\":\"\",\"destination\":\"\",\"timestamp\":" + (now - 90000) + "}]}";
            AisSnapshot snapshot = JsonUtility.FromJson<AisSnapshot>(json);
            var holder = new GameObject("AIS snapshot test");
            try
            {
                AisTrafficLayer layer = holder.AddComponent<AisTrafficLayer>();
                // The third fix lies outside the WGS84 range and is refused.
                Assert.Equal(2, layer.ApplyLocations(snapshot.locations));
                // Both metadata records share one MMSI; the asserts below show that the newer one,
                // 1 s old, is the one applied.
                layer.ApplyMetadata(snapshot.vessels);
                Core.AisTarget ship = layer.Traffic.Find(230990001);
                Assert.Equal(60.41, ship.Latitude, 9);
                Assert.Equal(26.95, ship.Longitude, 9);
                Assert.Equal(10.5, ship.SpeedKnots, 9);
                Assert.Equal(88, ship.Heading, 9);
                // The trailing @ padding of TESTI@@ is stripped.
                Assert.Equal("TESTI", ship.Name);
                // Length is reference points A + B (80 + 20 = 100), beam is C + D (8 + 7 = 15),
                // and draught 57 is read in tenths of a metre as 5.7.
                Assert.Equal(100, ship.Length, 9);
                Assert.Equal(15, ship.Beam, 9);
                Assert.Equal(5.7, ship.Draft, 9);
                Assert.Equal(80, ship.Bow, 9);
                Assert.Equal(7, ship.Starboard, 9);
                Core.AisTarget moored = layer.Traffic.Find(230990002);
                // Heading 511 and course 360 are the AIS values for not available, so both become
                // NaN.
                Assert.True(double.IsNaN(moored.Heading) && double.IsNaN(moored.Course));
                Assert.Null(layer.Traffic.Find(230990003));
                // Every layer shows the one shared traffic store.
                Assert.Same(ship, holder.AddComponent<AisTrafficLayer>().Traffic.Find(230990001));
                // A locations object whose type is not FeatureCollection, and a null vessel list,
                // both raise FormatException.
                Assert.Throws<FormatException>(() => layer.ApplyLocations(new AisLocations { type = "Feature" }));
                Assert.Throws<FormatException>(() => layer.ApplyMetadata(null));
            }
            finally { UnityEngine.Object.DestroyImmediate(holder); }
        }
    }
}

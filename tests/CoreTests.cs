/*
 * Tests of the engine-free core library. They check NMEA sentence parsing, licence time limits,
 * geodesy through the native library and a local metric frame, leg guidance and path
 * simplification, and route planning on small synthetic depth grids. Further tests cover which
 * fleet telemetry and AIS reports are accepted or dropped, and chart encryption. Each test builds
 * its inputs inline and traces concrete numbers through one component, so a failed assertion
 * points at a single rule.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Selronor.Core;
using Xunit;

namespace Selronor.Tests
{
    [Collection("Player")] // ChartEncryption reads SELRONOR_DPAPI_DIR, which player runs set
    public class CoreTests
    {
        /// <summary>
        /// Wraps a body as "$body*XX", where XX is the XOR of every body character in two uppercase
        /// hex digits. For a body of "A", that is 0x41, giving "$A*41".
        /// </summary>
        static string Nmea(string body) => "$" + body + "*" + body.Aggregate(0, (x, c) => x ^ c).ToString("X2");

        [Fact]
        public void NmeaFixParsesAndRejectsByItsRules()
        {
            // A fixed clock whose date matches the RMC date field, so the fixes are never judged
            // old.
            var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            var fix = new NmeaFix();
            Assert.True(fix.Parse(Nmea("GPRMC,120000,A,6012.5,N,02500.0,E,5.5,270.0,010126,,"), now) && fix.CourseFresh(now));
            Assert.False(fix.Parse(Nmea("GPRMC,120000,A,6012.5,X,02500.0,E,5.5,270.0,010126,,"), now)); // hemisphere
            // A VTG sentence still parses, yet Course and Speed come out NaN, even though the RMC
            // before it gave 270 and 5.5; a successful parse does not promise fresh values.
            Assert.True(fix.Parse(Nmea("GPVTG,90.0,M,,M,4.0,K,7.4,K"), now) && double.IsNaN(fix.Course) && double.IsNaN(fix.Speed));
        }

        [Fact]
        public void RetailLicenseTimeEnforcesLimitsAndClock()
        {
            // The baseline call passes. Each throwing call below changes one argument from it, as
            // its trailing note says.
            RetailLicenseTime.Validate(1000, 5000, 6000, 4000, 2000);
            Assert.Throws<CryptographicException>(() => RetailLicenseTime.Validate(1000, 5000, 6000, 4000, 5000)); // app expired
            Assert.Throws<CryptographicException>(() => RetailLicenseTime.Validate(1000, 5000, 6000, 4000, 4000)); // offline lease over
            Assert.Throws<CryptographicException>(() => RetailLicenseTime.Validate(1000, 5000, 6000, 7000, 2000)); // offline outlasts app
            Assert.Throws<CryptographicException>(() => RetailLicenseTime.Validate(2400, 5000, 6000, 4000, 2000)); // issued in the future
            // In both passing cases the returned value is the larger of the second and third
            // arguments: 3000, then 2000.
            Assert.Equal(3000, RetailLicenseTime.CheckClock(1000, 2000, 3000, 2500));
            Assert.Equal(2000, RetailLicenseTime.CheckClock(1000, 2000, 1750, 1800));
            Assert.Throws<CryptographicException>(() => RetailLicenseTime.CheckClock(1000, 2000, 1600, 0)); // clock turned back
        }

        [Fact]
        public void GeodesyRoundTripsThroughTheNativeLibrary()
        {
            // Checked first so that a missing native library fails here rather than inside
            // Inverse.
            Assert.True(OpenCpnGeodesy.IsAvailable);
            var origin = new GeoPosition(60.466, 26.946);
            var target = new GeoPosition(51.413, 179.280);
            var leg = OpenCpnGeodesy.Inverse(origin, target);
            Assert.InRange(leg.DistanceMetres, 7.0e6, 8.5e6);
            // Travelling the measured distance along the initial bearing must land within 1 cm of
            // the target, so the direct and inverse solutions agree.
            Assert.True(OpenCpnGeodesy.Inverse(OpenCpnGeodesy.TravelWorld(origin, leg.DistanceMetres, leg.InitialBearingDegrees), target).DistanceMetres < .01);
        }

        [Fact]
        public void LocalFrameMapsBothWaysWithin100Km()
        {
            var frame = new LocalGeodesicFrame(new GeoPosition(60.1, 25.0));
            // Local to geographic and back must return (1200, −3400) to three decimals; the second
            // coordinate of Point is Z.
            var local = frame.ToLocal(frame.ToGeographic(new Point(1200, -3400)));
            Assert.Equal(1200, local.X, 3);
            Assert.Equal(-3400, local.Z, 3);
            // Positive Z points north: 1000 m gives a latitude above the origin's.
            Assert.True(frame.ToGeographic(new Point(0, 1000)).Latitude > 60.1);
            // The frame refuses points beyond 100 km. 62° lies about 1.9° of latitude (roughly 210
            // km) north of the origin, so it is refused as well.
            Assert.Throws<ArgumentOutOfRangeException>(() => frame.ToGeographic(new Point(100001, 0)));
            Assert.Throws<ArgumentOutOfRangeException>(() => frame.ToLocal(new GeoPosition(62, 25)));
        }

        [Fact]
        public void VoyageGuidanceMeasuresLegsAndSimplifies()
        {
            // The leg runs north from (0, 0) to (0, 100), and the boat at (10, 40) is 10 m right
            // of it and 40 m along.
            var leg = new LegGuidance(new Point(0, 0), new Point(0, 100), new Point(10, 40));
            Assert.Equal(10, leg.Xte, 9); // right of a northbound leg is positive
            Assert.Equal(40, leg.Along, 9);
            Assert.False(leg.Arrived(5));
            // At (2, 110) the boat is about 10.2 m from the end, more than the radius of 5, yet it
            // counts as arrived because it has passed the leg's end.
            Assert.True(new LegGuidance(new Point(0, 0), new Point(0, 100), new Point(2, 110)).Arrived(5));
            // The signed turn takes the short way across north: 350 to 10 is +20. The exact
            // reverse resolves to −180.
            Assert.Equal(20, VoyageGuidance.Turn(350, 10), 9);
            Assert.Equal(-180, VoyageGuidance.Turn(0, 180), 9);
            // (0, 5) lies 0.1 m off the line from (0, 0) to (0.2, 10), within the 0.5 tolerance,
            // so it is dropped; the corner (0.2, 10) stays.
            var simple = VoyageGuidance.Simplify(new[] { new Point(0, 0), new Point(0, 5), new Point(0.2, 10), new Point(20, 10) }, 0.5);
            Assert.Equal(new[] { 0.0, 0.2, 20 }, simple.Select(p => p.X));
        }

        /// <summary>A 60 × 40 bay of 5 m cells, 10 m deep, with a land wall at x 140–160 m open only at the north end.</summary>
        static DepthGrid Bay(bool closed)
        {
            // Row-major: cell (x, z) sits at index z·60 + x.
            var depths = new double[60 * 40];
            for (int z = 0; z < 40; z++) for (int x = 0; x < 60; x++)
                depths[z * 60 + x] = x >= 28 && x < 32 && (closed || z < 30) ? -1 : 10;
            return new DepthGrid(60, 40, 5, depths);
        }

        [Fact]
        public void PlannerRoutesAroundAnObstacleAndReportsBlockedRoutes()
        {
            var boat = new VesselProfile("test", 9, 3, 1, .5, 1);
            var bay = Bay(false);
            // Start and end lie on either side of the wall, which spans x 140–160 m.
            var result = MarineRoutePlanner.Plan(bay, boat, new Point(40, 40), new Point(260, 40), 0, .3);
            Assert.True(result.Found, result.Reason);
            Assert.Equal(new Point(40, 40), result.Points[0]);
            Assert.Equal(new Point(260, 40), result.Points[^1]);
            Assert.Contains(result.Points, p => p.Z > 150); // around the north end of the wall
            // The planner's output must pass the grid's own CanTraverse for every consecutive
            // pair, using the same last two arguments.
            for (int i = 1; i < result.Points.Count; i++) Assert.True(bay.CanTraverse(result.Points[i - 1], result.Points[i], boat, 0, .3));
            var blocked = MarineRoutePlanner.Plan(Bay(true), boat, new Point(40, 40), new Point(260, 40), 0, .3);
            Assert.False(blocked.Found);
            // A failed plan still returns a single point and a non-empty reason.
            Assert.Single(blocked.Points);
            Assert.False(string.IsNullOrEmpty(blocked.Reason));
            // Too deep a draft for 10 m of water: the start itself is refused; high water lets it pass.
            var deep = new VesselProfile("deep", 9, 3, 9.5, .5, 1);
            Assert.False(bay.CanOccupy(new Point(40, 40), deep, 0, .3));
            Assert.True(bay.CanOccupy(new Point(40, 40), deep, 1, .3));
            // At x = 2 the boat's footprint crosses the grid's west edge, so the cell is refused
            // even though the water there is 10 m deep.
            Assert.False(bay.CanOccupy(new Point(2, 40), boat, 0, .3)); // footprint reaches off the grid
            Assert.False(MarineRoutePlanner.Plan(bay, deep, new Point(40, 40), new Point(260, 40), 0, .3).Found);
        }

        [Fact]
        public void PlannerFollowsCellCosts()
        {
            var depths = Enumerable.Repeat(10.0, 40 * 30).ToArray();
            var costs = new double[depths.Length];
            // Rows below 20 (Z under 100 m) cost 10, and rows 20–29 cost 1; the depth is 10 m
            // everywhere.
            for (int z = 0; z < 30; z++) for (int x = 0; x < 40; x++) costs[z * 40 + x] = z < 20 ? 10 : 1;
            var boat = new VesselProfile("test", 6, 2, .5, .5, 1);
            // Start and end both sit at Z 90, inside the costly rows, so a straight run would
            // cross 160 m of cost-10 cells.
            var result = MarineRoutePlanner.Plan(new DepthGrid(40, 30, 5, depths, costs), boat, new Point(20, 90), new Point(180, 90), 0, .3);
            Assert.True(result.Found);
            Assert.Contains(result.Points, p => p.Z > 100); // the cheap band in the north is worth the detour
        }

        [Fact]
        public void FleetRegistryKeepsNewestFreshTelemetry()
        {
            var fleet = new FleetRegistry();
            fleet.Apply(new VesselTelemetry("a", 2, new Point(1, 2), 90, 3), 10);
            fleet.Apply(new VesselTelemetry("a", 1, new Point(9, 9), 0, 0), 11); // older sequence ignored
            // The age counts from time 10, the last accepted report: 1.5 is within 2, and the
            // ignored report at 11 did not reset it.
            Assert.True(fleet.TryFresh("a", 11.5, 2, out var live));
            Assert.Equal(new Point(1, 2), live.Position);
            Assert.Equal(90, live.HeadingDegrees);
            fleet.Apply(new VesselTelemetry("a", 2, new Point(5, 5), 0, 0), 12); // equal sequence ignored
            // At 12 the age is exactly 2 and still fresh, which shows the ignored report at 12
            // left the time at 10; at 12.5 it is stale.
            Assert.True(fleet.TryFresh("a", 12, 2, out live) && live.Position.X == 1);
            Assert.False(fleet.TryFresh("a", 12.5, 2, out _));
            Assert.False(fleet.TryFresh("b", 10, 2, out _));
        }

        [Fact]
        public void AisTrafficValidatesReports()
        {
            var traffic = new AisTraffic();
            long t = 1791780000000;
            // t is in milliseconds. The report time is 1 s before the current time.
            Assert.True(traffic.UpdatePosition(230123456, 60, 25, t - 1000, t, 10.7, 90, 91));
            var target = traffic.Find(230123456);
            Assert.False(traffic.UpdatePosition(230123456, 61, 26, t - 2000, t, 11, 20, 21)); // older fix
            Assert.False(traffic.UpdatePosition(230123456, 61, 26, t - 1000, t, 11, 20, 21)); // same time
            Assert.False(traffic.UpdatePosition(230123456, 91, 181, t, t, 10, 0, 0));
            Assert.False(traffic.UpdatePosition(0, 60, 25, t, t, 0, 0, 0));
            Assert.False(traffic.UpdatePosition(230123456, 60, 25, 0, t, 0, 0, 0));
            // A report dated 61 s ahead of the current time is refused, and one 60 s ahead (next
            // line) is accepted.
            Assert.False(traffic.UpdatePosition(230123456, 60, 25, t + 61000, t, 0, 0, 0));
            Assert.True(traffic.UpdatePosition(230123456, 60.1, 25, t + 60000, t, 102.3, 360, 511));
            // Speed 102.3, course 360 and heading 511 are stored as NaN while the position itself
            // is accepted.
            Assert.True(double.IsNaN(target.SpeedKnots) && double.IsNaN(target.Course) && double.IsNaN(target.Heading));
            // Only the two accepted reports enter the history; the refused ones add nothing.
            Assert.Equal(2, target.History.Count);
            traffic.UpdateMetadata(230123456, "VESSEL@@", "ABCD", null, 70, 90, 15, 4.8, 5);
            traffic.UpdateMetadata(230123456, "OLD", "", "", 70, 10, 3, 1, 4);
            // Trailing '@' padding is trimmed from the name. The second update leaves the name and
            // length from the first.
            Assert.Equal(("VESSEL", "", 90.0), (target.Name, target.Destination, target.Length));
            traffic.UpdateMetadata(1, "nobody", "", "", 0, 0, 0, 0);
            // Metadata for an unknown MMSI does not create a target.
            Assert.Equal(1, traffic.Count);
            // Staleness counts from the last report's time, t + 60000: exactly 300 s is still
            // live, 301 s is stale.
            Assert.False(target.Stale(t + 60000 + 300000));
            Assert.True(target.Stale(t + 60000 + 301000));
            // One nautical mile (1852 m) due east projects to X 1852, Z 0.
            var east = AisTraffic.Project(new GeoPosition(60, 25), OpenCpnGeodesy.Travel(new GeoPosition(60, 25), 1852, 90));
            Assert.Equal(1852, east.X, 3);
            Assert.Equal(0, east.Z, 3);
            // 15° of longitude at 60° N is about 835 km, well past the 100 km limit that
            // LocalGeodesicFrame enforces.
            Assert.True(AisTraffic.Project(new GeoPosition(60, 25), new GeoPosition(60, 40)).X > 800000); // no 100 km cap
        }

        [Fact]
        public void ChartEncryptionMachineLayerRoundTripsAndPacketsHaveTheirSize()
        {
            var input = Encoding.UTF8.GetBytes("S-57 test content");
            // The flag selects the direction; applying true then false must return the input bytes
            // unchanged.
            Assert.Equal(input, ChartEncryption.MachineLocal(ChartEncryption.MachineLocal(input, true), false));
            // Exporting empty content under the name "x" yields an 85-byte packet.
            Assert.Equal(85, ChartEncryption.Export(new byte[0], "x").Length);
        }
    }
}

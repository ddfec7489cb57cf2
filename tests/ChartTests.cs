/*
 * Classification and glyph rules of the chart layers, checked through the project's own calls.
 * Most tests pass an ENC object class and a JSON attribute string to ChartCultural.FromEnc,
 * ChartHazards.Describe or ChartAidSymbols.FromEnc and compare the kind that comes back. The glyph
 * tests draw a hand-built WaterwayFeature through the Glyph helper and inspect the polygons it
 * records: their vertex counts, y ranges, tints and winding. One test builds a live
 * ChartCulturalLayer on a GameObject and destroys it at the end.
 */
using System.Collections.Generic;
using System.Linq;
using Selronor.Demo;
using UnityEngine;
using Xunit;

namespace Selronor.Tests
{
    // The enum, glyph and cultural-kind rules of the chart layers, through the project's own code
    // (modelled on the parts of BuoyageChecks, WaterwayChecks, ChartHazardChecks and
    // ChartCulturalChecks that need no recorded Kotka data).
    [Collection("Player")]
    public class ChartTests
    {
        /// <summary>
        /// Records every polygon that ChartAidSymbols.Draw hands to its callback, in drawing order,
        /// so tests can check both the geometry and its order (the cone test relies on that). Layer
        /// "marks" is used unless another is given.
        /// </summary>
        static List<(Vector2[] Points, Color Tint)> Glyph(WaterwayFeature feature, string layer = "marks")
        {
            var polygons = new List<(Vector2[], Color)>();
            ChartAidSymbols.Draw(feature, layer, (p, c) => polygons.Add((p, c)));
            return polygons;
        }

        [Fact]
        public void CulturalStationsAreTheKindsUpToThreeAndBorderSortsBeforeCoastguard()
        {
            var stations = new[] { ChartCulturalKind.Pilot, ChartCulturalKind.Border, ChartCulturalKind.Coastguard, ChartCulturalKind.Customs };
            // Pins the four station kinds to 0–3 in this order. Border (1) therefore sorts before
            // Coastguard (2) whenever kinds are compared by value.
            Assert.Equal(new[] { 0, 1, 2, 3 }, stations.Select(k => (int)k));
            // Every other kind must lie above 3, except None, which may take any value outside the
            // four stations.
            Assert.All(System.Enum.GetValues(typeof(ChartCulturalKind)).Cast<ChartCulturalKind>().Except(stations),
                k => Assert.True((int)k > 3 || k == ChartCulturalKind.None));
            // Fixes two hazard enum values, so renumbering ChartHazardKind fails here.
            Assert.Equal(12, (int)ChartHazardKind.Foul);
            Assert.Equal(15, (int)ChartHazardKind.AbovePile);
        }

        [Fact]
        public void OnlyCablesPipelinesAndFerriesAreCulturalLines()
        {
            var lines = new[] { ChartCulturalKind.Cable, ChartCulturalKind.Pipeline, ChartCulturalKind.Ferry,
                ChartCulturalKind.CableFerry, ChartCulturalKind.IceFerry, ChartCulturalKind.UnknownFerry };
            foreach (ChartCulturalKind kind in System.Enum.GetValues(typeof(ChartCulturalKind)))
            {
                // IsLine holds for exactly the six listed kinds. IsLand holds for every remaining
                // kind except None, so None is neither a line nor land.
                Assert.Equal(lines.Contains(kind), ChartCultural.IsLine(kind));
                Assert.Equal(kind != ChartCulturalKind.None && !lines.Contains(kind), ChartCultural.IsLand(kind));
            }
        }

        [Theory]
        [InlineData("PILBOP", "{}", ChartCulturalKind.Pilot)]
        [InlineData("CGUSTA", "{}", ChartCulturalKind.Coastguard)]
        [InlineData("CHKPNT", "{\"CATCHP\":2}", ChartCulturalKind.Border)]
        [InlineData("CHKPNT", "{\"INFORM\":\"Border Control for pleasure boats\"}", ChartCulturalKind.Border)]
        [InlineData("CHKPNT", "{}", ChartCulturalKind.None)]
        [InlineData("CHKPNT", "{\"CATCHP\":1}", ChartCulturalKind.Customs)]
        [InlineData("BUISGL", "{\"FUNCTN\":[\"3\"]}", ChartCulturalKind.Customs)]
        [InlineData("LNDMRK", "{\"CATLMK\":[\"19\"]}", ChartCulturalKind.Wind)]
        [InlineData("LNDMRK", "{\"CATLMK\":[\"7\"],\"FUNCTN\":[\"31\"]}", ChartCulturalKind.RadioMast)]
        [InlineData("LNDMRK", "{\"CATLMK\":[\"7\"],\"FUNCTN\":[\"29\"]}", ChartCulturalKind.Mast)]
        [InlineData("LNDMRK", "{\"CATLMK\":[\"17\"]}", ChartCulturalKind.Tower)]
        [InlineData("SILTNK", "{\"CATSIL\":4}", ChartCulturalKind.WaterTower)]
        [InlineData("SILTNK", "{\"CATSIL\":2}", ChartCulturalKind.None)]
        [InlineData("CBLSUB", "{}", ChartCulturalKind.Cable)]
        [InlineData("PIPSOL", "{}", ChartCulturalKind.Pipeline)]
        [InlineData("FERYRT", "{\"CATFRY\":2}", ChartCulturalKind.CableFerry)]
        [InlineData("FERYRT", "{\"CATFRY\":3}", ChartCulturalKind.IceFerry)]
        [InlineData("FERYRT", "{}", ChartCulturalKind.UnknownFerry)]
        public void CulturalKindFromEnc(string kind, string attributes, ChartCulturalKind expected)
        {
            // The same object class can give different kinds depending on its attributes. CHKPNT
            // gives Border for CATCHP 2 or a border INFORM text, Customs for CATCHP 1, and None
            // with no attributes. FERYRT without CATFRY falls back to UnknownFerry, not None.
            Assert.Equal(expected, ChartCultural.FromEnc(kind, attributes));
        }

        [Fact]
        public void ColocatedBorderAndCoastguardTakeOppositeSlots()
        {
            // A throwaway host with its own camera; Initialize gets an empty Rect and nulls for
            // its last two arguments.
            var host = new GameObject("Station cluster test");
            var layer = host.AddComponent<ChartCulturalLayer>();
            layer.Initialize(host.AddComponent<Camera>(), new Rect(), null, null);
            // Two stations close together, added coastguard first. The test name treats them as
            // colocated, so they must share one spot.
            layer.AddPoint(ChartCulturalKind.Coastguard, 0, 0); layer.AddPoint(ChartCulturalKind.Border, .646f, .493f);
            // The border point is pushed up (positive y) and the coastguard point down, even
            // though the coastguard was added first.
            Assert.True(layer.ScreenOffset(ChartCulturalKind.Border, .646f, .493f).y > 0);
            Assert.True(layer.ScreenOffset(ChartCulturalKind.Coastguard, 0, 0).y < 0);
            Assert.True(layer.KindCount(ChartCulturalKind.Border) == 1 && layer.KindCount(ChartCulturalKind.Coastguard) == 1);
            // DestroyImmediate removes the host at once, so later tests in the shared engine do
            // not find this layer or its camera.
            UnityEngine.Object.DestroyImmediate(host);
        }

        [Theory]
        [InlineData("UWTROC", "{\"WATLEV\":2}", ChartHazardKind.RockAbove)]
        [InlineData("UWTROC", "{\"WATLEV\":3}", ChartHazardKind.RockUnder)]
        [InlineData("UWTROC", "{\"WATLEV\":5}", ChartHazardKind.RockAwash)]
        [InlineData("UWTROC", "{\"WATLEV\":4}", ChartHazardKind.CoversRock)]
        [InlineData("UWTROC", "{}", ChartHazardKind.Unknown)]
        [InlineData("WRECKS", "{\"WATLEV\":2,\"CATWRK\":5}", ChartHazardKind.VisibleWreck)]
        [InlineData("WRECKS", "{\"WATLEV\":3,\"CATWRK\":1}", ChartHazardKind.SafeWreck)]
        [InlineData("WRECKS", "{\"WATLEV\":3,\"CATWRK\":2}", ChartHazardKind.DangerWreck)]
        [InlineData("WRECKS", "{}", ChartHazardKind.UnclassifiedWreck)]
        [InlineData("OBSTRN", "{\"CATOBS\":6}", ChartHazardKind.Foul)]
        [InlineData("PILPNT", "{\"WATLEV\":3}", ChartHazardKind.SubmergedPile)]
        public void HazardKindFromEnc(string kind, string attributes, ChartHazardKind expected)
        {
            // The two trailing arguments are fixed at 0 and false here, so only the object class
            // and attributes choose the kind. A missing WATLEV on UWTROC gives Unknown, and an
            // empty WRECKS gives UnclassifiedWreck.
            Assert.Equal(expected, ChartHazards.Describe(kind, attributes, 0, false).Kind);
        }

        [Fact]
        public void HazardDepthRules()
        {
            Assert.Equal(ChartHazardKind.KnownWreck, ChartHazards.Describe("WRECKS", "{\"WATLEV\":3,\"CATWRK\":2}", 7.5f, true).Kind);
            // With QUASOU 2 the wreck stays DangerWreck despite the 15 m depth. With QUASOU 7 the
            // depth instead gets a ">" prefix.
            Assert.Equal(ChartHazardKind.DangerWreck, ChartHazards.Describe("WRECKS", "{\"CATWRK\":2,\"QUASOU\":[\"2\"]}", 15, true).Kind);
            Assert.Equal(">", ChartHazards.Describe("WRECKS", "{\"CATWRK\":2,\"QUASOU\":[\"7\"]}", 15, true).DepthPrefix);
            Assert.Equal(ChartHazardKind.KnownObstruction, ChartHazards.Describe("OBSTRN", "{\"WATLEV\":3}", 4.6f, true).Kind);
            // LNDARE is a hazard only when the fifth argument is true (Islet); otherwise it
            // returns null, like SOUNDG, which is never a hazard.
            Assert.Equal(ChartHazardKind.Islet, ChartHazards.Describe("LNDARE", "{}", 0, false, true).Kind);
            Assert.Null(ChartHazards.Describe("LNDARE", "{}", 0, false, false));
            Assert.Null(ChartHazards.Describe("SOUNDG", "{}", 0, false));
        }

        [Fact]
        public void EncMarksMapToNavigationKindsAndShapes()
        {
            for (int shape = 1; shape <= 8; shape++)
            {
                var mark = ChartAidSymbols.FromEnc("BOYLAT", "source", "{\"CATLAM\":1,\"BOYSHP\":" + shape + "}");
                // CATLAM 1 gives navigation kind 1 and BOYSHP is copied unchanged into buoyShape
                // for each shape 1–8.
                Assert.True(mark.navigationKind == 1 && mark.buoyShape == shape && mark.type == "Poiju");
            }
            // CATLAM 4 gives kind 2, and a buoy with no CATLAM gets kind 0 rather than null.
            Assert.Equal(2, ChartAidSymbols.FromEnc("BOYLAT", "", "{\"CATLAM\":4}").navigationKind);
            Assert.Equal(0, ChartAidSymbols.FromEnc("BOYLAT", "", "{}").navigationKind);
            // CATCAM values written as JSON decimals ("1.0") must still be read. CATCAM 1–4 give
            // kinds 3, 6, 4, 5, which the cone theory below labels north, east, south and west.
            Assert.Equal(new[] { 3, 6, 4, 5 }, new[] { 1, 2, 3, 4 }.Select(c => ChartAidSymbols.FromEnc("BCNCAR", "", "{\"CATCAM\":" + c + ".0}").navigationKind));
            // A depth area is not an aid, so FromEnc returns null.
            Assert.Null(ChartAidSymbols.FromEnc("DEPARE", "", "{}"));
            // Only the "fairway edge" INFORM wording yields a distance, with its space dropped
            // ("53m"); the "centre" wording yields an empty string.
            Assert.Equal("53m", ChartAidSymbols.EdgeDistance("{\"INFORM\":\"Distance to fairway edge 53 m.\"}"));
            Assert.Equal("", ChartAidSymbols.EdgeDistance("{\"INFORM\":\"Distance to fairway centre 53 m.\"}"));
        }

        [Fact]
        public void EveryNavigationKindHasAFiniteInkedGlyph()
        {
            // Kinds 1–9 each must draw at least one polygon of three or more finite points, with
            // at least one of them in Ink.
            for (int kind = 1; kind <= 9; kind++)
            {
                var glyph = Glyph(new WaterwayFeature { navigationKind = kind, type = "Viitta" });
                Assert.NotEmpty(glyph);
                Assert.All(glyph, p => Assert.True(p.Points.Length >= 3 && p.Points.All(v => float.IsFinite(v.x) && float.IsFinite(v.y))));
                Assert.Contains(glyph, p => p.Tint == ChartAidSymbols.Ink);
            }
        }

        [Theory]
        [InlineData(3, true, true)]   // north: upper cone up, lower cone up
        [InlineData(4, false, false)] // south
        [InlineData(5, false, true)]  // west
        [InlineData(6, true, false)]  // east
        public void CardinalConesComeUpperFirst(int kind, bool upperUp, bool lowerUp)
        {
            // Cones are the ink triangles; a cardinal mark must draw exactly two of them.
            var cones = Glyph(new WaterwayFeature { navigationKind = kind, type = "Viitta" })
                .Where(p => p.Points.Length == 3 && p.Tint == ChartAidSymbols.Ink).Select(p => p.Points).ToArray();
            Assert.Equal(2, cones.Length);
            // The first cone drawn lies wholly above the second, so the upper cone always comes
            // first.
            Assert.True(cones[0].Min(v => v.y) > cones[1].Max(v => v.y));
            // A cone points up when exactly one vertex holds its top y (the apex); a downward cone
            // has two vertices sharing the top (its base). North expects {true, true}.
            Assert.Equal(new[] { upperUp, lowerUp }, cones.Select(c => c.Count(v => v.y == c.Max(q => q.y)) == 1));
        }

        [Fact]
        public void LeadingBeaconBoardsAndPlainBuoy()
        {
            var board = Glyph(new WaterwayFeature { type = "Linjamerkki", daymark = "Muoto: Suorakaide" });
            // A rectangular board is an ink quad spanning y 9 to 15.
            Assert.Contains(board, p => p.Tint == ChartAidSymbols.Ink && p.Points.Length == 4 && p.Points.Min(v => v.y) == 9 && p.Points.Max(v => v.y) == 15);
            var triangle = Glyph(new WaterwayFeature { type = "Linjamerkki", daymark = "Muoto: Kolmiomainen" });
            // The triangular board wording draws exactly one ink triangle.
            Assert.Single(triangle, p => p.Tint == ChartAidSymbols.Ink && p.Points.Length == 3);
            var buoy = Glyph(new WaterwayFeature { type = "Poiju" });
            // A plain buoy must draw no board-like ink quad. That would be one taller than 5 and
            // wider than 2 across x − 0.2y, a width taken along axes slanted by 0.2 per unit of
            // height.
            Assert.DoesNotContain(buoy, p => p.Tint == ChartAidSymbols.Ink && p.Points.Length == 4 && p.Points.Max(v => v.y) - p.Points.Min(v => v.y) > 5
                && p.Points.Max(v => v.x - v.y * .2f) - p.Points.Min(v => v.x - v.y * .2f) > 2);
        }

        [Fact]
        public void LightsAreTintedBySectorColourAndRaconIsMagenta()
        {
            // A sector light with colours "p" and "vi" must draw in both LightColor tints.
            var light = Glyph(new WaterwayFeature { type = "Sektoriloisto", lights = new[] { new MarineLight { sectors = new[] { new LightSector { colour = "p" }, new LightSector { colour = "vi" } } } } });
            Assert.Contains(light, p => p.Tint == ChartAidSymbols.LightColor("p"));
            Assert.Contains(light, p => p.Tint == ChartAidSymbols.LightColor("vi"));
            // Magenta appears only with the racon text; a plain kind-1 beacon has none. The racon
            // attributes are a bare fragment without braces.
            Assert.DoesNotContain(Glyph(new WaterwayFeature { type = "Viitta", navigationKind = 1 }), p => p.Tint == ChartAidSymbols.Magenta);
            Assert.Contains(Glyph(new WaterwayFeature { type = "Merimajakka", attributes = "\"tutkamajakoiden_tiedot\": \"Racon\"" }), p => p.Tint == ChartAidSymbols.Magenta);
        }

        [Fact]
        public void EveryPolygonIsConvexForTheCentroidFan()
        {
            // Nine beacon kinds, nine buoy shapes 0–8 (lit, with navigationKind equal to the
            // shape), and seven other aid types with kind 7 and a racon.
            var features = Enumerable.Range(1, 9).Select(k => new WaterwayFeature { type = "Viitta", navigationKind = k })
                .Concat(Enumerable.Range(0, 9).Select(s => new WaterwayFeature { type = "Poiju", buoyShape = s, navigationKind = s, light = true }))
                .Concat(new[] { "Merimajakka", "Sektoriloisto", "Tutkamerkki", "Tunnusmajakka", "Kummeli", "Linjamerkki", "Reunamerkki" }
                    .Select(t => new WaterwayFeature { type = t, navigationKind = 7, attributes = "\"tutkamajakoiden_tiedot\": \"Racon\"" }));
            foreach (var feature in features)
                foreach (var (points, _) in Glyph(feature))
                    for (int i = 0; i < points.Length; i++)
                    {
                        // Each consecutive vertex triple, wrapping around the polygon's end.
                        Vector2 a = points[i], b = points[(i + 1) % points.Length], c = points[(i + 2) % points.Length];
                        // The cross product of successive edges must not be negative (1e-4
                        // tolerance for float error). All turns therefore go the same way, which
                        // keeps each polygon convex, as a fan from the centroid needs. The message
                        // names the failing type and buoy shape.
                        Assert.True((b.x - a.x) * (c.y - b.y) - (b.y - a.y) * (c.x - b.x) >= -1e-4f, feature.type + " " + feature.buoyShape);
                    }
        }
    }
}

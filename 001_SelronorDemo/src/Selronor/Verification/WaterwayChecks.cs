/*
 * Checks the bundled waterway resource, the boundary resource and the chart presentation helpers
 * against a fixed list of expectations, and returns how many passed. The run starts with the
 * imported data: layers, feature identities, geographic bounds and kept attributes. It then
 * exercises the light rhythm and sector logic, chart glyphs, light codes, arc geometry, fairway
 * draft text and label bounds, dash distances and boundary classification. All checks feed one
 * local counter through Assert, and the first failure throws. The two local functions at the end
 * read `routes` and `mml`, which are assigned before those functions are first called.
 */
using System;
using System.Linq;
using Selronor.Demo;
using UnityEngine;

namespace Selronor.Verification
{
    public static class WaterwayChecks
    {
        /// <summary>
        /// Returns the count only when every check passes, so a caller never sees a partial count.
        /// A missing resource makes `.text` throw a NullReferenceException before any check runs.
        /// </summary>
        public static int Run()
        {
            int checks = 0;
            // Increments the shared `checks` counter only after a condition holds. The thrown
            // message carries the failing check's name.
            void Assert(bool condition, string name)
            {
                if (!condition) throw new Exception("Waterway verification: " + name);
                checks++;
            }
            // Resources paths omit the file extension. The asset is parsed once, and every data
            // check below reads this same object.
            var data = JsonUtility.FromJson<WaterwayBundle>(Resources.Load<TextAsset>("Waterways/GulfWaterways").text);
            Assert(data.source.Contains("Väylävirasto") && data.licence == "CC BY 4.0", "source and licence retained");
            // Fifteen distinct keys means no layer key is duplicated, so each later `First(l =>
            // l.key == ...)` finds exactly one layer. A missing key would make `First` throw
            // instead of failing an Assert.
            Assert(data.layers.Length == 15 && data.layers.Select(l => l.key).Distinct().Count() == 15, "complete imported layers");
            var all = data.layers.SelectMany(l => l.features).ToArray();
            // Ids are compared across all layers together, not layer by layer, so the same id in
            // two layers also fails.
            Assert(all.Length > 15000 && all.Select(f => f.id).Distinct().Count() == all.Length, "real features with unique source identities");
            // Attributes are kept as raw JSON object text. Only the leading brace is checked here.
            Assert(all.All(f => !string.IsNullOrEmpty(f.attributes) && f.attributes.StartsWith("{")), "source attributes retained");
            // Geometry must never be sampled beyond the verified publication rectangle.
            var points = all.SelectMany(f => f.points.Concat(f.paths.SelectMany(p => p.points))).ToArray();
            // The bounds are longitude 22–30.6 and latitude 58.8–61.2, widened by 0.00001 so that
            // points rounded at the clip edge still pass. Standalone points and path points are
            // tested together.
            Assert(points.All(p => p.lon >= 21.99999 && p.lon <= 30.60001 && p.lat >= 58.79999 && p.lat <= 61.20001),
                "all display geometries exactly clipped to Gulf bounds");
            // A part with fewer than two points cannot form a line segment.
            Assert(all.All(f => f.paths.All(p => p.points.Length >= 2)), "valid line and ring parts");
            var marks = data.layers.First(l => l.key == "marks").features;
            Assert(marks.Any(f => f.name == "Tiiskeri" && f.type == "Merimajakka" && f.points.Length > 0), "actual named lighthouse imported");
            var lightFeatures = data.layers.First(l => l.key == "lights").features;
            Assert(lightFeatures.Any(f => f.summary.Contains("Valotunnus") && f.attributes.Contains("viralvalotunnuse")), "actual light characteristics retained");
            var fairways = data.layers.First(l => l.key == "fairways").features;
            Assert(fairways.Any(f => f.summary.Contains("Mitoitussyväys") && f.summary.Contains("Vertaustaso") && f.paths.Length > 0),
                "fairway geometry, design draft and datum retained");
            var sectors = data.layers.First(l => l.key == "sectors").features;
            Assert(sectors.Any(f => f.summary.Contains("Sektorin alkukulma") && f.summary.Contains("Sektorin loppukulma")),
                "source light-sector angles retained");
            // The selected point must keep its two exact source rhythm phases and the reviewed
            // sector convention; the east-cardinal line corresponds to the source daymark text.
            var kiviletto = all.First(f => f.aidNumber == "232" && f.lights != null && f.lights.Length > 0).lights[0];
            Assert(kiviletto.signature == "LFl 6 s" && kiviletto.rhythmKnown && kiviletto.period == 6f,
                "Kiviletto matches reviewed PDF light rhythm");
            // With a 6 s period the light is on for [0, 2) and dark for [2, 6). The case at 6
            // checks that time wraps back to phase start.
            Assert(kiviletto.OnAt(0) && kiviletto.OnAt(1.99) && !kiviletto.OnAt(2) && !kiviletto.OnAt(5.99) && kiviletto.OnAt(6),
                "source light/dark boundary and repeated period");
            // The outward start of 233 is the sector start of 53 plus 180, the reciprocal bearing
            // seen from the light.
            Assert(kiviletto.sectors.Length == 1 && kiviletto.sectors[0].start == 53 && kiviletto.sectors[0].end == 57
                && kiviletto.sectors[0].OutwardStart == 233, "Kiviletto sector uses observer-to-light convention and reciprocal fan");
            // This sector crosses north (324.5 → 53). It is reused below for the arc test.
            var wrapping = new LightSector { start = 324.5f, end = 53f };
            // Containment is half-open: the end bearing 53 is excluded, while 0 and 350 on the
            // wrapped side are included.
            Assert(wrapping.Contains(350) && wrapping.Contains(0) && wrapping.Contains(52)
                && !wrapping.Contains(53) && !wrapping.Contains(180), "north-crossing sector half-open boundaries");
            // With `fullCircle` set, 0–360 must keep width 360 and contain any bearing rather than
            // collapse to an empty span.
            Assert(new LightSector { start = 0, end = 360, fullCircle = true }.Contains(123) &&
                new LightSector { start = 0, end = 360, fullCircle = true }.Width == 360, "full circle survives angle normalization");
            // An empty phase list must read as dark, not as a default rhythm.
            Assert(!new MarineLight { phases = Array.Empty<float>() }.OnAt(0), "unknown rhythm is not invented");
            var allLights = all.Where(f => f.lights != null).SelectMany(f => f.lights).ToArray();
            // Phases come in on/dark pairs, so the count is even. Each duration is positive, and
            // their sum stays within 0.025 s of the stated period. Lights with unknown rhythm are
            // skipped.
            Assert(allLights.Where(l => l.rhythmKnown).All(l => l.phases.Length % 2 == 0
                && l.phases.All(p => p > 0) && Math.Abs(l.phases.Sum() - l.period) < 0.025), "all imported rhythms sum to source period");
            // Bounds are inclusive, so a sector end stored as 360 is accepted.
            Assert(allLights.Where(l => l.sectors != null).SelectMany(l => l.sectors).All(s =>
                s.bearingConvention == "observer-to-light" && s.start >= 0 && s.start <= 360 && s.end >= 0 && s.end <= 360),
                "normalized sectors preserve convention and bounds");
            Assert(all.Any(f => f.navigationKind == 6 && f.daymark.Contains("Musta/keltainen/musta")), "east cardinal classification agrees with source daymark");
            // The leading-line bearing must match 354.9 within 0.001, with 271 as the front mark
            // and 233 as the back.
            Assert(all.First(f => f.aidNumber == "271" && f.leadingLines != null).leadingLines.Any(l =>
                l.front == "271" && l.back == "233" && Math.Abs(l.bearing - 354.9) < 0.001), "Harvassaari pair agrees with reviewed PDF and register");
            // A fixed timestamp prefix pins the check to one source snapshot, so regenerated data
            // from another snapshot fails here.
            Assert(!string.IsNullOrEmpty(data.sourceUtc) && data.sourceUtc.StartsWith("2026-10-12"),
                "source snapshot date is independent of preprocessing date");
            // A late-appearing unpaired source occulting duration must keep its full repeated
            // rhythm in the paired 8 s cycle, including its long trailing darkness.
            var kotka = all.First(f => f.aidNumber == "13055" && f.lights != null && f.lights.Length > 0).lights[0];
            // Eight phases are four on/dark pairs. Index 7 is a dark phase, because even indices
            // are on (OnAt(0) is true), and it must hold the 13.5 s darkness.
            Assert(kotka.rhythmKnown && kotka.phases.Length == 8 && Math.Abs(kotka.phases[7] - 13.5) < 0.001,
                "Kotka lighthouse trailing darkness stays on the dark phase");
            // Time 20 must fall inside that long trailing darkness.
            Assert(kotka.OnAt(0) && !kotka.OnAt(2) && kotka.OnAt(5) && !kotka.OnAt(20),
                "four flashes and long final darkness use actual source rhythm");
            // The Admiralty/navigation white is chart yellow; real screen lights stay white.
            Assert(new LightSector { colour = "v" }.ChartTint == ChartAidSymbols.LightColor("v")
                && new LightSector { colour = "v" }.Tint == Color.white, "white chart light is yellow while physical preview stays white");
            // A "-" radar attribute counts as absent, while the named lighthouse feature must
            // report radar.
            Assert(!ChartAidSymbols.HasRadar(new WaterwayFeature { attributes = "{\"tutkamajakoiden_tiedot\":\"-\"}" }) &&
                ChartAidSymbols.HasRadar(all.First(f => f.name == "Tiiskeri")),
                "missing radar placeholder must not create a Racon glyph");
            // Maps CATCAM 1–4 to navigation kinds 3, 6, 4 and 5. The ".0" suffix checks that
            // float-formatted categories still parse.
            foreach (var expected in new[] { Tuple.Create(1, 3), Tuple.Create(2, 6), Tuple.Create(3, 4), Tuple.Create(4, 5) }) {
                Assert(ChartAidSymbols.FromEnc("BOYCAR", "test", "{\"CATCAM\":" + expected.Item1 + ".0}").navigationKind == expected.Item2,
                    "S-57 cardinal category mapped to chart symbol");
            }
            // Every supported light, mark and buoy family has a finite vector geometry.
            for (int kind = 1; kind <= 9; kind++) {
                // These locals are updated from inside the Draw callback through closure capture.
                int polygons = 0;
                bool finite = true, hasInk = false;
                // Draw calls the callback once per polygon with its points and colour. Every kind
                // uses the same mark type and layer, so only `navigationKind` changes.
                ChartAidSymbols.Draw(new WaterwayFeature { navigationKind = kind, type = "Viitta" }, "marks", (pts, color) => {
                    polygons++;
                    // `&=` lets a single degenerate polygon (fewer than three points, or a NaN
                    // coordinate) fail the whole kind.
                    finite &= pts.Length >= 3 && pts.All(v => !float.IsNaN(v.x) && !float.IsNaN(v.y));
                    // At least one polygon must use the ink colour.
                    hasInk |= color == ChartAidSymbols.Ink;
                });
                Assert(polygons > 0 && finite && hasInk, "finite vector glyph for navigation class " + kind);
            }
            // The two cones are orientation geometry: north has the lower cone open up, south the other.
            foreach (var kind in new[] { 3, 4, 5, 6 }) {
                // Results are kept in draw order, so the expected arrays below depend on which
                // cone is drawn first.
                var cones = new System.Collections.Generic.List<bool>(); // lower cone open-up?
                ChartAidSymbols.Draw(new WaterwayFeature { navigationKind = kind, type = "Viitta" }, "marks", (pts, color) => {
                    // Every ink triangle is counted. Any extra ink triangle for these kinds would
                    // lengthen the list and fail SequenceEqual.
                    if (pts.Length == 3 && color == ChartAidSymbols.Ink)
                        cones.Add(pts.Count(v => v.y == pts.Max(q => q.y)) == 1); // apex row has one vertex => open up
                });
                // Expected cone pattern by kind: 3 → both true, 4 → both false, 5 → false then
                // true, 6 → true then false.
                Assert(cones.SequenceEqual(kind == 3 ? new[] { true, true } : kind == 4 ? new[] { false, false }
                    : kind == 5 ? new[] { false, true } : new[] { true, false }), "cardinal cones agree with PDF orientation " + kind);
            }
            // The light-code and projected-arc rules are the PNI/49/1 and 43/1 definitions.
            var codeFeature = new WaterwayFeature { lights = new[] { new MarineLight { signature = "Fl (3) 15 s",
                hasWaterHeight = true, heightWater = 21, sectors = new[] {
                    new LightSector { colour = "v" }, new LightSector { colour = "p" }, new LightSector { colour = "vi" } } } } };
            // Spaces leave the signature, and the colours v, p and vi become W, R, G in sector
            // order. Then follow the period (15s) and the water height (21m). No range part is
            // added because `hasNominalRange` is false.
            Assert(ChartAidSymbols.LightCode(codeFeature) == "Fl(3)WRG.15s21m", "chart light code follows PDF example without inventing unknown range");
            // Bearing 0 yields the north vector and 90 the east vector, so bearings run clockwise
            // from north.
            Assert((ChartLightObject.Direction(0f, Vector3.forward, Vector3.right) - Vector3.forward).magnitude < 0.001f
                && (ChartLightObject.Direction(90f, Vector3.forward, Vector3.right) - Vector3.right).magnitude < 0.001f,
                "true north and east geometry");
            // The wrapping sector 324.5–53 is drawn reciprocally at radius 100, so its arc runs
            // from 144.5 (324.5 − 180) to 233 (53 + 180).
            var arc = ChartLightObject.Arc(wrapping, 100, Vector3.forward, Vector3.right);
            Assert((arc[0] - ChartLightObject.Direction(144.5f, Vector3.forward, Vector3.right) * 100).magnitude < 0.001f
                && (arc[arc.Length - 1] - ChartLightObject.Direction(233, Vector3.forward, Vector3.right) * 100).magnitude < 0.002f,
                "north wrap reciprocal arc endpoints");
            // Every arc point must lie at radius 100 with y exactly 0.
            Assert(arc.All(v => Math.Abs(v.magnitude - 100) < 0.001f && v.y == 0), "smooth sector arc remains horizontal at fixed radius");
            // The expected 63 equals the passed 39 plus the ground height 8 times the scale
            // argument 3.
            Assert(ChartLightObject.FocalHeight(new MarineLight { hasGroundHeight = true, heightGround = 8, hasWaterHeight = true, heightWater = 21 }, true, 39, 0, 3) == 63,
                "ground-relative height uses display terrain scale");
            // Water-relative: the water height 21 times the scale argument 3 gives 63.
            Assert(ChartLightObject.FocalHeight(new MarineLight { hasWaterHeight = true, heightWater = 21 }, false, 0, 0, 3) == 63,
                "water-relative focal height");
            // With no height known, the result is the passed 39 unchanged.
            Assert(ChartLightObject.FocalHeight(new MarineLight(), true, 39, 0, 3) == 39, "unknown focal height is not invented");
            Assert(ChartLightObject.Letter("v") == "W" && ChartLightObject.Letter("p") == "R" && ChartLightObject.Letter("vi") == "G", "chart sector letters");
            // PDF worked example with both nominal range and focal height.
            var exampleFeature = new WaterwayFeature { lights = new[] { new MarineLight { signature = "Fl (3) 15 s", hasWaterHeight = true, heightWater = 21,
                hasNominalRange = true, nominalRange = 15, occasional = true, sectors = new[] {
                    new LightSector { colour = "v" }, new LightSector { colour = "p" }, new LightSector { colour = "vi" } } } } };
            // Adding nominal range 15 appends "15M", and the occasional flag appends "occas" on a
            // new line.
            Assert(ChartAidSymbols.LightCode(exampleFeature) == "Fl(3)WRG.15s21m15M\noccas", "complete parameterized reference code");
            var routes = data.layers.First(l => l.key == "fairways").features;
            // Every fairway feature must carry fairway data, which the later `.fairway` reads rely
            // on. Classes 1 through 6 must each occur at least once.
            Assert(routes.All(f => f.fairway != null) && Enumerable.Range(1, 6).All(Has),
                "all actual route classes joined from official register");
            Assert(routes.Any(f => f.fairway.classification == 0), "unknown class retained instead of inferred from depth");
            // Drafts use a decimal comma inside angle brackets.
            Assert(FairwayPresentation.DraftText(new FairwayChartData { hasDepth = true, designDraft = 1.5f, estimated = true, classification = 6 }) == "< 1,5 >",
                "estimated small craft draft notation");
            // Without approval, a dash replaces the 4.5 value.
            Assert(FairwayPresentation.DraftText(new FairwayChartData { hasDepth = true, designDraft = 4.5f, approved = false }) == "< — >",
                "unapproved draft is not presented as authorized");
            Assert(FairwayPresentation.DraftText(new FairwayChartData { hasDepth = true, designDraft = 4.5f, approved = true }) == "< 4,5 >",
                "authorized draft notation");
            // Class 1 with reference N2000 yields an empty string even though a depth is present.
            Assert(FairwayPresentation.DraftText(new FairwayChartData { hasDepth = true, designDraft = 9, approved = true, classification = 1, reference = "N2000" }) == "",
                "current N2000 commercial chart omits design draft");
            // Every area feature must have non-null fairway data, or this filter throws.
            var verified = data.layers.First(l => l.key == "areas").features.Where(f => f.fairway.verifiedArea).ToArray();
            // Triangles form an index list, so its length is a multiple of three and each index
            // must point into `vertices`.
            Assert(verified.Length > 1000 && verified.All(f => f.fairway.triangles.Length > 0 && f.fairway.triangles.Length % 3 == 0
                && f.fairway.triangles.All(i => i >= 0 && i < f.fairway.vertices.Length)), "actual verified polygons with valid indexed fill geometry");
            Assert(data.layers.First(l => l.key == "areas").features.Where(f => !f.fairway.verifiedArea).All(f => f.fairway.triangles.Length == 0),
                "unverified areas never receive a swept fill");
            // The segments are 10 and 90 long, 100 in total. Half, 50, lies 40 into the second
            // segment, at (10,0,40) heading +z. The middle vertex would instead give (10,0,0).
            var halfway = FairwayPresentation.Halfway(new[] { Vector3.zero, new Vector3(10, 0, 0), new Vector3(10, 0, 90) });
            Assert(halfway.Item1 == new Vector3(10, 0, 40) && halfway.Item2 == Vector3.forward,
                "annotation uses half path length rather than middle vertex");
            var dashes = new S57Lines();
            // Each segment is 50 long (a 30-40-50 triangle).
            dashes.Add(new[] { Vector3.zero, new Vector3(30, 0, 40), new Vector3(60, 0, 80) }, false, true);
            var dash = dashes.Mesh();
            // Each path point yields two vertices sharing a cumulative distance, hence the pairs
            // 0, 50, 100.
            Assert(dash.uv.Select(v => v.x).SequenceEqual(new[] { 0f, 0f, 50f, 50f, 100f, 100f }), "dash distance is continuous across vertices");
            // Unity's Destroy is for play mode. In the editor, DestroyImmediate releases the test
            // mesh at once.
            if (Application.isPlaying) UnityEngine.Object.Destroy(dash); else UnityEngine.Object.DestroyImmediate(dash);
            // At 90° a 100-wide label gives a 40 × 124 box, so the long side follows the text
            // direction.
            Assert(Mathf.Abs(FairwayPresentation.AnnotationBounds(Vector2.zero, 100, 90).height - 124) < 0.01f
                && Mathf.Abs(FairwayPresentation.AnnotationBounds(Vector2.zero, 100, 90).width - 40) < 0.01f, "collision bounds rotate with vertical fairway text");
            // Two 100-wide labels with origins 110 apart must still overlap, so the bounds reserve
            // space beyond the text width itself.
            Assert(FairwayPresentation.AnnotationBounds(Vector2.zero, 100, 0).Overlaps(FairwayPresentation.AnnotationBounds(new Vector2(110, 0), 100, 0)),
                "draft-change annotation reserves readable separation");
            // BOUNDARIES: state, territorial and area graphics are semantic, not legend names.
            Assert(ChartBoundary.FromEnc("RESARE", "{\"CATREA\":[\"4\"]}") == ChartBoundaryKind.NatureReserve, "nature reserve is selected from actual S-57 category");
            Assert(ChartBoundary.FromEnc("RESARE", "{\"CATREA\":[\"9\"]}") == ChartBoundaryKind.RestrictedArea, "military restricted area is not a nature reserve");
            Assert(ChartBoundary.FromEnc("MIPARE", "{\"CATMPA\":[\"4\"]}") == ChartBoundaryKind.FiringArea, "firing category has its own graphic");
            Assert(ChartBoundary.FromEnc("MIPARE", "{\"CATMPA\":[\"3\"]}") == ChartBoundaryKind.RestrictedArea, "submarine exercises are not falsely labelled firing");
            // Local governance domains are not international and an unknown magnetic
            // variation is explicitly not rendered as an anomaly.
            Assert(ChartBoundary.FromEnc("ADMARE", "{\"JRSDTN\":3,\"OBJNAM\":\"Kotka VTS\"}") == ChartBoundaryKind.None,
                "VTS administrative area is not an international border");
            // A plain VALMAG value must not produce a boundary.
            Assert(ChartBoundary.FromEnc("MAGVAR", "{\"VALMAG\":9}") == ChartBoundaryKind.None,
                "ordinary magnetic variation is not a local anomaly");
            // An anomaly label shows the VALLMA value. When the value is absent, it must not fall
            // back to zero.
            Assert(ChartBoundary.Label(ChartBoundaryKind.MagneticAnomaly, "{\"VALLMA\":3}") == "± 3°" &&
                ChartBoundary.Label(ChartBoundaryKind.MagneticAnomaly, "{}") != "± 0°",
                "anomaly value shown only when supplied");
            // Each object code maps to its own kind.
            Assert(ChartBoundary.FromEnc("STSLNE", "{}") == ChartBoundaryKind.Baseline &&
                ChartBoundary.FromEnc("TESARE", "{}") == ChartBoundaryKind.TerritorialLimit,
                "baseline and territorial limit are distinct");
            // A second resource with its own JSON shape. It is parsed separately from the waterway
            // bundle.
            var mml = JsonUtility.FromJson<MapBoundaryData>(
                Resources.Load<TextAsset>("MapBoundaries/Kotka").text);
            // Kinds 3 and 6 are not required to be present.
            Assert(mml.licence == "CC BY 4.0" && new[] { 0, 1, 2, 4, 5, 7 }.All(KindPresent),
                "actual MML state, maritime, nature, protection and sea boundaries imported");
            // Kinds 0 and 1 must each carry a fixed class code in their attributes.
            Assert(mml.features.Where(f => f.kind == 0 || f.kind == 1).All(f => f.attributes.Contains("84111")),
                "only actual state-border class becomes an international boundary");
            // Only x and z are tested for NaN. The y coordinate is not checked.
            Assert(mml.features.All(f => f.paths.All(p => p.points.Length >= 2
                && p.points.All(v => !float.IsNaN(v.x) && !float.IsNaN(v.z)))), "finite MML boundary paths");
            // Reached only when every Assert has passed.
            return checks;

            // Local functions may be called before their declaration. They read `routes` and `mml`
            // at call time, after both are assigned.
            bool Has(int c) { return routes.Any(f => f.fairway.classification == c); }
            bool KindPresent(int k) { return mml.features.Any(f => f.kind == k); }
        }
    }
}

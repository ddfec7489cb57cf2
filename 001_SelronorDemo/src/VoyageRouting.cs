/*
 * Plans a vessel route across a raster built from chart data and returns the points together with
 * any problems found along them. Plan first rejects endpoints on land, then calls PlanArea with
 * progressively wider search areas and coarser cells. It returns the first pass that does not
 * report a failed search; if all three fail, it reruns the widest pass in diagnostic mode so the
 * user gets an editable proposal. PlanArea fills shared per-cell arrays (depths, problem flags,
 * shore and island distances, fairway marks, costs) through local helpers that all use the same
 * grid origin and cell size. It then searches or takes the manual waypoints, rounds the corners
 * with Round, rechecks the result against land and builds the Result. Restricted is a separate
 * single-point test against restricted chart areas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Selronor.Core;

namespace Selronor.Demo
{
    public static class VoyageRouting
    {
        /// <summary>
        /// Outcome of one planning call: points are in world coordinates with y set to 0, and the
        /// flags tell the caller whether the route must be reviewed or was not drawn at all.
        /// </summary>
        public sealed class Result
        {
            public string Message;
            public bool NeedsReview;
            /// <summary>
            /// Starts at positive infinity and stays there if no route point falls on a cell with a
            /// known depth.
            /// </summary>
            public double MinimumModelDepth;
            public bool SearchFailed;
            /// <summary>
            /// Counts the widening passes run by Plan; the diagnostic rerun is not counted, so a
            /// full failure reports 3.
            /// </summary>
            public int SearchAttempts;
            /// <summary>
            /// Cell edge length actually used, which can be larger than the pass's requested
            /// resolution on large areas.
            /// </summary>
            public float SearchCellMetres;
            public List<Vector3> Points = new List<Vector3>();
            public List<RouteIssue> Issues = new List<RouteIssue>();
        }
        /// <summary>
        /// Convenience overload that wraps a bare draft and hull size in a confirmed PlanningVessel
        /// and plans with the fairway preference, no own hazards, no weather and no manual
        /// waypoints.
        /// </summary>
        public static Result Plan(EncData data, WaterwayBundle waterways, GeoPosition origin, Vector3 start,
            Vector3 goal, float draft, float margin, float length = 9f, float beam = 3f)
        { return Plan(data, waterways, origin, start, goal, new PlanningVessel { draft = draft, length = length,
            beam = beam, confirmed = true }, margin, RoutePreference.PreferFairways, null, null); }
        public static Result Plan(EncData data, WaterwayBundle waterways, GeoPosition origin, Vector3 start,
            Vector3 goal, PlanningVessel selected, float margin, RoutePreference preference,
            IList<Vector3> ownHazards = null, RoutingConditions conditions = null, IList<Vector3> manualWaypoints = null,
            LandSurfaceGeometry landMask = null)
        {
            // Operator precedence splits this into two alternatives: inside the supplied land
            // mask, or inside the routing land layer when routing data is version 1.
            bool OnLand(Vector3 p) => landMask != null && landMask.TryHeight(p.x, p.z, out _) ||
                data?.routing?.version == 1 && data.routing.Land.TryHeight(p.x, p.z, out _);
            // Only applies to version-1 routing data. A point counts as unknown when no depth
            // sample exists there. It counts as shallow when the negated depth is below draft +
            // margin + 0.3 m: depth -2.0 with draft 1.5 and margin 0.3 gives 2.0 < 2.1, so it is
            // shallow.
            bool UnknownOrShallow(Vector3 p) => data?.routing?.version == 1 &&
                (!data.routing.Depth.TryHeight(p.x, p.z, out float depth) ||
                 selected != null && -depth < selected.draft + margin + 0.3f);
            // Edited routes skip the widening loop and the land check on endpoints: one diagnostic
            // pass with no extra pad and 20 m cells.
            if (manualWaypoints != null)
                return PlanArea(data, waterways, origin, start, goal, selected, margin, preference, ownHazards,
                    conditions, manualWaypoints, landMask, 0f, 20f, true);
            Result result = null;
            int attempts = 0;
            // Refuses before any grid is built, so no search time is spent on an endpoint that can
            // never be reached by water.
            if (OnLand(start) || OnLand(goal))
                return new Result { SearchFailed = true, Message = "Lähtö- tai päätepiste on maa-alueella. Siirrä piste veteen. Reittiä ei piirretty." };
            // Used only to choose the prefix of the failure message after all passes fail; it does
            // not stop the search.
            bool endpointShallow = UnknownOrShallow(start) || UnknownOrShallow(goal);
            // Widen the search area step by step; the last pass keeps a diagnostic proposal for review.
            foreach (var area in new[] { new Vector2(0f, 20f), new Vector2(6000f, 25f), new Vector2(float.PositiveInfinity, 40f) })
            {
                // area.x is the search pad in metres and area.y the requested cell size: pad 0
                // with 20 m cells, then at least 6 km with 25 m cells, then the whole chart
                // coverage with 40 m cells.
                result = PlanArea(data, waterways, origin, start, goal, selected, margin, preference, ownHazards,
                    conditions, null, landMask, area.x, area.y, false);
                attempts++;
                // PlanArea's validation returns leave SearchFailed false, so a rejected input ends
                // the loop on the first pass with its message and SearchAttempts 1.
                if (!result.SearchFailed)
                {
                    result.SearchAttempts = attempts;
                    return result;
                }
            }
            // Repeats the widest pass with diagnose set, which lets PlanArea return a proposal
            // instead of a failed search.
            result = PlanArea(data, waterways, origin, start, goal, selected, margin, preference, ownHazards,
                conditions, null, landMask, float.PositiveInfinity, 40f, true);
            result.SearchAttempts = attempts;
            // The explanation is prepended, so the diagnostic message from the last pass stays
            // readable after it.
            result.Message = (endpointShallow ? "Lähtö- tai päätepisteen S-57-syvyysalaraja ei riitä tai sen kattavuus puuttuu. "
                : "Vesireittiä ei löytynyt kolmelta hakualueelta. ") + result.Message;
            return result;
        }
        /// <summary>
        /// searchPad is extra border in metres (infinity means the whole chart), resolution is the
        /// minimum cell size, and diagnose makes a failed search produce a proposal instead of a
        /// failure.
        /// </summary>
        private static Result PlanArea(EncData data, WaterwayBundle waterways, GeoPosition origin, Vector3 start,
            Vector3 goal, PlanningVessel selected, float margin, RoutePreference preference,
            IList<Vector3> ownHazards, RoutingConditions conditions, IList<Vector3> manual,
            LandSurfaceGeometry sourceLand, float searchPad, float resolution, bool diagnose)
        {
            // Vessel validation reports problems by throwing; the exception text becomes the user
            // message.
            try { PersonalNavigationValidation.Vessel(selected); }
            catch (Exception e) { return new Result { Message = e.Message }; }
            // Accepted ranges: margin 0–10 m, preference values 0–5, and endpoint x and z within
            // ±20,000 km.
            if (!PersonalNavigationValidation.Finite(margin, 0f, 10f) || (int)preference < 0 || (int)preference > 5 ||
                !PersonalNavigationValidation.Finite(start.x, -20000000f, 20000000f) ||
                !PersonalNavigationValidation.Finite(start.z, -20000000f, 20000000f) ||
                !PersonalNavigationValidation.Finite(goal.x, -20000000f, 20000000f) ||
                !PersonalNavigationValidation.Finite(goal.z, -20000000f, 20000000f))
                return new Result { Message = "Virheellinen reitityksen sijainti tai turvamarginaali." };
            // Precedence reads as: no data, or neither version-1 routing nor at least three seabed
            // vertices to sample depths from.
            if (data == null || data.routing?.version != 1 && (data.seabedVertices == null || data.seabedVertices.Length < 3))
                return new Result { Message = "ENC-syvyystieto puuttuu. Reittiä ei muodostettu." };
            // validUtc is compared in ticks; 108,000,000,000 ticks at ten million per second is
            // three hours, the longest age accepted for the forecast.
            if (preference == RoutePreference.Calmest && (conditions == null || !conditions.known ||
                DateTime.UtcNow.Ticks - conditions.validUtc > 108000000000))
                return new Result { Message = "Rauhallisin reitti tarvitsee ajantasaisen tuuliennusteen. Lataa sääennuste valikosta." };
            var wps = manual ?? new[] { start, goal };
            if (wps.Count < 2 || wps.Count > 1000) return new Result { Message = "Reittipisteitä pitää olla 2–1000." };
            // straightLine is the diagonal of the waypoints' bounding box, not the path length:
            // waypoints spanning 3000 m by 4000 m give 5000 m.
            float straightWidth = wps.Max(p => p.x) - wps.Min(p => p.x);
            float straightHeight = wps.Max(p => p.z) - wps.Min(p => p.z);
            float straightLine = Mathf.Sqrt(straightWidth * straightWidth + straightHeight * straightHeight);
            if (straightLine > 100000) return new Result { Message = "Jaa yli 100 km reitti osiin. Reititys edellyttää kattavaa S-57-aineistoa koko kulkureitiltä." };
            if (preference == RoutePreference.Calmest)
            {
                // The forecast is a single point, so every waypoint must lie within 25 km of its
                // projected position.
                Point model = AisTraffic.Project(origin, new GeoPosition(conditions.lat, conditions.lon));
                if (wps.Any(p => Math.Sqrt((p.x - model.X) * (p.x - model.X) + (p.z - model.Z) * (p.z - model.Z)) > 25000))
                    return new Result { Message = "Lataa tuuliennuste lähemmäksi reittiä (enintään 25 km piste-ennusteesta)." };
            }
            // Default pad is 0.8 × straightLine clamped to 1200–6000 m; a finite positive
            // searchPad can only enlarge it. A 5000 m diagonal gives 4000 m on the first pass and
            // 6000 m on the second, and a 500 m diagonal gives 1200 m.
            float pad = searchPad > 0 && !float.IsInfinity(searchPad) ? Mathf.Max(searchPad, Mathf.Clamp(straightLine * 0.8f, 1200, 6000))
                : Mathf.Clamp(straightLine * 0.8f, 1200, 6000);
            var cellSize = resolution;
            float minX = wps.Min(p => p.x) - pad, minZ = wps.Min(p => p.z) - pad;
            float maxX = wps.Max(p => p.x) + pad, maxZ = wps.Max(p => p.z) + pad;
            // An unbounded search extends the area over the whole chart coverage.
            if (float.IsInfinity(searchPad))
            {
                if (data.routing?.version == 1)
                {
                    // The 80 m border keeps the outermost charted cells off the grid edge.
                    minX = Mathf.Min(minX, data.routing.minX - 80); minZ = Mathf.Min(minZ, data.routing.minZ - 80);
                    maxX = Mathf.Max(maxX, data.routing.maxX + 80); maxZ = Mathf.Max(maxZ, data.routing.maxZ + 80);
                }
                else if (data.seabedVertices?.Length > 0)
                {
                    minX = Mathf.Min(minX, data.seabedVertices.Min(p => p.x) - 80); minZ = Mathf.Min(minZ, data.seabedVertices.Min(p => p.z) - 80);
                    maxX = Mathf.Max(maxX, data.seabedVertices.Max(p => p.x) + 80); maxZ = Mathf.Max(maxZ, data.seabedVertices.Max(p => p.z) + 80);
                }
            }
            // Coarsens cells so the grid stays near 1.2 million cells, rounding up to a multiple
            // of 5 m. A 20 km square gives sqrt(4e8 / 1.2e6) ≈ 18.3, then 3.65 fives, rounded up
            // to 20 m, so 1000 × 1000 cells.
            cellSize = Mathf.Max(cellSize, Mathf.Ceil(Mathf.Sqrt((maxX - minX) * (maxZ - minZ) / 1200000f) / 5f) * 5f);
            // At least two cells per axis, even when the area is narrower than one cell.
            int width = Mathf.Max(2, Mathf.CeilToInt((maxX - minX) / cellSize));
            int height = Mathf.Max(2, Mathf.CeilToInt((maxZ - minZ) / cellSize));
            double[] depths = RouteSurfaceGrid.Build(data, minX, minZ, width, height, cellSize);
            // NaN depth means no chart coverage; flags record why a cell is blocked so diagnostics
            // can explain it later.
            var flags = depths.Select(d => double.IsNaN(d) ? RouteProblem.Coverage : RouteProblem.None).ToArray();
            bool officialEnc = data.routing?.version == 1;
            if (officialEnc) RouteSurfaceGrid.RasterizeLand(data.routing, minX, minZ, width, height, cellSize,
                k => Mark(k, RouteProblem.Land));
            // The supplied land geometry is tested against every cell when present. terminal means
            // within 300 m (90000 is 300 squared) of start or goal.
            if (sourceLand != null) for (int z = 0; z < height; z++) for (int x = 0; x < width; x++)
            {
                int k = z * width + x; float px = minX + x * cellSize, pz = minZ + z * cellSize;
                bool terminal = (px - start.x) * (px - start.x) + (pz - start.z) * (pz - start.z) < 90000 ||
                    (px - goal.x) * (px - goal.x) + (pz - goal.z) * (pz - goal.z) < 90000;
                // Outside a diagnostic pass, uncovered official-chart cells away from the
                // endpoints are already impassable NaN, so their land test is skipped and they
                // keep only the Coverage flag.
                if (officialEnc && Double.IsNaN(depths[k]) && !diagnose && !terminal) continue;
                if (sourceLand.IntersectsSquare(px, pz, cellSize)) Mark(k, RouteProblem.Land);
            }
            var shore = Enumerable.Repeat(-1, width * height).ToArray();
            var island = Enumerable.Repeat(-1, width * height).ToArray();
            var fairway = new bool[width * height]; var suitable = new bool[width * height];
            foreach (var f in data.features.Where(f => f.isPoint && (f.kind == "UWTROC" || f.kind == "WRECKS" ||
                                                                      f.kind == "OBSTRN")))
                MarkRadius(f.x, f.z, cellSize * 0.7072f + 30f, RouteProblem.Hazard);
            // Version-1 routing supplies its own barrier polygons; otherwise closed chart paths
            // (at least four points, first equal to last) of the listed kinds are rasterized, land
            // areas as Land and obstructions as Hazard.
            if (data.routing?.version == 1) foreach (var b in data.routing.barriers) MarkPolygon(b.points,
                k => Mark(k, b.kind == "WRECKS" || b.kind == "OBSTRN" || b.kind == "UWTROC" ? RouteProblem.Hazard : RouteProblem.Restriction));
            else foreach (var area in data.paths.Where(p => (p.kind == "RESARE" || p.kind == "MILARE" ||
                     p.kind == "MIPARE" || p.kind == "UNSARE" || p.kind == "LNDARE" ||
                     p.kind == "WRECKS" || p.kind == "OBSTRN" || p.kind == "UWTROC") && p.points.Length >= 4 &&
                p.points[0].x == p.points[p.points.Length - 1].x &&
                p.points[0].z == p.points[p.points.Length - 1].z))
                MarkPolygon(area.points, k => Mark(k, area.kind == "LNDARE" ? RouteProblem.Land :
                    area.kind == "WRECKS" || area.kind == "OBSTRN" || area.kind == "UWTROC"
                        ? RouteProblem.Hazard : RouteProblem.Restriction));
            // Point bridges block a disc of one cell plus 80 m when LowBridge finds their
            // clearance missing or too low.
            foreach (var f in data.features.Where(f => f.kind == "BRIDGE" && LowBridge(f)))
                MarkRadius(f.x, f.z, cellSize + 80, RouteProblem.Bridge);
            foreach (var path in data.paths.Where(p => p.kind == "BRIDGE" && p.points.Length >= 2))
            {
                // A bridge span blocks the vessel unless its charted clearance is known to be high enough.
                var feature = path.featureIndex >= 0 && path.featureIndex < data.features.Length ? data.features[path.featureIndex] : null;
                // A bridge path whose featureIndex is out of range has no feature and is treated
                // as low.
                if (feature != null && !LowBridge(feature)) continue;
                for (int i = 1; i < path.points.Length; i++)
                {
                    ChartPoint a = path.points[i - 1], b = path.points[i];
                    // Samples each span at most one cell apart, so consecutive discs of radius
                    // cellSize + 20 overlap and leave no gap.
                    int steps = Math.Max(1, Mathf.CeilToInt(Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z)) / cellSize));
                    for (int j = 0; j <= steps; j++) MarkRadius(Mathf.Lerp(a.x, b.x, j / (float)steps),
                        Mathf.Lerp(a.z, b.z, j / (float)steps), cellSize + 20, RouteProblem.Bridge);
                }
            }
            // The y component of an own hazard is an extra radius in metres; negative values add
            // nothing.
            if (ownHazards != null) foreach (var h in ownHazards) MarkRadius(h.x, h.z,
                cellSize * 0.7072f + Mathf.Max(0f, h.y), RouteProblem.Hazard);
            foreach (var land in data.paths.Where(p => p.kind == "COALNE" || p.kind == "LNDARE"))
            {
                // Shoelace sum; half its absolute value is the polygon area in square metres.
                float signedArea = 0f;
                for (int i = 1; i < land.points.Length; i++)
                    signedArea += land.points[i - 1].x * land.points[i].z - land.points[i].x * land.points[i - 1].z;
                // Land areas under 10 km² are treated as islands for the island preference.
                bool smallLandArea = land.kind == "LNDARE" && Mathf.Abs(signedArea) * 0.5f < 10000000f;
                for (int i = 1; i < land.points.Length; i++)
                {
                    var a = land.points[i - 1]; var b = land.points[i];
                    // Seeds the distance fields with 0 on each cell the land outline passes
                    // through.
                    MarkLine(y => shore[y] = 0, a.x, a.z, b.x, b.z);
                    if (smallLandArea) MarkLine(y => island[y] = 0, a.x, a.z, b.x, b.z);
                }
            }
            // After spreading, each reached cell holds its four-neighbour step count to the
            // nearest seeded cell; unreached cells stay -1.
            Spread(shore, width, height); Spread(island, width, height);
            foreach (var layer in waterways?.layers ?? Array.Empty<WaterwayDataset>())
            {
                if (layer.key != "fairways" && layer.key != "areas") continue;
                foreach (var feature in layer.features)
                {
                    // A fairway counts as suitable only with a known, approved design draft at
                    // least the vessel draft. An underdrafted one is marked as a Depth problem
                    // even if not approved, which also makes those cells NaN.
                    bool usable = feature.fairway != null && feature.fairway.hasDepth && feature.fairway.approved &&
                        feature.fairway.designDraft >= selected.draft;
                    bool tooShallow = feature.fairway != null && feature.fairway.hasDepth &&
                        feature.fairway.designDraft < selected.draft;
                    Action<int> markFairway = k => { fairway[k] = true; if (usable) suitable[k] = true; if (tooShallow) Mark(k, RouteProblem.Depth); };
                    // Area features carry a triangulation in lat/lon; each projected triangle is
                    // rasterized as its own polygon.
                    if (layer.key == "areas" && feature.fairway?.vertices != null && feature.fairway.triangles != null)
                    {
                        ChartPoint[] all = feature.fairway.vertices.Select(ProjectPoint).ToArray();
                        int[] triangles = feature.fairway.triangles;
                        for (int i = 0; i + 2 < triangles.Length; i += 3)
                        {
                            MarkPolygon(new[] { all[triangles[i]], all[triangles[i + 1]], all[triangles[i + 2]] }, markFairway);
                        }
                        continue;
                    }
                    // Fairway paths are lines, so only the cells the line passes through are
                    // marked, not a corridor width.
                    if (layer.key != "fairways") continue;
                    foreach (var way in feature.paths ?? Array.Empty<WaterwayPath>())
                    {
                        var poly = way.points.Select(ProjectPoint).ToArray();
                        for (int i = 1; i < poly.Length; i++)
                            MarkLine(markFairway, poly[i - 1].x, poly[i - 1].z, poly[i].x, poly[i].z);
                    }
                }
            }
            // Target distance from shore for the scenic preferences, at least 150 m.
            float shoreRange = Mathf.Max(150, selected.length + selected.shoreMargin + 50);
            double[] costs = Enumerable.Repeat(1d, width * height).ToArray();
            for (int i = 0; i < costs.Length; i++)
            {
                // Cells the spread never reached get 100 km, which caps their scenic cost at 6.
                float shoreDistance = shore[i] < 0 ? 100000 : shore[i] * cellSize;
                float islandDistance = island[i] < 0 ? 100000 : island[i] * cellSize;
                if (preference == RoutePreference.PreferFairways) costs[i] = suitable[i] ? 1 : 3;
                else if (preference == RoutePreference.AvoidFairways) costs[i] = fairway[i] ? 6 : 1;
                else if (preference == RoutePreference.FollowShore) costs[i] = 1 + Math.Min(5, Math.Abs(shoreDistance - shoreRange) / shoreRange);
                else if (preference == RoutePreference.Islands) costs[i] = 1 + Math.Min(5, Math.Abs(islandDistance - shoreRange) / shoreRange);
                else if (preference == RoutePreference.Calmest)
                {
                    // Exposure grows with the open-water fetch upwind and with the wind speed.
                    // This is a planning estimate, not a wave forecast.
                    double fetch = 0; int cx = i % width, cz = i / width;
                    // Walks up to 24 cells toward the direction the wind comes from. Leaving the
                    // grid counts as full fetch, and a shore-line cell ends the walk at the
                    // previous step.
                    float direction = conditions.windFrom * Mathf.Deg2Rad;
                    for (int step = 1; step <= 24; step++)
                    {
                        int px = cx + Mathf.RoundToInt(Mathf.Sin(direction) * step);
                        int pz = cz + Mathf.RoundToInt(Mathf.Cos(direction) * step);
                        if (px < 0 || pz < 0 || px >= width || pz >= height) { fetch = 24; break; }
                        if (shore[pz * width + px] == 0) break;
                        fetch = step;
                    }
                    // Example: full fetch 24 in 10 m/s wind gives 1 + 4 × 2 = 9; winds at or below
                    // 5 use multiplier 1.
                    costs[i] = 1 + (fetch / 6) * Math.Max(1, conditions.windSpeed / 5);
                }
            }
            // Without any seeded shore or island cell every scenic cost would be the same, so the
            // request is refused instead.
            if (preference == RoutePreference.FollowShore && !shore.Contains(0) || preference == RoutePreference.Islands &&
                !island.Contains(0))
                return new Result { Message = "Reititysalueelta puuttuu valitun maisemareitin rantaviiva- tai saariaineisto." };
            var grid = new DepthGrid(width, height, cellSize, depths,
                preference == RoutePreference.Direct ? null : costs);
            var vessel = new VesselProfile(selected.id, selected.length, selected.beam, selected.draft, margin, selected.shoreMargin);
            // Edited routes keep their waypoints; otherwise the grid search proposes the path.
            bool direct = false, edited = manual != null;
            IList<Point> finalPath;
            // Grid-local coordinates: the planner and DepthGrid measure from (minX, minZ), which
            // is added back when the Result points are written.
            if (edited) finalPath = wps.Select(p => new Point(p.x - minX, p.z - minZ)).ToList();
            else
            {
                var search = MarineRoutePlanner.Plan(grid, vessel,
                    new Point(start.x - minX, start.z - minZ), new Point(goal.x - minX, goal.z - minZ), 0, 0.3, 0);
                // Outside diagnostic mode, a failed search returns SearchFailed so Plan moves to
                // the next, wider pass.
                direct = !search.Found; if (direct && !diagnose) return new Result { SearchFailed = true, Message = search.Reason, SearchCellMetres = cellSize };
                // In diagnostic mode a proposal is built from the flags and costs; a found path is
                // only simplified.
                finalPath = direct ? RouteDiagnostics.Propose(grid, vessel, flags, new Point(start.x - minX, start.z - minZ),
                    new Point(goal.x - minX, goal.z - minZ), costs)
                    : VoyageGuidance.Simplify(search.Points, 0.001);
            }
            if (finalPath == null || finalPath.Count < 2)
                return new Result { SearchFailed = true, Message = "Vesiyhteyttä ei löytynyt: maa-alue tai puuttuva vesialueen kattavuus estää yhteyden. Tarkista päätepisteet. Reittiä ei piirretty.", SearchCellMetres = cellSize };
            // Cells flagged Coverage or Land become NaN and all others get a depth of 100 km, so
            // traversal on this grid tests only land and coverage, not depth or hazards.
            var landGrid = new DepthGrid(width, height, cellSize, flags
                .Select(f => (f & (RouteProblem.Coverage | RouteProblem.Land)) != 0 ? double.NaN : 100000d).ToArray(), null);
            // Depends on landGrid already being built, because ClearOfLand captures it.
            if (!ClearOfLand(finalPath))
                return new Result { SearchFailed = true, Message = "Reitti tai aluksen tilantarve osuu maa-alueeseen tai vesikattavuuden ulkopuolelle. Muuta reittipisteitä. Reittiä ei piirretty.", SearchCellMetres = cellSize };
            // A diagnostic proposal has no checked path, so its turns are tested only against
            // land, hazards, restrictions and bridges; a found route uses the full grid.
            var turnGrid = direct ? new DepthGrid(width, height, cellSize, flags
                .Select(f => (f & (RouteProblem.Land | RouteProblem.Hazard | RouteProblem.Restriction | RouteProblem.Bridge)) != 0 ? double.NaN : 100000d).ToArray(), null) : grid;
            bool turnReview = false;
            List<Point> badTurns = new List<Point>();
            var rounded = Round(finalPath, selected.turnRadius, (a, b) => turnGrid.CanTraverse(a, b, vessel, 0, 0.3), ref turnReview,
                p => badTurns.Add(p));
            // Precedence reads as: a proposal, or an edited route with at least one segment the
            // full grid rejects. Such routes are cut where problems start and end, in pieces of at
            // least 25 m.
            if (direct || manual != null && Enumerable.Range(1, rounded.Count - 1).Any(i => !grid.CanTraverse(rounded[i - 1], rounded[i], vessel, 0, .3)))
                rounded = RouteDiagnostics.SplitProblems(rounded, grid, vessel, flags, Math.Max(25f, cellSize));
            // Rounded arcs can leave the straight legs, so land is checked again.
            if (!ClearOfLand(rounded))
                return new Result { SearchFailed = true, Message = "Reitin pehmennys osuu maa-alueeseen. Muuta reittiä. Reittiä ei piirretty.", SearchCellMetres = cellSize };
            var issues = RouteDiagnostics.Analyze(rounded, grid, vessel, flags);
            // A proposal must never appear clean, so one issue spanning every segment is added
            // when analysis found none.
            if (direct && issues.Count == 0) issues.Add(new RouteIssue { firstSegment = 0, lastSegment = rounded.Count - 2,
                problems = RouteProblem.Clearance, message = "Hakuruudukosta ei löytynyt tälle alukselle tarkistettua yhteyttä. Muokkaa reittiä ja laske uudelleen." });
            foreach (var turn in badTurns)
            {
                // Reports the turn on the segments around the rounded point nearest the kept
                // corner, clamped to valid segment indices.
                int k = Enumerable.Range(0, rounded.Count).OrderBy(i => rounded[i].Distance(turn)).First();
                issues.Add(new RouteIssue { firstSegment = Math.Max(0, k - 1), lastSegment = Math.Min(rounded.Count - 2, k),
                    problems = RouteProblem.Turn, message = RouteDiagnostics.Describe(RouteProblem.Turn, 0, 0) + " Minimisäde " + selected.turnRadius.ToString("F0") + " m." });
            }
            bool review = issues.Count > 0 || direct;
            var result = new Result { NeedsReview = review, Issues = issues, MinimumModelDepth = double.PositiveInfinity, SearchCellMetres = cellSize };
            result.Message = review ? "MUOKATTAVA REITTIEHDOTUS • " + issues.Count + " ongelmamerkintää. Punainen: ongelmaosuus. Osoita viivaa nähdäksesi syyn. Nuotitus ei ole käytettävissä ennen uutta hyväksyttyä laskentaa."
                : "Tarkistettu vesireittiehdotus • " + preference + " • " +
                    (data.routing?.version == 1 ? "S-57:n alkuperäiset DRVAL1-syvyysalueet ja maa-alueet" : "ENC-mallin ruutuminimit")
                    + " • hakuruutu " + cellSize.ToString("F0") + " m. Aluskoko ja esteet tarkistettu. Vedenkorkeus ja karttatiedot tarkistettava.";
            foreach (var p in rounded)
            {
                result.Points.Add(new Vector3((float)p.X + minX, 0, (float)p.Z + minZ));
                // Truncating the local coordinates gives the cell the point lies in.
                var depth = grid.Depth((int)(p.X / cellSize), (int)(p.Z / cellSize));
                if (!double.IsNaN(depth)) result.MinimumModelDepth = Math.Min(result.MinimumModelDepth, depth);
            }
            return result;

            // A marked cell carries the problem and is no longer navigable depth.
            void Mark(int index, RouteProblem why)
            {
                // All marking happens before DepthGrid is built from depths, so marked cells reach
                // the search as impassable.
                flags[index] |= why;
                depths[index] = double.NaN;
            }
            void MarkRadius(float centreX, float centreZ, float radius, RouteProblem why)
            {
                // Cell range covers the circle's bounding square, clamped to the grid; each cell
                // is then kept only if its centre is strictly inside the radius.
                int fromX = Math.Max(0, Mathf.FloorToInt((centreX - radius - minX) / cellSize));
                int toX = Math.Min(width - 1, Mathf.FloorToInt((centreX + radius - minX) / cellSize));
                int fromZ = Math.Max(0, Mathf.FloorToInt((centreZ - radius - minZ) / cellSize));
                int toZ = Math.Min(height - 1, Mathf.FloorToInt((centreZ + radius - minZ) / cellSize));
                for (int cellZ = fromZ; cellZ <= toZ; cellZ++)
                    for (int cellX = fromX; cellX <= toX; cellX++)
                    {
                        float dx = minX + (cellX + 0.5f) * cellSize - centreX;
                        float dz = minZ + (cellZ + 0.5f) * cellSize - centreZ;
                        if (dx * dx + dz * dz < radius * radius) Mark(cellZ * width + cellX, why);
                    }
            }
            // Tests every cell in the polygon's clamped bounding box against the polygon, passing
            // the cell's lower-left corner and size.
            void MarkPolygon(ChartPoint[] points, Action<int> hit)
            {
                float left = points.Min(p => p.x), right = points.Max(p => p.x);
                float bottom = points.Min(p => p.z), top = points.Max(p => p.z);
                int fromX = Math.Max(0, Mathf.FloorToInt((left - minX) / cellSize));
                int toX = Math.Min(width - 1, Mathf.FloorToInt((right - minX) / cellSize));
                int fromZ = Math.Max(0, Mathf.FloorToInt((bottom - minZ) / cellSize));
                int toZ = Math.Min(height - 1, Mathf.FloorToInt((top - minZ) / cellSize));
                for (int cellZ = fromZ; cellZ <= toZ; cellZ++)
                    for (int cellX = fromX; cellX <= toX; cellX++)
                        if (RouteSurfaceGrid.AreaIntersects(points, minX + cellX * cellSize, minZ + cellZ * cellSize, cellSize))
                            hit(cellZ * width + cellX);
            }
            // Unknown or too low vertical clearance blocks the selected vessel.
            bool LowBridge(EncFeature bridge)
            {
                // Reads VERCLR from the attribute text. A missing or unparsable value counts as
                // low, and so does a clearance under air draft + 0.5 m: with air draft 12 m, 12.4
                // m is low.
                Match clearance = Regex.Match(bridge.attributes ?? "", "\"VERCLR\"\\s*:\\s*([0-9.]+)");
                return !clearance.Success || !float.TryParse(clearance.Groups[1].Value, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float metres) || metres < selected.airDraft + 0.5f;
            }
            void MarkLine(Action<int> mark, float ax, float az, float bx, float bz)
            {
                // Segments whose bounding box lies fully outside the grid are skipped.
                if (Mathf.Max(ax, bx) < minX || Mathf.Min(ax, bx) > minX + width * cellSize ||
                    Mathf.Max(az, bz) < minZ || Mathf.Min(az, bz) > minZ + height * cellSize) return;
                // Samples at half-cell spacing so no cell on the line is stepped over: a 100 m
                // segment on 20 m cells gives 10 steps and 11 samples.
                int lineSteps = Math.Max(1, Mathf.CeilToInt(Mathf.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz)) / cellSize * 2f));
                for (int s = 0; s <= lineSteps; s++)
                {
                    int cellX = Mathf.FloorToInt((Mathf.Lerp(ax, bx, s / (float)lineSteps) - minX) / cellSize);
                    int cellZ = Mathf.FloorToInt((Mathf.Lerp(az, bz, s / (float)lineSteps) - minZ) / cellSize);
                    if (cellX >= 0 && cellZ >= 0 && cellX < width && cellZ < height) mark(cellZ * width + cellX);
                }
            }
            ChartPoint ProjectPoint(WaterwayPoint point)
            {
                // Projects lat/lon into the same local metre frame as the chart, relative to
                // origin.
                Point projected = AisTraffic.Project(origin, new GeoPosition(point.lat, point.lon));
                return new ChartPoint { x = (float)projected.X, z = (float)projected.Z };
            }
            // Every consecutive pair of route points must be traversable on the land-only grid.
            bool ClearOfLand(IList<Point> route) => Enumerable.Range(1, route.Count - 1)
                .All(i => landGrid.CanTraverse(route[i - 1], route[i], vessel, 0, 0));
        }
        /// <summary>
        /// Multi-source breadth-first fill: cells holding 0 are the seeds, cells holding -1 are
        /// unvisited, and each newly reached neighbour gets its parent's value plus one. A cell two
        /// steps from the nearest seed gets 2.
        /// </summary>
        static void Spread(int[] field, int width, int height)
        {
            var queue = new Queue<int>();
            for (int i = 0; i < field.Length; i++) if (field[i] == 0) queue.Enqueue(i);
            while (queue.Count > 0)
            {
                int k = queue.Dequeue(), x = k % width, z = k / width;
                foreach (int n in new[] { x > 0 ? k - 1 : -1, x + 1 < width ? k + 1 : -1,
                    z > 0 ? k - width : -1, z + 1 < height ? k + width : -1 })
                    if (n >= 0 && field[n] < 0) { field[n] = field[k] + 1; queue.Enqueue(n); }
            }
        }
        // Replaces each corner with a circular arc; a corner whose arc is unsafe keeps its waypoint and is reported.
        public static List<Point> Round(IList<Point> source, double radius, Func<Point, Point, bool> safe, ref bool review,
            Action<Point> problem = null)
        {
            // With fewer than three points there is no corner, so a copy is returned.
            if (source.Count < 3) return source.ToList();
            var result = new List<Point> { source[0] };
            for (int i = 1; i + 1 < source.Count; i++)
            {
                var a = source[i - 1]; var b = source[i]; var c = source[i + 1];
                double incomingLength = a.Distance(b), outgoingLength = b.Distance(c);
                // Corners with a leg shorter than 1 cm are dropped, not kept, and the same happens
                // at 379 for legs that are almost straight.
                if (incomingLength < .01 || outgoingLength < .01) continue;
                double ux = (b.X - a.X) / incomingLength, uz = (b.Z - a.Z) / incomingLength;
                double vx = (c.X - b.X) / outgoingLength, vz = (c.Z - b.Z) / outgoingLength;
                // Angle between the incoming and outgoing directions, i.e. how far the course
                // turns; the dot product is clamped to keep acos defined.
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, ux * vx + uz * vz)));
                if (angle < .001) continue;
                // Tangent length from the corner to where the arc starts: a 90° turn with radius
                // 50 gives t = 50, so both legs must be at least 125 m for the 0.4 limit below.
                double t = radius * Math.Tan(angle / 2);
                // Near-reversals and arcs that would use more than 40% of a leg keep the sharp
                // corner, set review and report the corner.
                if (angle > Math.PI - .05 || t > Math.Min(incomingLength, outgoingLength) * .4)
                { result.Add(b); review = true; problem?.Invoke(b); continue; }
                var p = new Point(b.X - ux * t, b.Z - uz * t); var q = new Point(b.X + vx * t, b.Z + vz * t);
                // Sign of the 2D cross product: positive turns one way, negative the other; it
                // places the centre on the inside of the turn.
                double side = ux * vz - uz * vx >= 0 ? 1 : -1;
                // The centre lies one radius from p, perpendicular to the incoming direction.
                double centreX = p.X - uz * side * radius, centreZ = p.Z + ux * side * radius;
                double start = Math.Atan2(p.Z - centreZ, p.X - centreX);
                // About one point per 5 m of arc, at least four: 90° with radius 50 is 78.5 m, so
                // 16 steps.
                int steps = Math.Max(4, (int)Math.Ceiling(angle * radius / 5));
                var curve = new List<Point> { p };
                for (int s = 1; s <= steps; s++)
                    curve.Add(new Point(centreX + Math.Cos(start + side * angle * s / steps) * radius,
                        centreZ + Math.Sin(start + side * angle * s / steps) * radius));
                // Snaps the last arc point exactly onto q, removing trigonometric drift.
                curve[curve.Count - 1] = q;
                // Checks the lead-in from the last emitted point to the arc start, then each arc
                // segment; any failure keeps the sharp corner instead.
                bool ok = safe(result[result.Count - 1], curve[0]);
                for (int s = 1; s < curve.Count && ok; s++) ok = safe(curve[s - 1], curve[s]);
                if (ok) result.AddRange(curve); else { result.Add(b); review = true; problem?.Invoke(b); }
            }
            result.Add(source[source.Count - 1]); return result;
        }
        /// <summary>
        /// True when the point touches an area of a listed restricted kind with at least three
        /// points, tested with a 0.2 m square around the point; null data gives false.
        /// </summary>
        public static bool Restricted(EncData data, Vector3 point)
        { return data != null && data.paths.Any(p => (p.kind == "RESARE" || p.kind == "MILARE" || p.kind == "MIPARE" || p.kind == "UNSARE") &&
            p.points.Length >= 3 && RouteSurfaceGrid.AreaIntersects(p.points, point.x - .1f, point.z - .1f, .2f)); }
    }
}

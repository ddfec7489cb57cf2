/*
 * Builds a hover, search and display layer for map features and buildings. At start it loads a
 * topographic feature set, turns each building polygon and each feature into an Entry, and draws
 * feature groups under one child object per kind, as line meshes or styled line sets. Some kinds
 * are built only when first shown, through SetLayerVisible and PrepareGroup, which track them in
 * the preparing set. Each frame Update calls InspectAt, which keeps a screen-space index of
 * 32-pixel bins in step with the camera matrix and viewport, advancing Rebuild in slices of about
 * 3 ms, then picks the nearest entry under the pointer and outlines it. DrawPanel and OnGUI read
 * the shared hover, selection and visibility state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selronor.Demo
{
    public sealed class TopographicLayer : MonoBehaviour
    {
        /// <summary>
        /// One pickable item, either a building (Building and Triangles set, Kind "rakennus") or a
        /// feature; Bounds is built from Points and drives frustum culling, search focus and the
        /// building outline.
        /// </summary>
        private sealed class Entry
        {
            public string Kind, Id, Name, Details;
            public Vector3[] Points;
            public Bounds Bounds;
            public LandObject Building;
            public int[] Triangles;
        }

        /// <summary>
        /// A screen-space pick: a segment from A to B, a single point when A equals B, or, when
        /// BuildingBounds is set, a screen rectangle with A as its minimum and B as its maximum
        /// corner; C is used only when InspectAt tests a projected triangle through Inside.
        /// </summary>
        private struct Pick
        {
            public Entry Entry;
            public Vector2 A, B, C;
            public bool BuildingBounds;
            public float Depth;
        }

        private Camera view;
        private LandEnvironment land;
        private Rect panel;
        private Shader displayShader;
        /// <summary>
        /// View-projection matrix and pixel rect the finished index was built for; InspectAt
        /// compares them against the live camera when no rebuild is running.
        /// </summary>
        private Matrix4x4 pickMatrix;
        private Rect pickRect;
        private readonly Dictionary<string, GameObject> roots = new();
        private readonly List<Entry> entries = new();
        private readonly List<Material> materials = new();
        /// <summary>
        /// Pick lists keyed by 32-pixel screen cell; InspectAt reads only the pointer's own cell,
        /// so AddPick pads every pick into its neighbouring cells.
        /// </summary>
        private readonly Dictionary<Vector2Int, List<Pick>> bins = new();
        /// <summary>
        /// Feature arrays of kinds held back during asynchronous start; an entry is removed the
        /// first time its layer is shown, so each group is built at most once.
        /// </summary>
        private readonly Dictionary<string, TopographicFeature[]> deferred = new();
        /// <summary>
        /// Kinds whose BuildGroup is still running; the panel shows a preparing suffix for them and
        /// PendingGroups reports the count.
        /// </summary>
        private readonly HashSet<string> preparing = new();
        /// <summary>
        /// In-flight Rebuild enumerator, or null when the index in bins is complete; buildingMatrix
        /// and buildingRect hold the camera state it started from.
        /// </summary>
        private IEnumerator indexBuild;
        private Matrix4x4 buildingMatrix;
        private Rect buildingRect;
        private Entry hovered, selected;
        private LineRenderer highlight;
        /// <summary>
        /// Set whenever entries or visibility change so the next InspectAt restarts the index even
        /// if the camera has not moved.
        /// </summary>
        private bool dirty = true;
        private bool showBuildings = true;
        private string query = "";

        public TopographicData Data { get; private set; }
        public string HoverText { get; private set; } = "";
        public string HoveredId { get { return hovered?.Id ?? ""; } }
        public bool HoveredBuilding { get { return hovered?.Building != null; } }
        public int BuildingCount { get { return land.BuildingPositions.Count; } }
        public int ContourCount { get; private set; }
        public int PendingGroups { get { return preparing.Count; } }

        public void Initialize(Camera camera, LandEnvironment environment, Rect settingsPanel,
            Shader overlay)
        {
            // Runs the same step sequence with asynchronous false, so every feature group,
            // deferred kinds included, is built without yielding between steps.
            StartupWork.Complete(InitializeSteps(camera, environment, settingsPanel, overlay, false));
        }

        // Source parsing is a separate phase; heavier railway tunnel/contour/depth
        // sections are created only when their layer is first shown, so the
        // operating display can open promptly.
        public IEnumerator InitializeAsync(Camera camera, LandEnvironment environment, Rect settingsPanel,
            Shader overlay)
        {
            return InitializeSteps(camera, environment, settingsPanel, overlay, true);
        }

        /// <summary>
        /// Shared start sequence: load data, add building entries, create one root per feature
        /// kind, then create the highlight line; when asynchronous, it yields roughly every 4 ms of
        /// work.
        /// </summary>
        private IEnumerator InitializeSteps(Camera camera, LandEnvironment environment, Rect settingsPanel,
            Shader overlay, bool asynchronous)
        {
            view = camera;
            land = environment;
            panel = settingsPanel;
            displayShader = overlay;
            if (asynchronous)
                yield return StartupWork.Load<TopographicData>("LandCharts/KotkaTopography",
                    value => Data = value);
            else
            {
                var text = Resources.Load<TextAsset>("LandCharts/KotkaTopography");
                // A missing resource leaves an empty feature list, so the layer starts with
                // buildings only instead of failing.
                Data = text == null ? new TopographicData { features = Array.Empty<TopographicFeature>() }
                    : JsonUtility.FromJson<TopographicData>(text.text);
                if (text != null) Resources.UnloadAsset(text);
            }
            var work = Stopwatch.StartNew();
            ContourCount = Data.features.Count(f => f.kind == "korkeuskayra");

            // MTK contains tens of thousands of buildings.  Keep each source
            // polygon addressable.
            foreach (var pair in land.BuildingPositions)
            {
                // Time slicing: once 4 ms of this loop have passed, it yields a frame and restarts
                // the clock.
                if (asynchronous && work.Elapsed.TotalMilliseconds > 4d)
                {
                    yield return null;
                    work.Restart();
                }
                var building = pair.Key;
                var points = pair.Value;
                // Bounds start at the first point, so every building polygon is expected to have
                // at least one point.
                var bounds = new Bounds(points[0], Vector3.zero);
                foreach (var p in points) bounds.Encapsulate(p);
                entries.Add(new Entry
                {
                    Kind = "rakennus", Id = building.id, Name = building.name,
                    Building = building, Points = points, Triangles = building.triangles,
                    Bounds = bounds,
                    Details = building.source + "\nKorkeus " + building.height.ToString("F1") +
                              " m" + (building.heightEstimated ? " (näyttöarvio)" : "") + "\n" +
                              building.attributes
                });
            }

            foreach (var group in Data.features.GroupBy(f => f.kind))
            {
                var root = new GameObject("MTK " + group.Key);
                root.transform.SetParent(transform, false);
                roots[group.Key] = root;
                bool contour = group.Key == "korkeuskayra" || group.Key == "rautatietunneli" ||
                               group.Key.StartsWith("syvy", StringComparison.Ordinal);
                // Contour, tunnel and depth kinds only get an empty root here when asynchronous;
                // SetLayerVisible builds them later.
                if (asynchronous && contour)
                    deferred[group.Key] = group.ToArray();
                else
                    yield return BuildGroup(group.Key, group, root, overlay, asynchronous);
                // These same kinds start hidden in both modes, so a layer built up front still
                // waits for the user to switch it on.
                root.SetActive(group.Key != "korkeuskayra" && group.Key != "rautatietunneli" &&
                               !group.Key.StartsWith("syvy", StringComparison.Ordinal));
            }

            var mat = new Material(overlay) { color = Color.yellow, renderQueue = 3250 };
            // ZTest Always draws the hover outline over terrain and buildings; queue 3250 puts it
            // after the 3115 and 3140 feature materials.
            mat.SetInt("_ZTest", (int)CompareFunction.Always);
            materials.Add(mat);
            highlight = new GameObject("MTK hover highlight").AddComponent<LineRenderer>();
            highlight.transform.SetParent(transform, false);
            highlight.sharedMaterial = mat;
            highlight.positionCount = 0;
        }

        // Road centrelines use honest line meshes (their source width is often
        // heavily exaggerated).  Other MTK features remain slightly raised
        // source-wide markings so water/area/point features are distinguishable.
        private IEnumerator BuildGroup(string kind, IEnumerable<TopographicFeature> group,
            GameObject root, Shader overlay, bool asynchronous)
        {
            var work = Stopwatch.StartNew();
            // Railways, pier lines and breakwaters go through S57Lines with pixel widths; every
            // other kind becomes one line-topology mesh per group.
            bool railway = kind == "rautatie" || kind == "rautatietunneli";
            bool shoreStructure = kind == "pistolaituriviiva" || kind == "aallonmurtaja" || railway;
            S57Lines shoreLines = shoreStructure ? new S57Lines() : null;
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            foreach (var feature in group)
            {
                if (asynchronous && work.Elapsed.TotalMilliseconds > 4d)
                {
                    yield return null;
                    work.Restart();
                }
                bool depth = feature.kind.StartsWith("syvy", StringComparison.Ordinal);
                var points = feature.points.Select(p =>
                {
                    // Height rule: a depth feature's level is scaled by 3 and negated (level 2.5
                    // gives -7.5, then -7.15 after the 0.35 lift); any other feature takes the
                    // terrain height when TryHeight finds one, otherwise its scaled level or 0.
                    float y = feature.hasLevel ? feature.level * 3f : 0f;
                    if (depth) y = -y;
                    else if (land.Surface.TryHeight(p.x, p.z, out float terrain)) y = terrain;
                    return new Vector3(p.x, y + 0.35f, p.z);
                }).ToArray();
                // A feature with no points gets no entry and no geometry.
                if (points.Length == 0) continue;
                if (shoreStructure && points.Length > 1)
                    shoreLines.Add(points, false, !railway);
                var bounds = new Bounds(points[0], Vector3.zero);
                foreach (var p in points) bounds.Encapsulate(p);
                entries.Add(new Entry
                {
                    Kind = feature.kind, Id = feature.id, Name = feature.name,
                    Points = points, Bounds = bounds,
                    Details = (railway ? "MML-rautatien 2D-karttaviite • tarkka raidekorkeus ei tiedossa\n" : "") +
                              (feature.hasLevel ? ((depth ? "Syvyys " : "Korkeus N2000 ") +
                              feature.level.ToString("F1") + " m\n") : "") + feature.attributes
                });

                // Each consecutive point pair becomes one line segment; with first at 10 and three
                // points, the indices are 10,11 and 11,12.
                int first = vertices.Count;
                vertices.AddRange(points);
                for (int i = 1; i < points.Length; i++)
                {
                    indices.Add(first + i - 1);
                    indices.Add(first + i);
                }
                // A single point gets no segment from the loop above, so four extra vertices 2
                // units out along x and z form two crossing segments, a plus sign 4 units across.
                if (points.Length == 1)
                {
                    vertices.AddRange(new[]
                    {
                        points[0] + Vector3.left * 2f, points[0] + Vector3.right * 2f,
                        points[0] + Vector3.back * 2f, points[0] + Vector3.forward * 2f
                    });
                    indices.AddRange(new[] { first + 1, first + 2, first + 3, first + 4 });
                }
            }

            // Shore-structure and railway groups are drawn only through the S57Lines registrations
            // below.
            if (shoreStructure)
            {
                var mat = S57Lines.Material(new Color(.12f, .13f, .14f, 1f));
                mat.SetFloat("_Width", railway ? 1.3f : 2f);
                if (kind == "rautatietunneli")
                {
                    // Distinctly dashed representation.
                    mat.SetFloat("_DashPixels", 5f);
                    mat.SetFloat("_GapPixels", 5f);
                }
                // Queue 3140 draws these lines after the 3115 overlay meshes; the sleeper material
                // at 3141 draws just after the rails it shares geometry with.
                mat.renderQueue = 3140;
                materials.Add(mat);
                shoreLines.Register(land.Presentation, "MTK " + kind, root.transform,
                    mat, 0f, 0f, 0f);

                if (railway && kind != "rautatietunneli")
                {
                    // Ties are short constant-pixel dashes, clearly second to
                    // the rails themselves; no real tie spacing is invented.
                    var sleepers = S57Lines.Material(new Color(.12f, .13f, .14f));
                    sleepers.SetFloat("_Width", 4f);
                    sleepers.SetFloat("_DashPixels", 1.5f);
                    sleepers.SetFloat("_GapPixels", 7f);
                    sleepers.renderQueue = 3141;
                    materials.Add(sleepers);
                    shoreLines.Register(land.Presentation, "MTK railway sleepers",
                        root.transform, sleepers, 3f, 0f, 0f);
                }
            }
            else
            {
                // Contours are faint white; every other overlay kind is pale yellow. LessEqual
                // depth testing lets terrain and buildings hide them.
                var mat = new Material(overlay)
                {
                    color = kind == "korkeuskayra" ? new Color(1f, 1f, 1f, .48f) :
                        new Color(.85f, .85f, .65f, .65f),
                    renderQueue = 3115
                };
                mat.SetInt("_ZTest", (int)CompareFunction.LessEqual);
                materials.Add(mat);
                land.Presentation.Add("MTK " + kind, root.transform, vertices.ToArray(),
                    indices.ToArray(), null, mat, 0f, MeshTopology.Lines);
            }
            // New entries were appended, so the pick index must be rebuilt to include them.
            dirty = true;
        }

        /// <summary>
        /// Buildings follow the panel toggle; a feature is visible only while its kind's root is
        /// active, and a kind without a root never is.
        /// </summary>
        private bool Visible(Entry entry)
        {
            if (entry.Kind == "rakennus") return showBuildings;
            return roots.TryGetValue(entry.Kind, out var root) && root.activeSelf;
        }

        public void SetLayerVisible(string kind, bool value)
        {
            if (!roots.TryGetValue(kind, out var root)) return;
            root.SetActive(value);
            dirty = true;
            // Showing a deferred kind starts its build as a coroutine on this component; hiding it
            // again does not stop a build already running.
            if (value && deferred.TryGetValue(kind, out var features))
            {
                deferred.Remove(kind);
                StartCoroutine(PrepareGroup(kind, features, root));
            }
        }

        /// <summary>
        /// Wraps BuildGroup so the preparing set covers exactly the build's lifetime; the finally
        /// removes the kind when the build ends or throws.
        /// </summary>
        private IEnumerator PrepareGroup(string kind, TopographicFeature[] features,
            GameObject root)
        {
            preparing.Add(kind);
            try { yield return BuildGroup(kind, features, root, displayShader, true); }
            finally { preparing.Remove(kind); }
        }

        /// <summary>
        /// Registers a pick in every 32-pixel cell its box touches after an 8-pixel pad, matching
        /// the 8-pixel hover radius in InspectAt; for example, a segment from (30,40) to (70,40)
        /// pads to x 22–78 and y 32–48 and lands in cells (0,1), (1,1) and (2,1).
        /// </summary>
        private void AddPick(Pick pick)
        {
            float minX = Mathf.Min(pick.A.x, pick.B.x), maxX = Mathf.Max(pick.A.x, pick.B.x);
            float minY = Mathf.Min(pick.A.y, pick.B.y), maxY = Mathf.Max(pick.A.y, pick.B.y);
            // Projections that blow up to NaN or infinity would give useless cell ranges, so such
            // picks are dropped.
            if (float.IsNaN(minX) || float.IsNaN(maxX) || float.IsNaN(minY) ||
                float.IsNaN(maxY) || float.IsInfinity(minX) || float.IsInfinity(maxX) ||
                float.IsInfinity(minY) || float.IsInfinity(maxY)) return;
            // Picks lying wholly outside the screen plus an 8 px margin are skipped.
            if (maxX < -8f || maxY < -8f || minX > Screen.width + 8 || minY > Screen.height + 8) return;
            // Padded extents are clamped to 8 pixels beyond the screen, so a huge projected
            // segment covers at most the on-screen cells plus one ring.
            minX = Mathf.Max(-8f, minX - 8f); maxX = Mathf.Min(Screen.width + 8, maxX + 8f);
            minY = Mathf.Max(-8f, minY - 8f); maxY = Mathf.Min(Screen.height + 8, maxY + 8f);
            for (int x = Mathf.FloorToInt(minX / 32f); x <= Mathf.FloorToInt(maxX / 32f); x++)
                for (int y = Mathf.FloorToInt(minY / 32f); y <= Mathf.FloorToInt(maxY / 32f); y++)
                {
                    var key = new Vector2Int(x, y);
                    if (!bins.TryGetValue(key, out var list)) bins[key] = list = new();
                    list.Add(pick);
                }
        }

        // Rebuilding the screen-space pick index is spread over several frames
        // so that large layers do not freeze the display.
        private IEnumerator Rebuild()
        {
            // Bins are cleared on the first step, so until the enumerator finishes the index is
            // partial; InspectAt reports no hover in that window.
            bins.Clear();
            // Frustum planes are taken once per build; a camera change meanwhile is caught by
            // InspectAt, which then starts a new build.
            var planes = GeometryUtility.CalculateFrustumPlanes(view);
            int checkedCount = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // Yields every 128 entries, and in the segment loop below every 32 segments, so
                // InspectAt can stop within its 3 ms budget.
                if (++checkedCount % 128 == 0) yield return null;
                if (Visible(entry) && GeometryUtility.TestPlanesAABB(planes, entry.Bounds))
                {
                    if (entry.Building != null)
                    {
                        // Buildings too far away to cover a noticeable part of
                        // a pixel are not indexed.
                        float distance = Vector3.Distance(view.transform.position,
                            entry.Bounds.ClosestPoint(view.transform.position));
                        // Skips a building whose nearest point gives 6 divided by MetresPerPixel
                        // below 0.35; a value of 20 gives 0.3, so it is skipped.
                        if (6f / ChartHoverIndex.MetresPerPixel(view, distance) < .35f) continue;
                    }
                    if (entry.Building != null)
                    {
                        var bounds = entry.Bounds;
                        var min = new Vector2(float.MaxValue, float.MaxValue);
                        var max = new Vector2(float.MinValue, float.MinValue);
                        bool hasPoint = false;
                        // The three low bits of corner choose min or max on x, y and z, covering
                        // all 8 box corners; corners behind the near plane are left out of the
                        // screen rectangle.
                        for (int corner = 0; corner < 8; corner++)
                        {
                            var p = view.WorldToScreenPoint(new Vector3(
                                (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                                (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                                (corner & 4) == 0 ? bounds.min.z : bounds.max.z));
                            // If every corner is behind the near plane, hasPoint stays false and
                            // the building gets no pick.
                            if (p.z < view.nearClipPlane) continue;
                            hasPoint = true;
                            min = Vector2.Min(min, p);
                            max = Vector2.Max(max, p);
                        }
                        if (hasPoint)
                            AddPick(new Pick
                            {
                                Entry = entry, A = min, B = max,
                                BuildingBounds = true
                            });
                        continue;
                    }
                    // Only Points are projected, so a single-point feature is picked at its
                    // position, not by its plus-sign marker.
                    var screen = entry.Points.Select(view.WorldToScreenPoint).ToArray();
                    if (screen.Length == 1 && screen[0].z >= view.nearClipPlane)
                        AddPick(new Pick { Entry = entry, A = screen[0], B = screen[0], Depth = screen[0].z });
                    else for (int p = 1; p < screen.Length; p++)
                    {
                        if (p % 32 == 0) yield return null;
                        // Segments with either end behind the near plane are skipped; a single
                        // point behind it falls through to this loop, which runs no iterations.
                        if (screen[p - 1].z < view.nearClipPlane || screen[p].z < view.nearClipPlane) continue;
                        AddPick(new Pick { Entry = entry, A = screen[p - 1], B = screen[p],
                            Depth = (screen[p - 1].z + screen[p].z) / 2f });
                    }
                }
            }
            // Recorded only on completion; InspectAt compares these with the live camera to decide
            // whether the finished index is stale.
            pickMatrix = view.projectionMatrix * view.worldToCameraMatrix;
            pickRect = view.pixelRect;
            dirty = false;
        }

        /// <summary>
        /// Z component of the 2D cross product: positive when b turns counter-clockwise from a.
        /// </summary>
        private static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }
        /// <summary>
        /// Point-in-triangle test that accepts either winding: all three edge crosses must share a
        /// sign, zero counting as either. Triangles with doubled area of 0.01 or less are rejected.
        /// For A(0,0), B(10,0), C(0,10) and p(2,2) the crosses are 20, 60 and 20, so p is inside.
        /// </summary>
        private static bool Inside(Vector2 p, Pick t)
        {
            float a = Cross(t.B - t.A, p - t.A), b = Cross(t.C - t.B, p - t.B), c = Cross(t.A - t.C, p - t.C);
            return Mathf.Abs(Cross(t.B - t.A, t.C - t.A)) > .01f &&
                   ((a >= 0 && b >= 0 && c >= 0) || (a <= 0 && b <= 0 && c <= 0));
        }

        /// <summary>
        /// Returns true only when an entry is hovered; false also covers a pointer off screen or
        /// over a panel, and frames where the index is still being built.
        /// </summary>
        public bool InspectAt(Vector2 pointer)
        {
            // Hover state is cleared first, so every early return leaves no stale tooltip or
            // outline.
            hovered = null; HoverText = ""; highlight.positionCount = 0;
            if (pointer.x < 0 || pointer.y < 0 ||
                pointer.x > Screen.width || pointer.y > Screen.height) return false;
            if (MapMouseNavigation.OverPanel(pointer, panel, Screen.height) ||
                MapMouseNavigation.OverPanel(pointer, MapCompass.Bounds, Screen.height)) return false;
            // Use the graphical camera matrix, not only its tracked transform.
            var matrix = view.projectionMatrix * view.worldToCameraMatrix;
            // Stale check: with no build running it compares against the finished index's camera
            // state; during a build, against the state that build started from, so camera motion
            // restarts the build rather than finishing an outdated one.
            if (dirty || (indexBuild == null ? pickMatrix : buildingMatrix) != matrix ||
                (indexBuild == null ? pickRect : buildingRect) != view.pixelRect)
            {
                indexBuild = Rebuild();
                buildingMatrix = matrix; buildingRect = view.pixelRect; dirty = false;
            }
            // Advances the build for up to about 3 ms per call; if it is still unfinished,
            // hovering waits for a later frame.
            if (indexBuild != null)
            {
                var spread = Stopwatch.StartNew();
                while (indexBuild.MoveNext())
                {
                    if (spread.Elapsed.TotalMilliseconds >= 3d) return false;
                }
                indexBuild = null;
            }
            // Only picks within 8 pixels qualify; among those the smallest distance wins, and ties
            // go to the smaller depth.
            float bestDistance = 8f, bestDepth = float.MaxValue;
            if (bins.TryGetValue(new Vector2Int(Mathf.FloorToInt(pointer.x / 32f),
                    Mathf.FloorToInt(pointer.y / 32f)), out var picks))
                foreach (var p in picks)
                {
                    // Building picks first need the pointer inside the screen rectangle, then an
                    // exact hit on one of the roof or wall triangles projected from Triangles and
                    // Points.
                    if (p.BuildingBounds)
                    {
                        if (pointer.x < p.A.x || pointer.x > p.B.x ||
                            pointer.y < p.A.y || pointer.y > p.B.y) continue;
                        var entry = p.Entry;
                        for (int t = 0; t < entry.Triangles.Length; t += 3)
                        {
                            var a = view.WorldToScreenPoint(entry.Points[entry.Triangles[t]]);
                            var b = view.WorldToScreenPoint(entry.Points[entry.Triangles[t + 1]]);
                            var c = view.WorldToScreenPoint(entry.Points[entry.Triangles[t + 2]]);
                            if (a.z < view.nearClipPlane || b.z < view.nearClipPlane ||
                                c.z < view.nearClipPlane) continue;
                            float depth = (a.z + b.z + c.z) / 3f;
                            // A triangle hit counts as distance 0; once a hit exists, later hits
                            // win only if nearer the camera.
                            if (Inside(pointer, new Pick { A = a, B = b, C = c }) &&
                                (bestDistance > 0 || depth < bestDepth))
                            {
                                bestDistance = 0; bestDepth = depth; hovered = entry;
                            }
                        }
                        continue;
                    }
                    float d = ChartHoverIndex.SegmentDistance(pointer, p.A, p.B);
                    // A segment at distance 0 can still displace a building hit if its depth is
                    // smaller.
                    if (d > bestDistance || (d == bestDistance && p.Depth >= bestDepth))
                        continue;
                    bestDistance = d; bestDepth = p.Depth; hovered = p.Entry;
                }
            if (hovered == null) return false;
            // A non-empty alias is shown as a first line above the entry's name and details.
            string alias = VoyageWorkspace.BuildingAlias(hovered.Id);
            HoverText = (alias.Length > 0 ? alias + " • oma nimi\n" : "") +
                hovered.Name + "\n" + hovered.Details;
            // A building is outlined by its bounding rectangle at roof height, not as a line.
            Vector3[] outline;
            // Buildings are outlined by their bounds rectangle 0.2 units above the top, closed
            // with a fifth point; features reuse their own points.
            if (hovered.Building != null)
            {
                var bounds = hovered.Bounds;
                float roof = bounds.max.y + .2f;
                outline = new[]
                {
                    new Vector3(bounds.min.x, roof, bounds.min.z), new Vector3(bounds.max.x, roof, bounds.min.z),
                    new Vector3(bounds.max.x, roof, bounds.max.z), new Vector3(bounds.min.x, roof, bounds.max.z),
                    new Vector3(bounds.min.x, roof, bounds.min.z)
                };
            }
            else outline = hovered.Points;
            highlight.positionCount = outline.Length;
            highlight.SetPositions(outline);
            // Line width is 1.5 times the MetresPerPixel value at the depth of the outline's
            // centre.
            highlight.endWidth = highlight.startWidth = ChartHoverIndex.MetresPerPixel(view,
                view.WorldToScreenPoint(highlight.bounds.center).z) * 1.5f;
            return true;
        }

        private void Update()
        {
            // view stays null until initialization runs, so nothing happens before then.
            if (view == null) return;
            // Keeps the settings panel's blocked area as tall as the screen minus 24 pixels.
            panel.height = Screen.height - 24;
            var pointer = MapMouseNavigation.ReadPointer();
            // Hovering is suspended while the view is panned or orbited, or when the pointer is
            // not focused.
            if (pointer.Focused && !pointer.PanHeld && !pointer.OrbitHeld) InspectAt(pointer.Position);
            else { hovered = null; HoverText = ""; highlight.positionCount = 0; }
            // A click keeps the hovered entry as the selection, which stays after the pointer
            // moves away.
            if (Input.GetMouseButtonDown(0) && hovered != null) selected = hovered;
        }

        public void DrawPanel(Action<Vector3> focus)
        {
            GUILayout.Space(8); GUILayout.Label("MML MAASTOKOHTEET");
            // Building visibility is applied to the land environment and marks the pick index
            // stale, as Visible reads showBuildings.
            bool buildings = GUILayout.Toggle(showBuildings,
                "Rakennukset (" + BuildingCount + ") • korkeudet näyttöarvioita");
            if (buildings != showBuildings)
            {
                showBuildings = buildings;
                land.SetBuildingsVisible(buildings);
                dirty = true;
            }
            foreach (var pair in roots)
            {
                string name = pair.Key == "korkeuskayra" ? "Maan korkeuskäyrät / N2000" :
                    pair.Key == "rautatie" ? "Rautatiet • 2D-karttaviite" :
                    pair.Key == "rautatietunneli" ? "Rautatietunnelit • karttaviite" :
                    pair.Key;
                bool visible = pair.Value.activeSelf;
                bool value = GUILayout.Toggle(visible, name +
                    (preparing.Contains(pair.Key) ? " • valmistellaan…" : ""));
                // SetLayerVisible changes only the deferred set, not roots, so calling it while
                // iterating roots is allowed.
                if (value != visible) SetLayerVisible(pair.Key, value);
            }
            GUILayout.Label("Rakennuksen / maastokohteen haku (MTK-tunnus)");
            query = GUILayout.TextField(query);
            // Search starts at three characters: case-sensitive match on Id or case-insensitive
            // match on Name, up to 12 results in entries order, buildings first.
            if (query.Length >= 3)
                foreach (var entry in entries.Where(e => e.Id.Contains(query) ||
                             e.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).Take(12))
                    if (GUILayout.Button(entry.Name))
                    {
                        selected = entry;
                        focus(entry.Bounds.center);
                    }
            if (selected != null)
            {
                GUILayout.Label(selected.Name);
                GUILayout.TextArea(selected.Details);
            }
            GUILayout.Label(Data.source + "\n" + "Vedenpinnat: meri graafinen 0-taso, " +
                "sisävedet MTK-keskikorkeus / DEM-esitys.");
        }

        private void OnGUI()
        {
            if (view == null || !view.enabled || hovered == null) return;
            var pointer = Input.mousePosition;
            // Input.mousePosition has y upward while GUI y runs downward, hence the flip. The
            // tooltip sits 18 pixels from the pointer, clamped to at least 410 pixels from the
            // left; the Max keeps the range valid on narrow screens.
            MapTooltip.Draw(new Rect(Mathf.Clamp(pointer.x + 18, 410, Mathf.Max(410, Screen.width - 400)),
                Mathf.Clamp(Screen.height - pointer.y + 18, 12, Mathf.Max(12, Screen.height - 200)),
                390, 190), HoverText, -100);
        }

        private void OnDestroy()
        {
            // These materials were created here and handed to the renderers, and Unity does not
            // destroy them with the objects that use them.
            foreach (var material in materials) Destroy(material);
        }
    }
}

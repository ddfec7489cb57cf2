/*
 * Loads a bundled waterway dataset and projects every feature's geographic points into the local
 * scene frame. It builds one GameObject root per data layer, holding plain line meshes, symbol
 * meshes and the fairway and boundary chart presentations. Initialization runs either to
 * completion in one call or as a coroutine that yields whenever a feature step finds more than
 * about 4 ms used. Each frame, Update refreshes detail state and sector-diagram placement, then
 * hover-picks against a cached list of screen-space points and segments that is rebuilt only when
 * the camera, viewport or visibility changes. Visibility toggles, search, selection and tactical
 * mode all pass through SetLayerVisible, which dirties picks, clears hover and keeps the selected
 * light view consistent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Selronor.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selronor.Demo
{
    /// Renders the Finnish Transport Agency's public aid-to-navigation register. It is intentionally
    /// view-layer data: its objects do not participate in Core state or collisions.
    public sealed class WaterwayLayer : MonoBehaviour
    {
        /// <summary>
        /// Camera used for every projection; OnGUI and UpdateLightDiagrams temporarily swap it for
        /// each rig camera and restore it afterwards.
        /// </summary>
        Camera view;
        Rect panel;
        /// <summary>
        /// Geographic origin of the local frame; World and the diagram bearing basis both project
        /// relative to it.
        /// </summary>
        GeoPosition origin;
        LandSurfaceGeometry surface;
        SpatialMapPresentation presentation;
        Material lineMaterial;
        Material symbolMaterial;
        Material highlightMaterial;
        /// <summary>
        /// One entry per data layer, in bundle order; features holds every feature that survived
        /// clipping, across all layers.
        /// </summary>
        readonly List<Group> groups = new();
        readonly List<Feature> features = new();
        /// <summary>
        /// Cached screen-space pick candidates, valid only for pickView and pickRect and while
        /// pickDirty is false.
        /// </summary>
        readonly List<Pick> picks = new();
        /// <summary>
        /// Meshes and material instances created here are owned by this component and destroyed in
        /// OnDestroy.
        /// </summary>
        readonly List<Mesh> meshes = new();
        readonly List<Material> symbolStyles = new();
        Matrix4x4 pickView;
        Rect pickRect;
        /// <summary>
        /// Starts true so the first InspectAt builds the pick cache.
        /// </summary>
        bool pickDirty = true;
        Feature hovered, selected;
        LineRenderer highlight;
        GUIStyle labelStyle;
        GUIStyle haloStyle;
        string query = "";
        bool showLightLabels = true;
        readonly List<Rect> labelBoxes = new();
        /// <summary>
        /// Aid numbers of the "marks" layer; a light whose aid number is in this set is drawn by
        /// its mark whenever the mark layer is visible.
        /// </summary>
        HashSet<string> aidNumbers = new();
        Group aidGroup;
        /// <summary>
        /// Parallel pool: index i pairs a diagram object with the feature it was last configured
        /// for, or null while that object is idle.
        /// </summary>
        readonly List<ChartLightObject> chartLights = new();
        readonly List<Feature> chartLightFeatures = new();
        /// <summary>
        /// Features outside the sectors layer that have points and at least one light with a sector
        /// of positive width.
        /// </summary>
        readonly List<Feature> sectorLights = new();
        float nextLightUpdate;
        /// <summary>
        /// Non-null only while tactical mode is on; it holds each layer's visibility from before
        /// tactical mode so it can be restored.
        /// </summary>
        Dictionary<string, bool> tacticalPrevious;
        bool tacticalLabels;
        FairwayPresentation fairwayChart;
        ChartBoundaryLayer boundaryChart;
        bool showSectorDiagrams = true;
        bool fillWhiteSectors;
        public WaterwayBundle Data { get; private set; }
        public int FeatureCount { get { return features.Count; } }
        public string HoveredId { get { return hovered?.Data.id ?? ""; } }
        public bool DetailedSymbols { get; private set; }
        public int ActiveLayerCount { get { return groups.Count(g => g.Visible); } }
        public SelectedLightView LightView { get; private set; }
        public string HoverText { get; private set; } = "";
        /// <summary>
        /// Repeated calls with the same value do nothing, so a second activation cannot overwrite
        /// the saved snapshot.
        /// </summary>
        public void SetTactical(bool active)
        {
            if (active && tacticalPrevious == null)
            {
                tacticalPrevious = groups.ToDictionary(g => g.Data.key, g => g.Visible);
                tacticalLabels = showLightLabels;
                showLightLabels = false;
                // Only keys that exist are hidden, because SetLayerVisible looks the key up with
                // First and throws for an unknown key.
                foreach (string key in new[] { "sectors", "radar", "dredging" })
                    if (groups.Any(g => g.Data.key == key)) SetLayerVisible(key, false);
            }
            else if (!active && tacticalPrevious != null)
            {
                // Restoring goes through SetLayerVisible, so pick invalidation, hover clearing and
                // selection handling run for every layer.
                foreach (var pair in tacticalPrevious) SetLayerVisible(pair.Key, pair.Value);
                showLightLabels = tacticalLabels;
                tacticalPrevious = null;
            }
        }
        public int VisibleLightDiagrams
        {
            // Counts pooled diagram objects that UpdateLightDiagrams left active.
            get { return chartLights.Count(l => l.gameObject.activeSelf); }
        }

        public void Initialize(Camera camera, GeoPosition frameOrigin, Rect settingsPanel, Shader overlay, Shader symbols,
            LandSurfaceGeometry terrain = null, Rect? clipArea = null, SpatialMapPresentation spatialPresentation = null)
        {
            // The steps are built with asynchronous false, so they contain no yields of their own,
            // and clipArea is honoured only on this path.
            StartupWork.Complete(InitializeSteps(camera, frameOrigin, settingsPanel, overlay, symbols,
                terrain, clipArea, spatialPresentation, false));
        }

        public IEnumerator InitializeAsync(Camera camera, GeoPosition frameOrigin, Rect settingsPanel,
            Shader overlay, Shader symbols, LandSurfaceGeometry terrain, SpatialMapPresentation spatialPresentation,
            Action<float> progress = null)
        {
            // No clip area is passed, so every feature is kept.
            return InitializeSteps(camera, frameOrigin, settingsPanel, overlay, symbols, terrain, null, spatialPresentation, true, progress);
        }

        IEnumerator InitializeSteps(Camera camera, GeoPosition frameOrigin, Rect settingsPanel,
            Shader overlay, Shader symbols, LandSurfaceGeometry terrain, Rect? clipArea, SpatialMapPresentation spatialPresentation,
            bool asynchronous, Action<float> progress = null)
        {
            // The fields are assigned before anything else because World reads origin and surface
            // for every projected point.
            view = camera; origin = frameOrigin; panel = settingsPanel; surface = terrain; presentation = spatialPresentation;
            if (asynchronous) yield return StartupWork.Load("Waterways/GulfWaterways", (WaterwayBundle value) => { Data = value; });
            else Data = JsonUtility.FromJson<WaterwayBundle>(Resources.Load<TextAsset>("Waterways/GulfWaterways").text);

            var work = Stopwatch.StartNew();
            // total counts source features before clipping; it only scales the progress callback.
            int completed = 0, total = Data.layers.Sum(l => l.features.Length);
            // Progress runs from 0.1 to 0.95: with 200 features, after the 100th it reports 0.1 +
            // 0.85 * 100 / 200 = 0.525; Math.Max keeps an empty bundle from dividing by zero.
            if (progress != null) progress(0.1f);
            // The bundle must contain a "marks" layer; First throws otherwise.
            aidNumbers = new HashSet<string>(Data.layers.First(l => l.key == "marks").features.Select(f => f.aidNumber));
            // The overlay sorts after every underlying navigation material. UI continues to draw after
            // world material overlays, so its panels and settings remain readable.
            lineMaterial = new Material(overlay != null ? overlay : Shader.Find("Sprites/Default")) { renderQueue = 3110 };
            symbolMaterial = new Material(symbols != null ? symbols : Shader.Find("MireVia/Waterway symbols"));
            // Copies the overlay material but sorts later (3230 against 3110), so the hover
            // outline draws over the plain lines.
            highlightMaterial = new Material(lineMaterial) { color = Color.yellow, renderQueue = 3230 };
            fairwayChart = gameObject.AddComponent<FairwayPresentation>();
            fairwayChart.Initialize(view, panel, presentation);
            // The boundary chart is given the fairway chart, so the fairway chart is created and
            // initialized first.
            boundaryChart = gameObject.AddComponent<ChartBoundaryLayer>();
            boundaryChart.Initialize(presentation, fairwayChart);
            foreach (var layer in Data.layers)
            {
                var group = new Group { Data = layer, Root = new GameObject("Waterway " + layer.key) };
                group.Root.transform.SetParent(transform, false);
                groups.Add(group);
                if (layer.key == "marks") aidGroup = group;
                // Point features are split into major and minor symbol lists; path vertices and
                // indices accumulate for the whole layer so its plain lines become a single mesh.
                var major = new List<Feature>(); var minor = new List<Feature>();
                var pathVertices = new List<Vector3>(); var pathIndices = new List<int>();
                foreach (var source in layer.features)
                {
                    // The time check runs once per feature, so one expensive feature can still
                    // overrun the 4 ms budget before the next yield.
                    if (progress != null) progress(0.1f + 0.85f * ++completed / Math.Max(1, total));
                    // Whole-Finland rendering must not push this into one long first-play frame.
                    if (asynchronous && work.Elapsed.TotalMilliseconds > 4) { yield return null; work.Restart(); }
                    // Major is true for every radar feature and for marks whose type contains
                    // either of the two listed substrings.
                    var f = new Feature
                    {
                        Data = source, Group = group,
                        Points = source.points.Select(World).ToArray(),
                        Paths = source.paths.Select(p => p.points.Select(World).ToArray()).ToArray(),
                        Major = layer.key == "radar" || (layer.key == "marks" && (source.type.Contains("majakka") || source.type.Contains("loisto")))
                    };
                    // Points outside the area are dropped and paths are cut at its edges; a
                    // feature left with nothing is skipped entirely and counts neither in features
                    // nor in RenderCount.
                    if (clipArea != null)
                    {
                        var area = clipArea.Value;
                        f.Points = f.Points.Where(p => area.Contains(new Vector2(p.x, p.z))).ToArray();
                        f.Paths = f.Paths.SelectMany(path => ClipPath(path, area)).ToArray();
                        if (f.Points.Length == 0 && f.Paths.Length == 0) continue;
                    }
                    f.Label = source.name + "\n" + ChartAidSymbols.LightCode(source);
                    // Racon entries are ordinary located points with a structured payload.
                    if (layer.key == "radar" || ChartAidSymbols.HasRadar(source))
                    {
                        // Captures the text between "MORSE" plus whitespace and the next colon;
                        // attributes containing "MORSE X:" add "Racon (X)", and without a match
                        // the label just gains "Racon".
                        var match = Regex.Match(source.attributes ?? "", "MORSE\\s+([^:]+):");
                        f.Label += "\nRacon" + (match.Success ? " (" + match.Groups[1].Value + ")" : "");
                    }
                    group.RenderCount++;
                    // Bounds start at the first vertex with zero size, grow to enclose every
                    // vertex and then gain 1000 m of size (500 m per side) for frustum tests; a
                    // feature without vertices keeps default bounds at the origin.
                    var allVertices = f.Points.Concat(f.Paths.SelectMany(p => p)).ToArray();
                    if (allVertices.Length > 0)
                    {
                        f.Bounds = new Bounds(allVertices[0], Vector3.zero);
                        foreach (var v in allVertices) f.Bounds.Encapsulate(v);
                        f.Bounds.Expand(1000f);
                    }
                    features.Add(f);
                    bool anchorage = layer.key == "areas" && source.type == "Ankkurointialue";
                    bool restricted = layer.key == "restricted" || layer.key == "restrictions";
                    if (anchorage || restricted)
                    {
                        // Clipping can split or drop paths, so a path index only matches a source
                        // path when no clip area is set; otherwise the boundary side is passed as
                        // 0.
                        for (int r = 0; r < f.Paths.Length; r++)
                            boundaryChart.Add(anchorage ? ChartBoundaryKind.Anchorage : ChartBoundaryKind.RestrictedArea, f.Paths[r],
                                group.Root, source.id, source.attributes,
                                !clipArea.HasValue && r < source.paths.Length ? source.paths[r].boundarySide : 0f);
                        if (anchorage && source.boundaryAnchor != null) boundaryChart.AddAnchor(World(source.boundaryAnchor), group.Root, false);
                    }
                    else if (layer.key == "fairways" || layer.key == "areas")
                        fairwayChart.Add(source, f.Paths, group.Root, World, layer.key == "areas");
                    if (layer.key == "boards") fairwayChart.AddLeadingLine(source, f.Paths, group.Root);
                    // Only features with points get a symbol; path-only features are rendered by
                    // their lines or chart presentation alone.
                    if (f.Points.Length > 0) (f.Major ? major : minor).Add(f);
                    // Fairways, areas, leading lines and restrictions are drawn by their own chart
                    // presentations; every other path becomes a plain line here.
                    foreach (var path in f.Paths) if (layer.key != "fairways" && layer.key != "areas" && layer.key != "boards" && !restricted)
                    {
                        // Each path of n vertices adds n - 1 index pairs; a 3-vertex path appended
                        // at index 10 gives (10,11) and (11,12). No pair links one path to the
                        // next, so separate paths never join.
                        int first = pathVertices.Count; pathVertices.AddRange(path);
                        for (int i = 1; i < path.Length; i++) { pathIndices.Add(first + i - 1); pathIndices.Add(first + i); }
                    }
                }
                AddSymbols(group, "Major marks", major);
                if (layer.key == "lights")
                {
                    // Lights belonging to a mark are drawn by the mark; this fallback shows them while the aid layer is hidden.
                    group.FallbackPoints = AddSymbols(group, "Light symbols when aid layer is hidden",
                        minor.Where(f => aidNumbers.Contains(f.Data.aidNumber)).ToList());
                    minor = minor.Where(f => !aidNumbers.Contains(f.Data.aidNumber)).ToList();
                }
                // MinorPoints is assigned for every layer, even an empty one, because UpdateDetail
                // calls SetActive on it for every group.
                group.MinorPoints = AddSymbols(group, "Detailed marks", minor);
                if (pathVertices.Count > 0)
                {
                    // With a spatial presentation the lines are handed over to it; otherwise a
                    // mesh is built and owned here.
                    if (presentation != null) presentation.Add(layer.label, group.Root.transform, pathVertices.ToArray(),
                        pathIndices.ToArray(), Enumerable.Repeat(LineColor(layer.key), pathVertices.Count).ToArray(),
                        lineMaterial, 0, MeshTopology.Lines, null, 0, null, 150f);
                    else
                {
                    // 32-bit indices let one layer's line mesh exceed 65535 vertices.
                    var mesh = new Mesh { name = layer.label, indexFormat = IndexFormat.UInt32 };
                    mesh.SetVertices(pathVertices); mesh.SetColors(Enumerable.Repeat(LineColor(layer.key), pathVertices.Count).ToList());
                    mesh.SetIndices(pathIndices.ToArray(), MeshTopology.Lines, 0); mesh.RecalculateBounds();
                    meshes.Add(mesh);
                    AddMesh(group.Root, "Lines and area outlines", mesh, lineMaterial);
                }
                }
                // With a spatial presentation every layer starts visible; otherwise only the
                // listed layers do.
                group.Visible = presentation != null || layer.key == "marks" || layer.key == "lights" || layer.key == "fairways" || layer.key == "signs" || layer.key == "radar";
                group.Root.SetActive(group.Visible);
            }

            if (surface != null) boundaryChart.LoadMml(surface);
            // Both charts are built only after every layer has added its paths and anchors.
            boundaryChart.Build();
            fairwayChart.Build();

            highlight = new GameObject("Waterway hover highlight").AddComponent<LineRenderer>();
            highlight.transform.SetParent(transform, false);
            highlight.sharedMaterial = highlightMaterial;
            highlight.positionCount = 0;
            LightView = gameObject.AddComponent<SelectedLightView>();
            LightView.Initialize(view, origin, surface, overlay);
            // The bundle must also contain a "sectors" layer, and the light view starts with that
            // layer's visibility.
            LightView.SetSectorsVisible(groups.First(g => g.Data.key == "sectors").Visible);
            sectorLights.AddRange(features.Where(f => f.Group.Data.key != "sectors" && f.Points.Length > 0
                && f.Data.lights != null && f.Data.lights.Any(l => l.sectors != null && l.sectors.Any(s => s.Width > 0f))));
            // Sets DetailedSymbols and the fallback roots before the first frame.
            UpdateDetail();
        }

        /// Projects a source point into the local frame, lifted above the terrain where it is known.
        Vector3 World(WaterwayPoint p)
        {
            // Height defaults to 10; where the terrain knows a height it becomes that height plus
            // 5, so ground at 12 gives y = 17.
            var projected = AisTraffic.Project(origin, new GeoPosition(p.lat, p.lon));
            float sea = 10f;
            float terrainHeight;
            if (surface != null && surface.TryHeight((float)projected.X, (float)projected.Z, out terrainHeight))
                sea = terrainHeight + 5f; // keep dense point symbols above MML land materials
            return new Vector3((float)projected.X, sea, (float)projected.Z);
        }

        /// <summary>
        /// Adds a child that renders the shared mesh with the given shared material.
        /// </summary>
        static void AddMesh(GameObject parent, string name, Mesh mesh, Material material)
        {
            var child = new GameObject(name); child.transform.SetParent(parent.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Clips each segment in the x/z plane against the area, whose y range is compared with
        /// world z; height is interpolated along with x and z. The clipped pieces come back as
        /// separate polylines.
        /// </summary>
        static IEnumerable<Vector3[]> ClipPath(Vector3[] path, Rect area)
        {
            // Keep only the parts of the path inside the area, split wherever it leaves the area.
            var current = new List<Vector3>();
            for (int i = 1; i < path.Length; i++)
            {
                Vector3 a = path[i - 1], b = path[i]; float lo = 0f, hi = 1f;
                // Edge narrows the segment's kept parameter range [lo, hi]. p == 0 means the
                // segment is parallel to that boundary and is kept only if it starts inside it. A
                // negative p marks entry and raises lo; a positive p marks exit and lowers hi.
                // Example: a.x = -10, b.x = 10, xMin = 0 gives p = -20, q = -10, t = 0.5, so the
                // kept piece starts at the midpoint.
                bool Edge(float p, float q)
                {
                    if (p == 0f) return q >= 0f;
                    float t = q / p;
                    if (p < 0f) lo = Mathf.Max(lo, t); else hi = Mathf.Min(hi, t);
                    return lo <= hi;
                }
                if (Edge(-(b.x - a.x), a.x - area.xMin) && Edge(b.x - a.x, area.xMax - a.x) &&
                    Edge(-(b.z - a.z), a.z - area.yMin) && Edge(b.z - a.z, area.yMax - a.z))
                {
                    Vector3 from = Vector3.LerpUnclamped(a, b, lo), to = Vector3.LerpUnclamped(a, b, hi);
                    // A clipped start more than 1 cm (square magnitude 0.0001) from the current
                    // run's last point means the path left and re-entered the area, so the run is
                    // emitted and a new one begins.
                    if (current.Count > 0 && (current[current.Count - 1] - from).sqrMagnitude > 0.0001f)
                    { if (current.Count > 1) yield return current.ToArray(); current.Clear(); }
                    if (current.Count == 0) current.Add(from);
                    current.Add(to);
                }
                else { if (current.Count > 1) yield return current.ToArray(); current.Clear(); }
            }
            // Runs with fewer than two points are never emitted, so a path touching the area at a
            // single point yields nothing.
            if (current.Count > 1) yield return current.ToArray();
        }

        /// <summary>
        /// Returns the root created for the list. A list mixing lights and other aids is split once
        /// into two suffixed child roots, and the suffix stops further splitting.
        /// </summary>
        GameObject AddSymbols(Group group, string name, List<Feature> list)
        {
            var child = new GameObject(name); child.transform.SetParent(group.Root.transform, false);
            // The zoom category is first taken from the layer root's name and may be overridden to
            // Lights below.
            var zoom = child.AddComponent<ZoomClassTag>(); zoom.Category = ZoomCalibration.Classify(group.Root.name);
            if (list.Count == 0) return child; // Empty fallback roots are not pick candidates.
            // Mixed lists are split so that lights follow the Lights zoom class and other aids their layer's class.
            if (!name.EndsWith(" calibrated"))
            {
                // Every feature of the lights layer counts as a light, as does any feature flagged
                // as a light in another layer.
                var lights = list.Where(f => f.Data.light || group.Data.key == "lights").ToList();
                var others = list.Except(lights).ToList();
                if (lights.Count > 0 && others.Count > 0)
                {
                    // The recursive call parents the new root to the layer root; it is then moved
                    // under this root while keeping its local transform.
                    AddSymbols(group, name + " aids calibrated", others).transform.SetParent(child.transform, false);
                    AddSymbols(group, name + " lights calibrated", lights).transform.SetParent(child.transform, false);
                    return child;
                }
                if (lights.Count > 0) zoom.Category = ZoomClass.Lights; // lone light-only fallback root
            }
            else if (name.EndsWith("lights calibrated")) zoom.Category = ZoomClass.Lights;
            // Each symbol list gets its own material instance; all tints are painted into one triangle mesh.
            var symbolStyle = new Material(symbolMaterial);
            symbolStyles.Add(symbolStyle);
            // Every outline becomes a fan around its centre: all vertices sit on the aid's position and
            // the outline shape travels as an offset in the first UV channel.
            var vertices = new List<Vector3>(); var offsets = new List<Vector2>(); var colors = new List<Color>(); var triangles = new List<int>();
            // The sectors layer emits no symbols, so its root holds an empty mesh; its sectors are
            // drawn by the light view and the diagrams.
            foreach (var f in list) foreach (var p in f.Points)
            {
                if (group.Data.key == "sectors") continue;
                ChartAidSymbols.Draw(f.Data, group.Data.key, (outline, tint) =>
                {
                    // Every vertex sits on the aid's position, and the outline shape travels in
                    // the UV offset. A centre vertex carries the mean offset, then one vertex per
                    // outline point, with triangles (centre, i, i + 1 mod n). A 4-point outline
                    // gives 5 vertices and 4 triangles, the last being (first, first + 4, first +
                    // 1).
                    int first = vertices.Count;
                    vertices.Add(p);
                    offsets.Add(outline.Aggregate(Vector2.zero, (a, b) => a + b) / outline.Length);
                    colors.Add(tint);
                    foreach (var vertex in outline) { vertices.Add(p); offsets.Add(vertex); colors.Add(tint); }
                    for (int i = 0; i < outline.Length; i++) { triangles.Add(first); triangles.Add(first + 1 + i); triangles.Add(first + 1 + (i + 1) % outline.Length); }
                });
            }
            if (presentation != null)
            {
                presentation.Add(name, child.transform, vertices.ToArray(), triangles.ToArray(), colors.ToArray(), symbolStyle,
                    0, MeshTopology.Triangles, offsets.ToArray(), 1000f, null, 150f);
                return child;
            }
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(vertices); mesh.SetUVs(0, offsets); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0);
            // All vertices lie on the aid points, so the computed bounds do not cover the drawn
            // outlines; 2000 m of extra size keeps edge symbols from being culled.
            mesh.RecalculateBounds(); var bounds = mesh.bounds; bounds.Expand(2000f); mesh.bounds = bounds; // survives matrix jitter
            meshes.Add(mesh);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterial = symbolMaterial;
            return child;
        }

        /// <summary>
        /// The light-type checks come before the daymark, and the daymark is lowercased with the
        /// invariant culture so its colour words match in any case; anything unmatched is
        /// near-white.
        /// </summary>
        static Color SymbolColor(WaterwayFeature data, string key)
        {
            if (key == "lights" || data.type.Contains("loisto") || data.type.Contains("majakka"))
                return new Color(1f, 0.88f, 0.3f);
            if (key == "signs") return new Color(1f, .5f, .35f);
            string daymark = data.daymark.ToLowerInvariant();
            if (daymark.Contains("vihreä")) return new Color(.25f, .95f, .55f);
            if (daymark.Contains("punainen")) return new Color(1f, .25f, .35f);
            if (daymark.Contains("keltainen")) return new Color(1f, .85f, .2f);
            return new Color(.9f, .94f, 1f);
        }

        /// <summary>
        /// Each colour also carries the alpha used for its layer's lines; unlisted keys get the
        /// default purple.
        /// </summary>
        static Color LineColor(string key)
        {
            if (key == "boards") return ChartAidSymbols.Ink;
            if (key == "fairways") return new Color(.25f, .7f, 1f, .75f);
            if (key == "areas") return new Color(.25f, .75f, .8f, .4f);
            if (key == "speed" || key == "restrictions" || key == "restricted") return new Color(1f, .3f, .5f, .6f);
            return new Color(.8f, .6f, .9f, .55f);
        }

        void UpdateDetail()
        {
            // Detailed symbols switch at 150 m per pixel at the frame origin; the shader receives the
            // scale at the centre of the view.
            float distance = view.WorldToScreenPoint(Vector3.zero).z;
            // The detail switch uses the scale at the frame origin's depth, and detail is on at
            // 150 m per pixel or finer.
            bool detail = ChartHoverIndex.MetresPerPixel(view, distance) <= 150f;
            Ray center = view.ViewportPointToRay(new Vector3(.5f, .5f, 0f));
            var sea = new Plane(Vector3.up, Vector3.zero);
            float rayDistance;
            // The view centre is cast onto the y = 0 plane; if the ray misses it, a fifth of the
            // far clip distance stands in for the depth.
            float sceneDistance = sea.Raycast(center, out rayDistance) ? view.WorldToScreenPoint(center.GetPoint(rayDistance)).z : view.farClipPlane * .2f;
            // The depth is held at or beyond the near plane and the scale at no less than 0.01, so
            // the shader never gets zero.
            float pixelWorld = Mathf.Max(.01f, ChartHoverIndex.MetresPerPixel(view, Mathf.Max(sceneDistance, view.nearClipPlane)));
            Shader.SetGlobalFloat("_FairwayMetresPerPixel", pixelWorld);
            // Point picks depend on DetailedSymbols, so the cache is rebuilt only when the detail
            // state changes.
            if (detail != DetailedSymbols) pickDirty = true;
            DetailedSymbols = detail;
            foreach (var g in groups) g.MinorPoints.SetActive(true);
            // Lights drawn by their marks are shown through the fallback root only while the marks
            // layer is hidden.
            foreach (var g in groups) if (g.FallbackPoints != null) g.FallbackPoints.SetActive(!aidGroup.Visible);
        }

        void Update()
        {
            if (view == null) return;
            // The settings panel spans the screen height minus 24 pixels, which keeps hover
            // blocked over the whole panel.
            panel.height = Screen.height - 24f;
            UpdateDetail();
            UpdateLightDiagrams();
            var pointer = MapMouseNavigation.ReadPointer();
            var ais = GetComponent<AisTrafficLayer>();
            // Hover runs only with a focused pointer that is not panning or orbiting, and the AIS
            // layer on the same object takes priority while it hovers a vessel.
            if (pointer.Focused && !pointer.PanHeld && !pointer.OrbitHeld &&
                (ais == null || ais.HoveredMmsi == 0))
            {
                InspectAt(pointer.Position);
                if (hovered != null && Input.GetMouseButtonDown(0)) Select(hovered);
            }
            else ClearHover();
        }

        void RebuildPicking()
        {
            picks.Clear();
            // The pick area extends 15 pixels past each edge of the viewport, so targets just off
            // screen remain reachable near the border.
            Rect rect = view.pixelRect; rect.xMin -= 15f; rect.xMax += 15f; rect.yMin -= 15f; rect.yMax += 15f;
            Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(view);
            foreach (var f in features)
            {
                if (!f.Group.Visible || !GeometryUtility.TestPlanesAABB(frustum, f.Bounds)) continue;
                // Point picks skip the sectors layer and lights currently drawn by a visible mark;
                // minor points qualify only while detailed symbols are on.
                if (f.Group.Data.key != "sectors" && !(f.Group.Data.key == "lights" && aidNumbers.Contains(f.Data.aidNumber) && aidGroup.Visible)
                    && (f.Major || DetailedSymbols)) foreach (var p in f.Points)
                {
                    var sp = view.WorldToScreenPoint(p);
                    if (sp.z >= view.nearClipPlane && rect.Contains(sp)) picks.Add(new Pick { Feature = f, A = sp, B = sp, Point = true });
                }
                foreach (var path in f.Paths) for (int i = 1; i < path.Length; i++)
                {
                    var a = view.WorldToScreenPoint(path[i - 1]); var b = view.WorldToScreenPoint(path[i]);
                    // A segment is kept only if both ends lie in front of the near plane and its
                    // screen bounding box overlaps the widened area, so segments crossing behind
                    // the camera are not pickable.
                    if (a.z >= view.nearClipPlane && b.z >= view.nearClipPlane &&
                        Mathf.Max(a.x, b.x) >= rect.xMin && Mathf.Min(a.x, b.x) <= rect.xMax &&
                        Mathf.Max(a.y, b.y) >= rect.yMin && Mathf.Min(a.y, b.y) <= rect.yMax)
                        picks.Add(new Pick { Feature = f, A = a, B = b });
                }
            }
            pickDirty = false;
            // The matrices and viewport recorded here let InspectAt detect when the camera has
            // moved.
            pickView = view.projectionMatrix * view.worldToCameraMatrix; pickRect = view.pixelRect;
        }

        /// <summary>
        /// Returns true when a feature is under the pointer, after setting the hover text and
        /// outline; the panel and compass block hovering.
        /// </summary>
        public bool InspectAt(Vector2 pointer)
        {
            ClearHover();
            if (MapMouseNavigation.OverPanel(pointer, panel, Screen.height) ||
                MapMouseNavigation.OverPanel(pointer, MapCompass.Bounds, Screen.height)) return false;
            if (pickDirty || pickView != view.projectionMatrix * view.worldToCameraMatrix || pickRect != view.pixelRect) RebuildPicking();
            // Distances are normalised so that anything at 1 or more is ignored: points count
            // within 10 / 0.7 ≈ 14.3 px and segments within 5 px. A point 8 px away scores 0.8 *
            // 0.7 = 0.56, and a segment 2 px away scores 0.4 and wins.
            float best = 1f;
            foreach (var pick in picks)
            {
                float d = ChartHoverIndex.SegmentDistance(pointer, pick.A, pick.B) / (pick.Point ? 10f : 5f);
                if (pick.Point) d *= .7f; // a small aid should win over its longer conservative path
                if (d < best) { hovered = pick.Feature; best = d; }
            }
            if (hovered == null) return false;
            HoverText = hovered.Data.name + "\n" + hovered.Data.type + " • " + hovered.Group.Data.label + "\n" + hovered.Data.summary;
            if (hovered.Data.aisKind != null && hovered.Data.aisKind != "Ei") HoverText += "\nAIS-turvalaite: " + hovered.Data.aisKind;
            Vector3[] outline;
            // A point feature gets a ring 10 screen pixels wide at its depth, lifted 5 m, with 25
            // positions at 15° steps so the last closes on the first.
            if (hovered.Points.Length > 0)
            {
                Vector3 center = hovered.Points[0];
                float radius = ChartHoverIndex.MetresPerPixel(view, view.WorldToScreenPoint(center).z) * 10f;
                outline = Enumerable.Range(0, 25).Select(i => center + new Vector3(Mathf.Cos(i * Mathf.PI / 12f) * radius, 5f, Mathf.Sin(i * Mathf.PI / 12f) * radius)).ToArray();
            }
            else outline = hovered.Paths.FirstOrDefault() ?? Array.Empty<Vector3>();
            highlight.positionCount = outline.Length; highlight.SetPositions(outline);
            // The line width is 2 screen pixels converted to metres at the outline's centre depth.
            highlight.endWidth = highlight.startWidth = ChartHoverIndex.MetresPerPixel(view, view.WorldToScreenPoint(highlight.bounds.center).z) * 2f;
            return true;
        }

        public void ClearHover()
        {
            hovered = null; HoverText = "";
            if (highlight != null) highlight.positionCount = 0;
        }

        /// <summary>
        /// Throws for an unknown key. If the selection belongs to the layer, hiding clears the
        /// light view and showing re-selects it; UpdateDetail then refreshes the fallback roots.
        /// </summary>
        public void SetLayerVisible(string key, bool visible)
        {
            var group = groups.First(g => g.Data.key == key);
            group.Visible = visible; group.Root.SetActive(visible);
            pickDirty = true; ClearHover();
            if (key == "sectors") LightView.SetSectorsVisible(visible);
            if (selected?.Group == group)
            {
                if (!visible) LightView.Clear();
                else Select(selected);
            }
            UpdateDetail();
        }

        void Select(Feature feature)
        {
            selected = feature; LightView.Show(feature.Data);
        }

        /// Shared cross-layer selection: selects the mark with the given aid number, for example one
        /// reported in AIS static data.
        public bool SelectAid(string number)
        {
            var feature = features.FirstOrDefault(f => f.Group.Data.key == "marks" && f.Data.aidNumber == number);
            if (feature == null) return false;
            Select(feature);
            return true;
        }

        /// <summary>
        /// Draws IMGUI layout controls, so it must be called from a GUI pass; focus receives the
        /// world position of a chosen search result.
        /// </summary>
        public void DrawPanel(Action<Vector3> focus)
        {
            GUILayout.Space(8);
            GUILayout.Label("MERIMERKIT, LOISTOT JA VÄYLÄT");
            // MML boundaries are toggled independently of the waterway layers.
            if (surface != null)
            {
                bool mml = GUILayout.Toggle(boundaryChart.MmlVisible,
                    "MML: suojelualueet ja valtion / aluevesien rajat");
                if (mml != boundaryChart.MmlVisible) boundaryChart.SetMmlVisible(mml);
            }
            // Uses sourceUtc if present, otherwise preparedUtc, and shows its first ten
            // characters, so the value needs at least ten.
            GUILayout.Label("Väylävirasto • otos " + (Data.sourceUtc ?? Data.preparedUtc).Substring(0, 10) +
                "\n" + FeatureCount + " kohdetta / " + groups.Count + " tasoa");
            GUILayout.Label("Merimerkkien värivyöt: rekisterin merkkityyppi\nTähti: loisto/majakka • sininen: väylälinja\nKlikkaa loistoa: sektorit ja valotunnuksen esikatselu.");
            showSectorDiagrams = GUILayout.Toggle(showSectorDiagrams, "Loistojen sektorikaaret ja R / W / G");
            fillWhiteSectors = GUILayout.Toggle(fillWhiteSectors, "Täytä loistojen valkoiset sektorit keltaisella");
            GUILayout.Label("Väyläluokka ohjaa esitystä: runkoväylä vihreä,\nvenereitti katkoviiva, varmistettu alue harmaa / magenta.\nSyväysmerkinnät ovat lähteen arvoja, eivät veden syvyyksiä.");
            GUILayout.Label("Sektorikaaret: oikeat tosisuunnat ja valon korkeus.\nKaaren koko on karttamerkin koko, ei valon kantama.");
            if (GUILayout.Button("Näytä kaikki aineistokerrokset")) foreach (var group in groups) SetLayerVisible(group.Data.key, true);
            foreach (var group in groups)
            {
                bool visible = GUILayout.Toggle(group.Visible, group.Data.label + " (" + group.RenderCount + ")");
                if (visible != group.Visible) SetLayerVisible(group.Data.key, visible);
            }
            GUILayout.Label("Merimerkin / väylän haku"); query = GUILayout.TextField(query);
            // Searching starts at two characters: names match without regard to case, ids and aid
            // numbers by ordinal substring, and at most 20 results are listed.
            if (query.Length >= 2) foreach (var match in features.Where(f => f.Data.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || f.Data.id.Contains(query) || (f.Data.aidNumber != null && f.Data.aidNumber.Contains(query))).Take(20))
                    if (GUILayout.Button(match.Data.name + " • " + match.Group.Data.label))
                    {
                        // If the result has neither points nor path vertices, p stays the zero
                        // vector, so focus gets the frame origin.
                        Select(match); SetLayerVisible(match.Group.Data.key, true);
                        var p = match.Points.FirstOrDefault(); if (match.Points.Length == 0 && match.Paths.Length > 0 && match.Paths[0].Length > 0) p = match.Paths[0][0];
                        focus(p);
                    }
            if (selected != null)
            {
                GUILayout.Label(selected.Data.name + " • " + selected.Data.id);
                LightView.DrawPanel(visible => SetLayerVisible("sectors", visible));
                GUILayout.TextArea(selected.Data.attributes ?? "");
                // Clears the selection without touching layer visibility.
                if (GUILayout.Button("Poista kohdevalinta")) { selected = null; LightView.Clear(); }
            }
            GUILayout.Label("Väylävirasto / CC BY 4.0 • alue rajattu ja esitystä muokattu\n" +
                "Julkaisija: aineisto ei sovellu navigointikäyttöön. Rajoituksia ei sovelleta reitinhakuun.");
            if (GUILayout.Button("Aineiston lähde ja käyttöehdot")) Application.OpenURL("https://avoindata.suomi.fi/data/fi/dataset/merenkulun-turvalaitteet-vesivaylaaineisto");
        }

        void OnGUI()
        {
            // Drawing only on Repaint events keeps labels and the tooltip from being handled again
            // for layout and input events.
            if (view == null || !view.enabled || Event.current.type != EventType.Repaint) return;
            var originalView = view;
            foreach (var camera in MapViewportRig.Cameras(originalView))
            {
                view = camera;
                DrawLightLabels();
            }
            view = originalView;
            if (hovered == null) return;
            var p = Input.mousePosition;
            // The tooltip is offset 18 pixels from the pointer, with its y flipped to GUI
            // coordinates, and clamped to x 410 to width - 405 and y 12 to height - 230; Max keeps
            // each upper bound from falling below its lower bound on small screens.
            MapTooltip.Draw(new Rect(Mathf.Clamp(p.x + 18f, 410f, Mathf.Max(410, Screen.width - 405f)),
                Mathf.Clamp(Screen.height - p.y + 18f, 12f, Mathf.Max(12, Screen.height - 230f)), 395f, 215f), HoverText, -100);
        }

        void DrawLightLabels()
        {
            // Labels need detail on and at most 35 m per pixel at the origin's depth.
            if (!showLightLabels || view == null || !DetailedSymbols || ChartHoverIndex.MetresPerPixel(view, view.WorldToScreenPoint(Vector3.zero).z) > 35f) return;
            // The styles are created lazily here because GUI.skin is only usable during a GUI
            // pass.
            if (labelStyle == null)
            {
                labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 11 };
                labelStyle.normal.textColor = ChartAidSymbols.Ink;
                haloStyle = new GUIStyle(labelStyle); haloStyle.normal.textColor = Color.white;
            }
            labelStyle.normal.textColor = NavigationNight.Active ? new Color(.65f, .1f, .07f) : ChartAidSymbols.Ink;
            haloStyle.normal.textColor = NavigationNight.Active ? new Color(.06f, .005f, .005f) : Color.white;
            labelBoxes.Clear(); int count = 0;
            // While the Sectors zoom class is visible, lights that already show a sector diagram skip their label.
            float pixel = ZoomCalibration.CameraPixel(view);
            bool sectorLabel = ZoomCalibration.Visible(ZoomClass.Sectors, pixel);
            foreach (var f in features)
            {
                if (!f.Group.Visible || f.Points.Length == 0) continue;
                // Only major aids, lights and features of the lights layer get labels, and lights
                // drawn by a visible mark are skipped.
                if (!(f.Major || f.Data.light || f.Group.Data.key == "lights")) continue;
                if (f.Group.Data.key == "sectors" || (f.Group.Data.key == "lights" && aidGroup.Visible && aidNumbers.Contains(f.Data.aidNumber))) continue;
                if (!ZoomCalibration.Visible(f.Data.light ? ZoomClass.Lights : ZoomCalibration.Classify(f.Group.Root.name), pixel)) continue;
                if (sectorLabel && chartLightFeatures.Contains(f)) continue; // adjacent Sectors descriptor
                // Faded features below 0.4 are skipped, and the remaining fade becomes the label's
                // alpha.
                float fade = MapDistancePresentation.At(view, f.Points[0]); if (fade < .4f) continue;
                Vector3 p = view.WorldToScreenPoint(f.Points[0]); if (p.z < view.nearClipPlane || !view.pixelRect.Contains(p)) continue;
                // World-height labels grow with the chart paper, but the entry is still gated by the
                // settled navigation LOD above and by screen collision, so distant/deep inspection remains readable.
                float scale = ChartHoverIndex.AnnotationScale(ChartHoverIndex.MetresPerPixel(view, p.z));
                haloStyle.fontSize = labelStyle.fontSize = Mathf.RoundToInt(11 * scale);
                var content = new GUIContent(f.Label);
                Vector2 size = labelStyle.CalcSize(content);
                // The box sits right of and above the point in GUI coordinates, which flip screen
                // y.
                var r = new Rect(p.x + 13 * scale, Screen.height - p.y - 24 * scale, size.x + 3, size.y);
                // Labels are placed first come first served in feature order; any box leaving the
                // screen, touching the settings menu or overlapping an earlier label is dropped.
                if (r.xMax > Screen.width || r.y < 0 || r.yMax > Screen.height || r.Overlaps(MapSettingsMenu.ResolveBounds(panel)) || labelBoxes.Any(b => b.Overlaps(r))) continue;
                labelBoxes.Add(r);
                // Four copies offset by one pixel form a halo behind the text.
                foreach (Vector2 o in new[] { Vector2.left, Vector2.right, Vector2.up, Vector2.down }) GUI.Label(new Rect(r.position + o, r.size), content, haloStyle);
                var previous = GUI.color;
                GUI.color = new Color(1, 1, 1, fade);
                GUI.Label(r, content, labelStyle);
                GUI.color = previous;
                // At most 60 labels are drawn for each camera.
                if (++count >= 60) break;
            }
        }

        /// Status marker used to distinguish source presence, layer visibility and distance culling.
        public string SectorStatus
        {
            // Throws if there is no "sectors" layer.
            get { return "enabled=" + showSectorDiagrams + " layer=" + groups.First(g => g.Data.key == "sectors").Visible + " sources=" + sectorLights.Count; }
        }

        void UpdateLightDiagrams()
        {
            // Diagram placement is refreshed every 0.3 s.
            if (Time.unscaledTime < nextLightUpdate) return;
            nextLightUpdate = Time.unscaledTime + .3f;
            var placed = new List<Feature>(); var occupied = new List<Rect>();
            // Placements accumulate across all cameras of the viewport rig.
            var originalView = view;
            foreach (var camera in MapViewportRig.Cameras(originalView))
            {
                // occupied is reset per camera, but placed is shared, so a light placed for one
                // camera is not placed again for another. Each camera adds up to 24.
                view = camera; occupied.Clear(); int added = 0;
                if (!showSectorDiagrams || !ZoomCalibration.Visible(ZoomClass.Sectors, ZoomCalibration.CameraPixel(view))) continue;
                if (!groups.First(g => g.Data.key == "sectors").Visible) continue;
                // Lights already showing a diagram are considered first and kept with looser limits.
                foreach (var f in chartLightFeatures.Where(f => f != null).Concat(sectorLights).Distinct())
                {
                    if (placed.Contains(f)) continue;
                    // Diagrams already shown keep a lower fade threshold (0.25 against 0.45), a
                    // 100-pixel margin, a 42 m per pixel limit instead of 35, and they ignore
                    // overlaps.
                    bool parametric = chartLightFeatures.Contains(f);
                    if (!f.Group.Visible) continue;
                    if (f.Group.Data.key == "lights" && aidGroup.Visible && aidNumbers.Contains(f.Data.aidNumber)) continue; // colour-only lateral
                    if (MapDistancePresentation.At(view, f.Points[0]) < (parametric ? .25f : .45f)) continue;
                    Vector3 p = view.WorldToScreenPoint(f.Points[0]); Rect safe = view.pixelRect;
                    if (parametric) { safe.xMin -= 100; safe.xMax += 100; safe.yMin -= 100; safe.yMax += 100; }
                    if (p.z < view.nearClipPlane || !safe.Contains(p) || ChartHoverIndex.MetresPerPixel(view, p.z) > (parametric ? 42 : 35)) continue;
                    // A 220 × 160 pixel box around the light, in GUI coordinates, is used for
                    // overlap rejection.
                    var box = new Rect(p.x - 80, Screen.height - p.y - 80, 220, 160);
                    if (!parametric && (box.Overlaps(MapSettingsMenu.ResolveBounds(panel)) || occupied.Any(r => r.Overlaps(box)))) continue;
                    occupied.Add(box); placed.Add(f); if (++added == 24) break;
                }
            }
            view = originalView;
            // Pool objects are created only when more lights are placed than exist, and are kept
            // for reuse.
            for (int i = 0; i < placed.Count; i++)
            {
                if (i >= chartLights.Count)
                {
                    var child = new GameObject("Parametric chart light"); child.transform.SetParent(transform, false);
                    chartLights.Add(child.AddComponent<ChartLightObject>()); chartLightFeatures.Add(null);
                }
                var f = placed[i]; var component = chartLights[i]; var p = f.Points[0];
                // The diagram is 58 screen pixels converted to metres at the light's distance.
                float diagramMetres = ChartHoverIndex.MetresPerPixel(view, view.WorldToScreenPoint(p).z) * 58f;
                component.ScreenRadiusPixels = 58f;
                // A diagram is reconfigured only when its slot's feature or the white-sector fill
                // setting changes; otherwise it is just kept active.
                if (chartLightFeatures[i] != f || component.FillWhiteSector != fillWhiteSectors)
                {
                    var location = new GeoPosition(f.Data.points[0].lat, f.Data.points[0].lon);
                    // Returns the local x/z direction toward a point 100 m along the given
                    // bearing, so Basis(0) and Basis(90) give the diagram its north and east axes.
                    Vector3 Basis(double bearing)
                    {
                        var target = AisTraffic.Project(origin, OpenCpnGeodesy.Travel(location, 100, bearing));
                        return new Vector3((float)target.X - p.x, 0, (float)target.Z - p.z).normalized;
                    }
                    float sea = 0f;
                    bool terrain = surface != null && surface.TryHeight(p.x, p.z, out sea);
                    // The diagram must show a light that has a sector of non-zero width.
                    var light = f.Data.lights.First(l => l.sectors != null && l.sectors.Any(s => s.Width > 0));
                    component.FillWhiteSector = fillWhiteSectors;
                    component.Configure(view, f.Data.name, light, p, Basis(0), Basis(90), terrain, sea, 0f, 3f, diagramMetres);
                    chartLightFeatures[i] = f;
                }
                component.gameObject.SetActive(true);
            }
            // Unused pool objects are hidden and their slots cleared, so they are reconfigured
            // when next used.
            for (int i = placed.Count; i < chartLights.Count; i++)
            {
                chartLights[i].gameObject.SetActive(false); chartLightFeatures[i] = null;
            }
        }

        /// <summary>
        /// Meshes and materials created at runtime are not freed with their GameObjects, so this
        /// component destroys the ones it created.
        /// </summary>
        void OnDestroy()
        {
            foreach (var m in symbolStyles) if (m != null) Destroy(m);
            foreach (var mesh in meshes) if (mesh != null) Destroy(mesh);
            if (lineMaterial != null) Destroy(lineMaterial);
            if (symbolMaterial != null) Destroy(symbolMaterial);
            if (highlightMaterial != null) Destroy(highlightMaterial);
        }

        /// <summary>
        /// Points and Paths are world positions after clipping, Bounds is the padded box used for
        /// frustum tests, and Label is the text drawn beside the symbol.
        /// </summary>
        sealed class Feature
        {
            public WaterwayFeature Data;
            public Group Group;
            public Vector3[] Points;
            public Vector3[][] Paths;
            public bool Major;
            public Bounds Bounds;
            public string Label;
        }

        /// <summary>
        /// Visible defaults to true but is always set during initialization; FallbackPoints stays
        /// null outside the lights layer.
        /// </summary>
        sealed class Group
        {
            public WaterwayDataset Data;
            public GameObject Root;
            public GameObject MinorPoints;
            public GameObject FallbackPoints;
            public int RenderCount;
            public bool Visible = true;
        }

        /// <summary>
        /// For a point pick A equals B, so the segment distance reduces to distance from the point.
        /// </summary>
        struct Pick
        {
            public Feature Feature;
            public Vector2 A;
            public Vector2 B;
            public bool Point;
        }
    }
}

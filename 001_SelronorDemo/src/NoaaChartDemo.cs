/*
 * Loads a NOAA chart cell from a JSON resource, builds a 3D seabed with overlays, runs a simple
 * three-boat route simulation over it, and draws a settings panel. Start creates the shared
 * materials and camera, then LoadChart validates the data, builds the depth grid, calls DrawChart
 * (which calls RebuildDisplay) and plans every boat's route. Update handles camera navigation,
 * hover picking and boat movement each frame, and OnGUI draws the panel. Hover picking depends on
 * chartLines holding one LineRenderer per Data.paths entry in the same order, and on hoverDirty
 * being set whenever geometry or visibility changes.
 */
namespace Selronor.Demo
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Selronor.Core;
    using UnityEngine;
    using UnityEngine.SceneManagement;

    /// <summary>
    /// Runtime-created meshes and materials are tracked in lists so they can be destroyed on reload
    /// and in OnDestroy.
    /// </summary>
    public sealed class NoaaChartDemo : MonoBehaviour
    {
        public Shader SeabedShader;
        public Shader OverlayShader;
        public Shader DepthFilmShader;
        public Shader TransparentSeabedShader;
        /// <summary>
        /// Resource names loaded from the NoaaCharts folder; LoadChart's index and the chart
        /// buttons in DrawGUI index into this array.
        /// </summary>
        readonly string[] cells = { "US5A1KFV", "US5A1KMJ" };
        readonly List<Boat> boats = new List<Boat>();
        readonly MapMouseNavigation mouseNavigation = new MapMouseNavigation();
        readonly ChartHoverIndex hoverIndex = new ChartHoverIndex();
        readonly List<LineRenderer> chartLines = new List<LineRenderer>();
        readonly List<Mesh> displayLineMeshes = new List<Mesh>();
        readonly List<Material> displayLineMaterials = new List<Material>();
        /// <summary>
        /// A Feature or Path of -1 means nothing is hovered; ClearHover restores this value.
        /// </summary>
        ChartHoverIndex.Hit hovered = new ChartHoverIndex.Hit { Feature = -1, Path = -1 };
        /// <summary>
        /// When true, the next InspectAt rebuilds the screen-space hover index even if the camera
        /// has not moved.
        /// </summary>
        bool hoverDirty = true;
        readonly MapSettingsMenu menu = new MapSettingsMenu();
        readonly List<Mesh> displayMeshes = new List<Mesh>();
        readonly List<Material> filmMaterials = new List<Material>();
        /// <summary>
        /// kind filters the feature list in the panel, status shows the last planner or simulation
        /// message, and query is the case-insensitive text filter for that list.
        /// </summary>
        string kind = "SOUNDG", status = "", query = "";
        /// <summary>
        /// pendingDepthScale follows the slider, and depthScale changes only when the apply button
        /// reloads the chart, because the scale is baked into line heights and meshes at build
        /// time.
        /// </summary>
        float yaw = -25, pitch = 60, zoom = 1.1f, depthScale = 3f, pendingDepthScale = 3f, speed = 10;
        bool showContours = true, showFeatures = true, showRestrictions = true, softenBottom = true, chartColours = true;
        bool showLand = true, showShoreObjects = true, showDepthFilms, depthFade, showVegetation;
        float filmOpacity = .09f;
        public bool BottomOpaque { get; private set; } = true;
        public string HoverText { get; private set; } = "";
        public NoaaChartData Data { get; private set; }
        public DepthGrid Grid { get; private set; }
        public int SuccessfulRoutes { get; private set; }
        /// <summary>
        /// Counts the film materials made by RebuildDisplay, which is one per film depth.
        /// </summary>
        public int DepthFilmCount { get { return filmMaterials.Count; } }
        public bool FilmsVisible { get { return depthFilmsRoot != null && depthFilmsRoot.activeSelf; } }
        public bool ChartColours { get { return chartColours; } }
        public LandEnvironment Land { get; private set; }
        public AisTrafficLayer Ais { get; private set; }
        public int HoveredFeature { get { return hovered.Feature; } }
        public int HoveredPath { get { return hovered.Path; } }
        public RouteNavigationOverlay RouteOverlay { get; private set; }

        /// <summary>
        /// Gets a geodesic initial bearing in degrees between two local points: it removes the
        /// chart shift, converts both points to latitude and longitude in a frame centred on the
        /// chart origin, and solves the inverse problem. It returns NaN when the points are under
        /// .001 apart or the geodesy backend is unavailable, so callers must allow for NaN.
        /// </summary>
        double Bearing(Point a, Point b) {
            if (a.Distance(b) < .001 || !OpenCpnGeodesy.IsAvailable) { return double.NaN; }
            var frame = new LocalGeodesicFrame(new GeoPosition(Data.originLat, Data.originLon));
            return OpenCpnGeodesy.Inverse(
                frame.ToGeographic(new Point(a.X - Data.shiftX, a.Z - Data.shiftZ)),
                frame.ToGeographic(new Point(b.X - Data.shiftX, b.Z - Data.shiftZ))).InitialBearingDegrees;
        }

        /// <summary>
        /// Pushes the selected boat's route to the overlay as world points, together with a
        /// callback that turns each pair of Vector3 back into Points and calls Bearing. Does
        /// nothing before the overlay exists or while there are no boats.
        /// </summary>
        void RefreshRouteNotation() {
            if (RouteOverlay == null || boats.Count == 0) { return; }
            Boat selected = boats[selectedBoat];
            RouteOverlay.SetRoute(
                selected.vessel.Id,
                selected.route.Select(World).ToArray(),
                (a, z) => Bearing(new Point(a.x, a.z), new Point(z.x, z.z)));
        }

        /// <summary>
        /// Destroys only the batched line meshes and materials from DrawChart. The chartLines
        /// renderers are children of chartRoot and are removed along with it.
        /// </summary>
        void ClearChartLines() {
            foreach (Mesh mesh in displayLineMeshes) { Destroy(mesh); }
            displayLineMeshes.Clear();
            foreach (Material material in displayLineMaterials) { Destroy(material); }
            displayLineMaterials.Clear();
        }

        /// <summary>
        /// The panel area is 390 px wide with a 12 px margin. Hover picking and mouse navigation
        /// use it to ignore the pointer over the menu.
        /// </summary>
        Rect SettingsPanel { get { return new Rect(12, 12, 390, Screen.height - 24); } }
        public float DisplayHeightScale { get { return depthScale; } }
        /// <summary>
        /// Builds the shared materials, the camera, the route overlay and the lighting, then loads
        /// the first chart. SetupAis comes last because it reads Data, which LoadChart fills.
        /// </summary>
        void Start() {
            menu.Activate();
            // aisLaunchConsumed is static, so it survives scene loads. A command-line switch
            // redirects to another scene only once per process, and the view can be reopened later
            // without being sent away again.
            if (!aisLaunchConsumed && Array.IndexOf(Environment.GetCommandLineArgs(), "--uxv-kotka-view") >= 0) {
                aisLaunchConsumed = true;
                SceneManager.LoadScene("Kotka3D");
                return;
            }
            if (!aisLaunchConsumed && Array.IndexOf(Environment.GetCommandLineArgs(), "--uxv-ais-view") >= 0) {
                aisLaunchConsumed = true;
                SceneManager.LoadScene("AisGulf");
                return;
            }
            // Each shader field falls back to a shader looked up by name when none is assigned in
            // the inspector.
            surface = new Material(SeabedShader != null ? SeabedShader : Shader.Find("UXV30fleet/Seabed depth"));
            surface.color = Color.white;
            transparentSurface = new Material(TransparentSeabedShader != null
                ? TransparentSeabedShader : Shader.Find("UXV30fleet/Seabed transparent"));
            transparentSurface.color = new Color(1, 1, 1, .6f);
            overlay = new Material(OverlayShader != null ? OverlayShader : Shader.Find("Sprites/Default"));
            // The render queues increase from the overlay (3100) to contours (3101) to the
            // highlight (3200), so the hover highlight is drawn after, and on top of, the chart
            // lines.
            overlay.renderQueue = 3100;
            contourOverlay = new Material(DepthFilmShader != null ? DepthFilmShader : Shader.Find("UXV30fleet/Depth film"));
            contourOverlay.color = new Color(1, 1, 1, .8f);
            contourOverlay.renderQueue = 3101;
            // Contour and coastline lines use depth testing with LessEqual, so terrain in front of
            // them can hide them.
            contourOverlay.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            highlightMaterial = new Material(contourOverlay);
            highlightMaterial.color = new Color(1, .85f, .12f, 1);
            highlightMaterial.renderQueue = 3200;
            featureMaterial = new Material(overlay) { color = new Color(1, .55f, .2f) };
            cameraView = new GameObject("Navigation camera").AddComponent<Camera>();
            cameraView.backgroundColor = new Color(.025f, .055f, .09f);
            cameraView.clearFlags = CameraClearFlags.SolidColor;
            cameraView.nearClipPlane = 1;
            cameraView.farClipPlane = 100000;
            distancePresentation = cameraView.gameObject.AddComponent<MapDistancePresentation>();
            // The rig reads the view target from the map centre plus the pan offset and reads
            // pitch and yaw. When it sets a view, it writes them back into the offset, pitch and
            // yaw so both controllers stay consistent.
            MapViewportRig.Attach(cameraView).ConfigurePrimary(
                () => MapCenter + mouseNavigation.Offset,
                () => new Vector2(pitch, yaw),
                (p, t, h) => { mouseNavigation.SetOffset(p - MapCenter); pitch = t; yaw = h; UpdateCamera(); });
            cameraView.farClipPlane = 400000;
            RouteOverlay = gameObject.AddComponent<RouteNavigationOverlay>();
            RouteOverlay.Initialize(cameraView, SettingsPanel);
            Light light = new GameObject("Sun").AddComponent<Light>();
            light.type = LightType.Directional;
            light.transform.rotation = Quaternion.Euler(45, -35, 0);
            light.intensity = .8f;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(.35f, .4f, .45f);
            // Ais is still null at this point, so LoadChart skips its own SetupAis call and the
            // call on the next line creates the layer once.
            LoadChart(0);
            SetupAis();
        }

        void SetupAis() {
            if (Ais != null) { Destroy(Ais); }
            Ais = gameObject.AddComponent<AisTrafficLayer>();
            Ais.Initialize(cameraView, new GeoPosition(Data.originLat, Data.originLon),
                new Rect(0, 0, (float)(Data.width * Data.cellSize), (float)(Data.height * Data.cellSize)), SettingsPanel,
                OverlayShader, Data.shiftX, Data.shiftZ);
        }

        /// <summary>
        /// Rebuilds everything for one chart: it validates the JSON, makes the DepthGrid, tears
        /// down the previous chart objects, draws the new chart, creates three boats and plans
        /// their routes. It is also used to apply a new depthScale by reloading the same index.
        /// Malformed or missing data throws InvalidOperationException before any old objects are
        /// destroyed.
        /// </summary>
        public void LoadChart(int index) {
            // The pan offset is reset only when switching to a different chart, so reloading the
            // same chart for a new depth scale keeps the view.
            if (Data != null && chartIndex != index) { mouseNavigation.Reset(); }
            running = false; chartIndex = index; selectedBoat = 0; selectedFeature = 0;
            TextAsset text = Resources.Load<TextAsset>("NoaaCharts/" + cells[index]);
            if (text == null) { throw new InvalidOperationException("NOAA chart resource missing"); }
            Data = JsonUtility.FromJson<NoaaChartData>(text.text);
            // navDepths has one value per cell and visualDepths one per cell corner, so a 100 × 80
            // grid needs 8000 and 101 × 81 = 8181 values. At least three starts and goals are
            // required because the three vessels below index starts[i] and goals[i].
            if (Data.navDepths.Length != Data.width * Data.height ||
                Data.visualDepths.Length != (Data.width + 1) * (Data.height + 1) ||
                Data.visibleCells.Length != Data.navDepths.Length || Data.starts.Length < 3 || Data.goals.Length < 3) {
                throw new InvalidOperationException("Invalid NOAA chart dimensions");
            }
            // The seabed mesh needs whole triangles with every index inside the vertex array,
            // otherwise the Mesh built from it would be invalid.
            if (Data.seabedVertices == null || Data.seabedVertices.Length < 3 ||
                Data.seabedTriangles == null || Data.seabedTriangles.Length < 3 ||
                Data.seabedTriangles.Length % 3 != 0 ||
                Data.seabedTriangles.Any(n => n < 0 || n >= Data.seabedVertices.Length)) {
                throw new InvalidOperationException("Invalid clipped seabed mesh");
            }
            // The data is cloned so that Data.navDepths keeps its raw -9999 entries while the grid
            // sees NaN in those cells.
            double[] depths = (double[])Data.navDepths.Clone();
            for (int i = 0; i < depths.Length; i++) { if (depths[i] == -9999) { depths[i] = double.NaN; } }
            Grid = new DepthGrid(Data.width, Data.height, Data.cellSize, depths);
            ClearHover();
            chartLines.Clear();
            ClearChartLines();
            hoverDirty = true;
            ClearDisplayAssets();
            // Destroying chartRoot removes all child objects of the previous chart, including boat
            // markers, route lines and layers, in one step.
            if (chartRoot != null) { Destroy(chartRoot); }
            chartRoot = new GameObject("NOAA chart " + Data.cell);
            boats.Clear();
                // culturalLayer is nulled so that RebuildDisplay, called from DrawChart before the
                // new layer exists, skips the SetSeabed call on the destroyed old layer.
                culturalLayer = null;
            Land = chartRoot.AddComponent<LandEnvironment>();
            Land.Initialize(Data.cell, depthScale, SeabedShader, OverlayShader);
            Land.SetVisibility(showLand, showShoreObjects, showVegetation);
            // The palette preference defaults to 1, so the printed palette is on unless it has
            // been set to another value.
            Land.SetPrintedPalette(PlayerPrefs.GetInt("Selronor.N2000Style", 1) == 1);
            DrawChart();
            // The three profiles are matched by index with the colours and with Data.starts and
            // Data.goals.
            VesselProfile[] vessels = { new VesselProfile("UXV30-9m", 9, 3, 1, .5, 1),
                                        new VesselProfile("Saatto-1", 6, 2.3, .5, .5, 1),
                                        new VesselProfile("Syva-1", 12, 3.8, 2, .5, 1) };
            Color[] colors = { Color.cyan, new Color(1, .65f, .1f), new Color(.7f, .5f, 1) };
            for (int i = 0; i < vessels.Length; i++) {
                GameObject model = new GameObject(vessels[i].Id);
                model.transform.SetParent(chartRoot.transform, false);
                VesselMapMarker marker = model.AddComponent<VesselMapMarker>();
                marker.Configure((float)vessels[i].Length, (float)vessels[i].Beam, (float)vessels[i].Draft, colors[i]);
                LineRenderer line = NewLine(vessels[i].Id + " route", colors[i], 8);
                boats.Add(new Boat {
                    vessel = vessels[i], model = model.transform, line = line,
                    position = Data.starts[i].Point, goal = Data.goals[i].Point
                });
            }
            // Planning must come before SelectBoat so that RefreshRouteNotation finds a route on
            // boats[0].
            PlanAll();
            SelectBoat(0);
            // The feature-kind list for the selection grid is sorted and has no duplicates. If the
            // current filter kind does not appear in the new chart, the first kind alphabetically
            // is used.
            kinds = Data.features.Select(f => f.kind).Distinct().OrderBy(x => x).ToArray();
            if (!kinds.Contains(kind)) { kind = kinds[0]; }
            Debug.Log("UXV30FLEET_NOAA_LOADED " + Data.cell + " features=" + Data.features.Length +
                      " update=" + Data.update);
            UpdateCamera();
            // Any previous world link on the camera is removed before a new one is attached, so
            // the camera keeps only the link bound to this chart's origin and shift.
            RegionalWorldLink existingRegionalLink = cameraView.GetComponent<RegionalWorldLink>();
            if (existingRegionalLink != null) { Destroy(existingRegionalLink); }
            RegionalWorldLink.Attach(cameraView, new GeoPosition(Data.originLat, Data.originLon),
                Data.shiftX, Data.shiftZ, FocusMap);
            if (Ais != null) { SetupAis(); }
        }
        /// <summary>
        /// Creates a route or chart line under chartRoot that shares the overlay material, so no
        /// per-line material is made and none needs to be destroyed.
        /// </summary>
        LineRenderer NewLine(string name, Color color, float width) {
            LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
            line.transform.SetParent(chartRoot.transform, false);
            line.sharedMaterial = overlay;
            line.startColor = line.endColor = color;
            line.startWidth = width;
            line.endWidth = width;
            line.numCornerVertices = 3;
            line.numCapVertices = 3;
            return line;
        }
        /// <summary>
        /// Maps a planar point to the world XZ plane at height 0.
        /// </summary>
        Vector3 World(Point p) { return new Vector3((float)p.X, 0, (float)p.Z); }
        /// <summary>
        /// Selecting a boat also loads its goal into the destination sliders in the panel, so
        /// replanning starts from the current target.
        /// </summary>
        void SelectBoat(int index) {
            selectedBoat = index;
            targetX = (float)boats[index].goal.X;
            targetZ = (float)boats[index].goal.Z;
            RefreshRouteNotation();
        }
        /// <summary>
        /// Plans from the boat's current position to its goal and restarts the route at index 1, so
        /// the first route point is not steered to. status is overwritten on every call, so after
        /// PlanAll it shows the last boat's result.
        /// </summary>
        void Plan(Boat b) {
            RouteResult result = MarineRoutePlanner.Plan(Grid, b.vessel, b.position, b.goal, 0, .3, 0);
            b.route = result.Points;
            b.next = 1;
            b.line.positionCount = b.route.Count;
            for (int i = 0; i < b.route.Count; i++) { b.line.SetPosition(i, World(b.route[i])); }
            status = b.vessel.Id + ": " + result.Reason;
            if (b == boats[selectedBoat]) { RefreshRouteNotation(); }
        }
        void PlanAll() {
            foreach (Boat b in boats) { Plan(b); }
            // A route counts as successful when it has more than one point.
            SuccessfulRoutes = boats.Count(b => b.route.Count > 1);
        }
        /// <summary>
        /// Builds every chart display object under chartRoot. Each entry of Data.paths gets exactly
        /// one disabled LineRenderer in chartLines, in order, and is then sent to the first
        /// matching layer: cultural line, hazard area, boundary, contour notation, skipped (UNSARE,
        /// LNDARE) or a per-kind batched mesh. After that, features feed the cultural, hazard, aid
        /// and notation layers, and each layer is built once all its input has been added.
        /// </summary>
        void DrawChart() {
            GameObject sea = new GameObject("NOAA seabed");
            sea.transform.SetParent(chartRoot.transform, false);
            // The seabed MeshFilter has to exist before RebuildDisplay, which assigns its mesh.
            seabed = sea.AddComponent<MeshFilter>();
            sea.AddComponent<MeshRenderer>().sharedMaterial = BottomOpaque ? surface : transparentSurface;
            RebuildDisplay();
            GameObject notation = new GameObject("S-57 depth notation");
            notation.transform.SetParent(chartRoot.transform, false);
            ChartDepthPresentation notationPresentation = notation.AddComponent<ChartDepthPresentation>();
            notationPresentation.Initialize(cameraView, SettingsPanel);
            featuresRoot = new GameObject("NOAA feature markers");
            featuresRoot.transform.SetParent(chartRoot.transform, false);
            ChartHazardLayer hazardLayer = featuresRoot.AddComponent<ChartHazardLayer>();
            hazardLayer.Initialize(cameraView, SettingsPanel);
            GameObject cultural = new GameObject("S-57 stations landmarks installations");
            cultural.transform.SetParent(featuresRoot.transform, false);
            culturalLayer = cultural.AddComponent<ChartCulturalLayer>();
            culturalLayer.Initialize(cameraView, SettingsPanel, null, Land.Surface);
            // RebuildDisplay ran before culturalLayer existed, so the surface it prepared is
            // passed on here explicitly.
            culturalLayer.SetSeabed(displayedBottom, depthScale);
            contoursRoot = new GameObject("NOAA depth contours");
            contoursRoot.transform.SetParent(chartRoot.transform, false);
            restrictionRoot = new GameObject("NOAA restrictions");
            restrictionRoot.transform.SetParent(chartRoot.transform, false);
            Dictionary<string, S57Lines> batched = new Dictionary<string, S57Lines>();
            ChartBoundaryLayer boundaries = chartRoot.AddComponent<ChartBoundaryLayer>();
            boundaries.Initialize();
            foreach (ChartPath p in Data.paths) {
                bool contour = p.kind == "DEPCNT";
                bool restriction = p.kind == "RESARE";
                LineRenderer line = NewLine(p.kind, restriction ? new Color(1, .25f, .35f) :
                    contour ? new Color(1, 1, 1, .85f) : new Color(.6f, .75f, .35f), contour ? 3 : 6);
                chartLines.Add(line);
                // Depth contours and coastlines use the depth-tested contour material, while other
                // kinds keep the shared overlay material.
                if (contour || p.kind == "COALNE") { line.sharedMaterial = contourOverlay; }
                if (contour) { line.transform.SetParent(contoursRoot.transform, false); }
                if (restriction) { line.transform.SetParent(restrictionRoot.transform, false); }
                line.positionCount = p.points.Length;
                for (int i = 0; i < p.points.Length; i++) {
                    // The heights are 0 for coastline, 2 m above the scaled depth for contours and
                    // 2 otherwise. For example, a 10 m contour at depthScale 3 sits at -10 × 3 + 2
                    // = -28.
                    line.SetPosition(i, new Vector3(p.points[i].x, p.kind == "COALNE" ? 0 :
                        contour ? -p.depth * depthScale + 2 : 2, p.points[i].z));
                }
                // The renderer stays disabled. It is kept only for its positions, which the hover
                // index, line widths and highlight all read by path index.
                line.enabled = false;
                Vector3[] points = new Vector3[line.positionCount];
                line.GetPositions(points);
                // A featureIndex outside the feature array gives empty attributes ("{}") instead
                // of an exception.
                string attributes = p.featureIndex >= 0 && p.featureIndex < Data.features.Length ?
                    Data.features[p.featureIndex].attributes : "{}";
                ChartBoundaryKind boundary = ChartBoundary.FromEnc(p.kind, attributes);
                ChartCulturalKind culturalLine = ChartCultural.FromEnc(p.kind, attributes);
                if (ChartCultural.IsLine(culturalLine)) {
                    culturalLayer.AddPath(culturalLine, points);
                    continue;
                }
                if (ChartHazards.IsHazard(p.kind)) { hazardLayer.AddArea(featuresRoot, points); continue; }
                if (boundary != ChartBoundaryKind.None) {
                    boundaries.Add(boundary, points, restriction ? restrictionRoot : chartRoot,
                        p.featureIndex.ToString(), attributes, p.boundarySide);
                    continue;
                }
                if (contour) { notationPresentation.AddContour(contoursRoot, points, p.depth); continue; }
                if (p.kind == "UNSARE" || p.kind == "LNDARE") { continue; }
                if (!batched.TryGetValue(p.kind, out S57Lines batch)) { batched[p.kind] = batch = new S57Lines(); }
                batch.Add(points, false, true);
            }
            // Unsurveyed rings are grouped by feature index, so the rings of one feature become a
            // single fill object.
            foreach (IGrouping<int, ChartPath> area in Data.paths
                .Where(p => p.kind == "UNSARE").GroupBy(p => p.featureIndex)) {
                GameObject fill = new GameObject("Unsurveyed " + area.Key);
                fill.transform.SetParent(chartRoot.transform, false);
                notationPresentation.AddUnsurveyed(fill, area.Select(p => p.points.Select(q =>
                    new Vector3(q.x, 2, q.z)).ToArray()).ToArray());
            }
            boundaries.Build();
            // Each kind in the batch gets one mesh and one material, and both are tracked for
            // ClearChartLines.
            foreach (var kvp in batched) {
                bool contour = kvp.Key == "DEPCNT";
                bool restriction = kvp.Key == "RESARE";
                GameObject lines = new GameObject("S-57 " + kvp.Key);
                lines.transform.SetParent(contour ? contoursRoot.transform : restriction ? restrictionRoot.transform : chartRoot.transform, false);
                Mesh mesh = kvp.Value.Mesh();
                displayLineMeshes.Add(mesh);
                lines.AddComponent<MeshFilter>().sharedMesh = mesh;
                Material material = S57Lines.Material(restriction ? new Color(1, .25f, .35f) :
                    contour ? new Color(1, 1, 1, .8f) : ChartAidSymbols.Ink);
                displayLineMaterials.Add(material);
                lines.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            foreach (ChartFeature f in Data.features) {
                ChartCulturalKind culturalPoint = ChartCultural.FromEnc(f.kind, f.attributes);
                if (culturalPoint != ChartCulturalKind.None && !ChartCultural.IsLine(culturalPoint)) {
                    culturalLayer.AddPoint(culturalPoint, f.x, f.z);
                }
            }
            culturalLayer.Build();
            // Every feature goes to the hazard layer at height 5, with a flag showing whether its
            // geometry is a point.
            foreach (ChartFeature f in Data.features) {
                hazardLayer.Add(featuresRoot, f.kind, new Vector3(f.x, 5, f.z), f.attributes,
                    f.depth, f.hasDepth, (f.geometryWkt ?? "").StartsWith("POINT"));
            }
            hazardLayer.Build();
            // Point beacons/buoys, lights and landmarks are kind-coded S-52/S-101 symbols.
            GameObject pointAids = new GameObject("S-57 buoyage icons");
            pointAids.transform.SetParent(featuresRoot.transform, false);
            ChartAidLayer chartAids = pointAids.AddComponent<ChartAidLayer>();
            foreach (ChartFeature f in Data.features) {
                if ((f.geometryWkt ?? "").StartsWith("POINT")) {
                    chartAids.Add(f.kind, f.name, f.attributes, new Vector3(f.x, 5, f.z));
                }
            }
            chartAids.Build();
            foreach (ChartFeature f in Data.features) {
                // Soundings are placed under featuresRoot, so the marker toggle hides them. Other
                // notation stays under chartRoot. Features with a depth sit .3 above the scaled
                // depth, and the rest sit at .6.
                notationPresentation.AddFeature(f.kind == "SOUNDG" ? featuresRoot : chartRoot, f.kind,
                    new Vector3(f.x, f.hasDepth ? -f.depth * depthScale + .3f : .6f, f.z), f.depth, f.hasDepth,
                    f.attributes);
            }
            notationPresentation.Build();
            // A single highlight line is reused for every hover. It uses its own material with
            // render queue 3200.
            hoverHighlight = NewLine("Hovered chart object", Color.yellow, 3);
            hoverHighlight.sharedMaterial = highlightMaterial;
            hoverHighlight.gameObject.SetActive(false);
            contoursRoot.SetActive(showContours);
            featuresRoot.SetActive(showFeatures);
            restrictionRoot.SetActive(showRestrictions);
        }
        /// <summary>
        /// Destroys the seabed and film meshes and the film materials made by RebuildDisplay, so a
        /// rebuild starts from empty lists.
        /// </summary>
        void ClearDisplayAssets() {
            foreach (Mesh mesh in displayMeshes) { Destroy(mesh); }
            displayMeshes.Clear();
            foreach (Material material in filmMaterials) { Destroy(material); }
            filmMaterials.Clear();
        }
        /// <summary>
        /// Materials and meshes created at runtime are not freed along with GameObjects, so every
        /// one made here is destroyed explicitly. Null checks cover a Start that returned early
        /// after a scene redirect.
        /// </summary>
        void OnDestroy() {
            menu.Dispose();
            ClearChartLines();
            ClearDisplayAssets();
            foreach (Material material in new[] {
                surface, overlay, contourOverlay, transparentSurface, highlightMaterial, featureMaterial
            }) {
                if (material != null) {
                    Destroy(material);
                }
            }
        }
        GameObject chartRoot, featuresRoot, contoursRoot, restrictionRoot;
        GameObject depthFilmsRoot;
        MeshFilter seabed; float[] filmDepths;
        Material surface, overlay, contourOverlay, transparentSurface;
        Material highlightMaterial, featureMaterial;
        /// <summary>
        /// Regenerates the seabed surface and the translucent depth films from Data with the
        /// current smoothing and depth scale, and pushes the new surface to the annotation and
        /// cultural layers. seabed must already exist.
        /// </summary>
        void RebuildDisplay() {
            ClearDisplayAssets();
            ChartDepthStyle.ApplyPalette(surface, chartColours, depthFade, depthScale);
            ChartDepthStyle.ApplyPalette(transparentSurface, chartColours, depthFade, depthScale);
            if (depthFilmsRoot != null) { depthFilmsRoot.SetActive(false); Destroy(depthFilmsRoot); }
            SeabedDisplay.Surface bottom = SeabedDisplay.Prepare(Data, softenBottom);
            displayedBottom = bottom;
            ChartAnnotationSurface.SetBottom(bottom, depthScale);
            if (culturalLayer != null) { culturalLayer.SetSeabed(bottom, depthScale); }
            seabed.sharedMesh = SeabedDisplay.Bottom(bottom, depthScale);
            displayMeshes.Add(seabed.sharedMesh);
            depthFilmsRoot = new GameObject("NOAA translucent depth films");
            depthFilmsRoot.transform.SetParent(chartRoot.transform, false);
            // Films are made only for contour depths between 0 and the largest sample height, plus
            // a film at 0, with no repeats and in ascending order. Contours at 0, 5 and 10 with a
            // maximum of 8 give films at 0 and 5.
            float maximum = bottom.Samples.Max(v => v.y);
            filmDepths = Data.paths.Where(p => p.kind == "DEPCNT" && p.depth > 0 && p.depth < maximum)
                .Select(p => p.depth).Concat(new float[] { 0 }).Distinct().OrderBy(d => d).ToArray();
            for (int i = 0; i < filmDepths.Length; i++) {
                Mesh cap = SeabedDisplay.Film(bottom, filmDepths[i], depthScale);
                displayMeshes.Add(cap);
                GameObject film = new GameObject("Depth film " + filmDepths[i].ToString("G") + " m");
                film.transform.SetParent(depthFilmsRoot.transform, false);
                film.AddComponent<MeshFilter>().sharedMesh = cap;
                Material material = new Material(DepthFilmShader != null ? DepthFilmShader :
                    Shader.Find("UXV30fleet/Depth film"));
                // Deeper films get lower render queues and are drawn first. With three films the
                // queues are 3003, 3002 and 3001, so the 0 m film is drawn last.
                material.renderQueue = 3000 + filmDepths.Length - i;
                film.AddComponent<MeshRenderer>().sharedMaterial = material;
                filmMaterials.Add(material);
            }
            UpdateFilmAppearance();
            hoverDirty = true;
        }
        /// <summary>
        /// The first film, at 0 m, gets a pale colour at 60 % of the opacity, and the deeper films
        /// blend from a teal to a near-black by their position t. With three films at opacity .09,
        /// the alphas are .054, .09 and .09, and t is .5 for the middle film.
        /// </summary>
        void UpdateFilmAppearance() {
            for (int i = 0; i < filmMaterials.Count; i++) {
                float t = filmMaterials.Count < 2 ? 0 : (float)i / (filmMaterials.Count - 1);
                Color color = i == 0 ? new Color(.65f, .9f, .95f) :
                    Color.Lerp(new Color(.1f, .35f, .45f), new Color(.015f, .04f, .09f), t);
                color.a = i == 0 ? filmOpacity * .6f : filmOpacity;
                filmMaterials[i].color = color;
            }
            depthFilmsRoot.SetActive(showDepthFilms);
        }
        /// <summary>
        /// Only a change in smoothing alters the geometry and needs a full rebuild. Opacity is
        /// clamped to 0–.25, and otherwise only the colours and visibility change.
        /// </summary>
        public void SetVisualization(bool smooth, bool films, float opacity) {
            bool geometry = smooth != softenBottom;
            softenBottom = smooth;
            showDepthFilms = films;
            filmOpacity = Mathf.Clamp(opacity, 0, .25f);
            if (geometry) { RebuildDisplay(); }
            else { UpdateFilmAppearance(); }
        }
        public void SetBottomOpaque(bool opaque) {
            BottomOpaque = opaque;
            seabed.GetComponent<MeshRenderer>().sharedMaterial = opaque ? surface : transparentSurface;
        }
        void ClearHover() {
            hovered = new ChartHoverIndex.Hit { Feature = -1, Path = -1 };
            HoverText = "";
            hoverQueried = false;
            if (hoverHighlight != null) { hoverHighlight.gameObject.SetActive(false); }
        }
        /// <summary>
        /// Picks the chart object under a screen position, updates HoverText and the highlight, and
        /// reports whether a feature was hit. The screen-space index is rebuilt only when
        /// hoverDirty is set or the view matrix or viewport has changed. A repeated query at the
        /// same mouse position returns the cached result.
        /// </summary>
        public bool InspectAt(Vector2 position) {
            if (MapMouseNavigation.OverPanel(position, SettingsPanel, Screen.height) ||
                MapMouseNavigation.OverPanel(position, MapCompass.Bounds, Screen.height)) {
                ClearHover();
                return false;
            }
            Matrix4x4 view = cameraView.projectionMatrix * cameraView.worldToCameraMatrix;
            bool rebuild = hoverDirty || !view.Equals(hoverView) || cameraView.pixelRect != hoverViewport;
            if (!rebuild && hoverQueried && position == hoverMouse) { return hovered.Feature >= 0; }
            if (rebuild) {
                // Point features are indexed at their annotation-surface position, while cultural
                // point symbols use the layer's display position, so picking matches where each
                // object is drawn.
                hoverIndex.Rebuild(cameraView, Data, chartLines, showFeatures, f => {
                    ChartCulturalKind cultural = ChartCultural.FromEnc(f.kind, f.attributes);
                    return cultural == ChartCulturalKind.None || ChartCultural.IsLine(cultural) ?
                        ChartAnnotationSurface.Place(new Vector3(f.x, 5, f.z)) :
                        culturalLayer.DisplayPosition(cultural, f.x, f.z);
                });
                hoverView = view; hoverViewport = cameraView.pixelRect; hoverDirty = false;
            }
            ChartHoverIndex.Hit hit;
            // Misses and feature indices outside the feature array both clear the hover, but the
            // query is still cached so the same position is not searched again.
            if (!hoverIndex.Find(position, out hit) || hit.Feature < 0 || hit.Feature >= Data.features.Length) {
                ClearHover(); hoverMouse = position; hoverQueried = true; return false;
            }
            // The path points are copied into the highlight only when the hit changes, while the
            // width is recomputed on every call.
            bool newHit = hovered.Feature != hit.Feature || hovered.Path != hit.Path;
            hovered = hit; hoverMouse = position; hoverQueried = true;
            ChartFeature f = Data.features[hit.Feature];
            ChartHazard hazard = ChartHazards.Describe(f.kind, f.attributes, f.depth, f.hasDepth,
                (f.geometryWkt ?? "").StartsWith("POINT"));
            string role = f.kind == "DEPCNT" ? "SYVYYSKÄYRÄ" : f.kind == "SOUNDG" ? "SYVYYSPISTE" :
                f.kind == "UWTROC" ? "KIVI" : f.kind == "WRECKS" ? "HYLKY" : f.kind == "OBSTRN" ? "ESTE" :
                f.kind == "COALNE" ? "RANTAVIIVA" : f.kind == "LNDARE" ? "MAA-ALUEEN RAJA" :
                f.kind == "RESARE" ? "RAJOITUSALUE" : f.kind == "SLCONS" ? "RANTARAKENNE" : f.kind;
            ChartCulturalKind culturalKind = ChartCultural.FromEnc(f.kind, f.attributes);
            string culturalRole = ChartCultural.Description(culturalKind);
            bool showDepth = hazard != null ? hazard.HasDepth : f.hasDepth;
            // The label prefers the cultural description, then the hazard description, then the
            // kind-to-role mapping. Depths are printed with up to three decimals, and drying
            // hazards show the absolute value.
            HoverText = (culturalRole.Length > 0 ? culturalRole : hazard?.Description ?? role) +
                       (showDepth ? " • " + hazard?.DepthPrefix + (hazard != null && hazard.Drying ? Mathf.Abs(f.depth) : f.depth).ToString("0.###") + " m"
                        : "") +
                       "\n" + f.name +
                       (showDepth ? hazard != null && hazard.Drying ?
                        "\nKuivumiskorkeus lähteen karttatasosta" : "\nSyvyys lähteen karttatasosta" :
                        "") + "\nNapsauta: kohteen kaikki tiedot";
            // Coastline hovers always get a fixed label at 0 m, which replaces the text built
            // above.
            if (f.kind == "COALNE") { HoverText = "RANTAVIIVA • 0 m\n" + f.name + "\nNäyttömallin nollataso\nNapsauta: kohteen kaikki tiedot"; }
            hoverHighlight.gameObject.SetActive(true);
            if (hit.Path >= 0) {
                LineRenderer path = chartLines[hit.Path];
                if (newHit) {
                    Vector3[] points = new Vector3[path.positionCount];
                    path.GetPositions(points);
                    hoverHighlight.loop = false;
                    hoverHighlight.positionCount = points.Length;
                    hoverHighlight.SetPositions(points);
                }
                // The highlight is 1.8 times the path's current width, which UpdateChartLineWidths
                // resets every frame.
                hoverHighlight.endWidth = hoverHighlight.startWidth = path.startWidth * 1.8f;
            } else {
                Vector3 point = new Vector3(f.x, 5, f.z);
                float meters = ChartHoverIndex.MetresPerPixel(cameraView, cameraView.WorldToScreenPoint(point).z);
                // Give point soundings/obstructions real ground instead of an invisible 3 px ring.
                float radius = Mathf.Max(f.kind == "SOUNDG" ? 6 : 15, meters * 10);
                hoverHighlight.loop = true; hoverHighlight.positionCount = 32;
                // The 32-point ring is built from the camera's right and up vectors, so it always
                // faces the camera.
                for (int i = 0; i < 32; i++) {
                    float a = i * Mathf.PI * 2 / 32;
                    hoverHighlight.SetPosition(i, point + radius * (cameraView.transform.right * Mathf.Cos(a) +
                        cameraView.transform.up * Mathf.Sin(a)));
                }
                hoverHighlight.endWidth = hoverHighlight.startWidth = meters * 2;
            }
            return true;
        }
        /// <summary>
        /// Keeps chart lines about 1.5 px wide on screen by scaling metres per pixel at each line's
        /// centre, with a minimum of 3 m for contours and 6 m for other lines. It relies on
        /// chartLines[i] matching Data.paths[i].
        /// </summary>
        void UpdateChartLineWidths() {
            for (int i = 0; i < chartLines.Count; i++) {
                LineRenderer line = chartLines[i];
                float depth = cameraView.WorldToScreenPoint(line.bounds.center).z;
                float width = Mathf.Max(Data.paths[i].kind == "DEPCNT" ? 3 : 6,
                    ChartHoverIndex.MetresPerPixel(cameraView, depth) * 1.5f);
                line.startWidth = line.endWidth = width;
            }
        }
        /// <summary>
        /// A change in visibility alters what the hover index may hit, so the index is marked dirty
        /// and the current hover is dropped.
        /// </summary>
        public void SetChartVisibility(bool markers, bool contours, bool restrictions) {
            showFeatures = markers; showContours = contours; showRestrictions = restrictions;
            featuresRoot.SetActive(markers); contoursRoot.SetActive(contours); restrictionRoot.SetActive(restrictions);
            hoverDirty = true; ClearHover();
        }
        /// <summary>
        /// Per-frame order: menu key, rig follow, mouse navigation, camera placement and line
        /// widths, then hover against the updated view, then the boat simulation.
        /// </summary>
        void Update() {
            if (Data == null) { return; }
            if (Input.GetKeyDown(KeyCode.Tab)) { menu.Toggle(); }
            MapMouseNavigation.Pointer pointer = MapMouseNavigation.ReadPointer();
            if (!pointer.PanHeld) {
                var rig = cameraView.GetComponent<MapViewportRig>();
                // While the pan button is not held, a rig that is following a target overrides the
                // pan offset.
                if (rig != null && rig.TryPrimaryFollow(out Vector3 center)) { mouseNavigation.SetOffset(center - MapCenter); }
            }
            mouseNavigation.Apply(cameraView, MapCenter + mouseNavigation.Offset, pointer,
                MapMouseNavigation.OverPanel(pointer.Position, SettingsPanel, Screen.height) ||
                MapMouseNavigation.OverPanel(pointer.Position, NavigationReadout.Bounds, Screen.height) ||
                MapMouseNavigation.OverPanel(pointer.Position, MapCompass.Bounds, Screen.height),
                ref yaw, ref pitch, ref zoom, SurfaceCamera.Clearance / (float)(Mathf.Max(Data.width, Data.height) * Data.cellSize),
                SurfaceCamera.MaximumDistance / (float)(Mathf.Max(Data.width, Data.height) * Data.cellSize), 89f);
            UpdateCamera();
            UpdateChartLineWidths();
            if (pointer.Focused && !pointer.PanHeld && !pointer.OrbitHeld) {
                InspectAt(pointer.Position);
                // A click on a hovered object selects it in the feature list, switches the kind
                // filter to its kind and clears the query, so the object appears in the list.
                if (hovered.Feature >= 0 && Input.GetMouseButtonDown(0)) { selectedFeature = hovered.Feature; kind = Data.features[selectedFeature].kind; query = ""; }
            } else { ClearHover(); }
            foreach (Boat b in boats) {
                // Speed and course are reset every frame, so the readout shows them only for a
                // frame in which the boat moved.
                b.sog = 0; b.course = double.NaN;
                if (b.next < b.route.Count) {
                    Point nextPoint = b.route[b.next];
                    if (b.position.Distance(nextPoint) > .001) {
                        b.heading = Bearing(b.position, nextPoint);
                        // The marker yaw uses atan2(dx, dz), the angle from +Z toward +X in
                        // degrees, while heading is the geodesic bearing.
                        b.model.rotation = Quaternion.Euler(0, (float)(Math.Atan2(nextPoint.X - b.position.X,
                                                                               nextPoint.Z - b.position.Z) * 180 / Math.PI), 0);
                    }
                }
                if (running && b.next < b.route.Count) {
                    Point waypoint = b.route[b.next];
                    double distance = b.position.Distance(waypoint);
                    // The frame time is capped at .1 s to avoid long jumps after a stall. At 10
                    // m/s with a 0.02 s frame the step is .2 m, and if only .15 m remain the step
                    // is .15, which reaches the waypoint and advances next.
                    double step = Math.Min(distance, speed * Math.Min(Time.deltaTime, .1f));
                    Point proposal = distance < .001 ? waypoint : new Point(b.position.X + (waypoint.X - b.position.X) * step / distance,
                        b.position.Z + (waypoint.Z - b.position.Z) * step / distance);
                    // A move is refused when the grid forbids the segment for this vessel, or when
                    // another boat would be closer than the two footprint radii plus 3 m. A
                    // blocked boat keeps its position and tries again next frame.
                    bool blocked = !Grid.CanTraverse(b.position, proposal, b.vessel, 0, .3) || boats.Any(other =>
                        other != b && other.position.Distance(proposal) < b.vessel.FootprintRadius + other.vessel.FootprintRadius + 3);
                    if (!blocked) {
                        if (step > .001 && Time.deltaTime > 0) {
                            b.course = Bearing(b.position, proposal);
                            // Speed over ground is the step in m/s divided by .514444, giving
                            // knots.
                            b.sog = step / Time.deltaTime / .514444;
                        }
                        b.position = proposal;
                        if (step >= distance) { b.next++; }
                    } else { status = "Simulaatio pysähtyi: este tai toinen vene."; }
                }
                b.model.position = World(b.position);
                float meters = ChartHoverIndex.MetresPerPixel(cameraView, cameraView.WorldToScreenPoint(b.model.position).z);
                // Route widths also scale with metres per pixel, so the selected route stays about
                // 2.5 px wide and the others about 1.3 px.
                b.line.startWidth = b.line.endWidth = meters * (b == boats[selectedBoat] ? 2.5f : 1.3f);
                b.line.startColor = b.line.endColor = b == boats[selectedBoat] ? new Color(.05f, .7f, .9f) :
                                                    new Color(.45f, .55f, .6f, .65f);
            }
        }
        /// <summary>
        /// The centre is at half the grid extent. For example, 400 cells of 25 m give x = 5000.
        /// </summary>
        Vector3 MapCenter { get { return new Vector3((float)(Data.width * Data.cellSize / 2.0), 0, (float)(Data.height * Data.cellSize / 2.0)); } }
        /// <summary>
        /// Places the camera at zoom × chart extent from the panned centre. The last argument is
        /// true only while the rig is not following a target.
        /// </summary>
        void UpdateCamera() {
            float extent = (float)(Mathf.Max(Data.width, Data.height) * Data.cellSize);
            Vector3 target = MapCenter + mouseNavigation.Offset;
            SurfaceCamera.Place(cameraView, target, extent * zoom, pitch, yaw,
                cameraView.GetComponent<MapViewportRig>()?.TryPrimaryFollow(out _) != true);
        }

        /// <summary>
        /// Works out the zoom back from a requested distance, so that UpdateCamera's extent × zoom
        /// equals that distance.
        /// </summary>
        public void FocusMap(Vector3 target, float distance) {
            mouseNavigation.SetOffset(target - MapCenter);
            zoom = distance / (float)(Mathf.Max(Data.width, Data.height) * Data.cellSize);
            UpdateCamera();
        }
        /// <summary>
        /// The menu skin is swapped in only for this frame's drawing, and the finally block
        /// restores the previous skin even if DrawGUI throws.
        /// </summary>
        void OnGUI() {
            GUISkin originalSkin = GUI.skin;
            try {
                GUI.skin = menu.Skin;
                DrawGUI();
            } finally { GUI.skin = originalSkin; }
        }

        void DrawGUI() {
            // The readout appears only when the AIS layer exists and has no vessel selected (MMSI
            // 0). With Ais null, the comparison is false.
            if (Data != null && boats.Count > 0 && Ais?.SelectedMmsi == 0) {
                Boat boat = boats[selectedBoat];
                NavigationReadout.Draw(boat.vessel.Id, "SIMULAATIO", boat.heading, boat.sog, boat.course,
                    "", running ? "Reittiä ajetaan" : "Pysäytetty • COG puuttuu");
            }
            if (Data == null) { return; }
            MapCompass.Draw(cameraView);
            // When the menu header reports that the menu is closed, the panel body is skipped and
            // only the readout, compass and tooltip-free view remain.
            if (!menu.DrawHeader()) { return; }

            GUILayout.BeginArea(menu.ContentBounds); scroll = GUILayout.BeginScrollView(scroll); GUILayout.Label("SELRONOR • ALASKA / 3D");
            if (GUILayout.Button("Maailmankartta")) { cameraView.GetComponent<RegionalWorldLink>()?.OpenWorld(); }
            cameraView.GetComponent<MapViewportRig>()?.DrawPanel();
            GUILayout.Label(Data.title + "\n" + Data.cell + " • painos " + Data.edition + " / päivitys " + Data.update);
            GUILayout.Label("Alaska, USA • oikea kartta / simuloidut veneet");
            if (GUILayout.Button("Suomenlahti • maksuton AIS-näkymä")) { SceneManager.LoadScene("AisGulf"); }
            if (GUILayout.Button("Kotka • MML 2 m + Digiroad / 3D")) { SceneManager.LoadScene("Kotka3D"); }
            if (Ais != null) { Ais.DrawPanel(); GUILayout.Label("Suomen AIS-lähde ei kata Alaskan testikarttaa."); }
            for (int i=0;i<cells.Length;i++) if (GUILayout.Button((i==chartIndex?"▶ ":"")+cells[i])) LoadChart(i);
            GUILayout.Label("Pohja: luotausten ja syvyyskäyrien näyttömalli.");
            GUILayout.Label("Reitit ovat simulaatiota. Rajoitusalueita ei tulkita automaattisesti.\nVedenkorkeus: 0 suhteessa karttatasoon; ei havaintopalvelua.");
            GUILayout.Label("Syvyyden vertaustasokoodi: " + Data.soundingDatum + " (S-57 DSPM_SDAT)");
            GUILayout.Label("Rasteri " + Data.width + " × " + Data.height + " / " + Data.cellSize.ToString("F0") + " m");
            GUILayout.Label("Korkeuden / syvyyden näyttökerroin " + depthScale.ToString("F1") + "×");
            // The slider changes only the pending value. The button applies it by reloading the
            // whole chart.
            pendingDepthScale = GUILayout.HorizontalSlider(pendingDepthScale, 1, 15);
            if (GUILayout.Button("Päivitä syvyyden näyttö (" + pendingDepthScale.ToString("F1") + "×)")) {
                depthScale = pendingDepthScale; LoadChart(chartIndex);
            }
            bool smoothBottom = GUILayout.Toggle(softenBottom, "Pehmennä pohjan muodot");
            bool colours = GUILayout.Toggle(chartColours, "Merikarttavärit: 0–6 / 6–10 / yli 10 m");
            bool fade = GUILayout.Toggle(depthFade, "Pohjan syvyysliukuväri (muussa värityksessä)");
            // Switching on chart colours also switches off the depth films. Palette changes only
            // update materials and film colours, without rebuilding meshes.
            if (colours != chartColours || fade != depthFade) {
                chartColours = colours;
                depthFade = fade;
                if (colours) { showDepthFilms = false; }
                ChartDepthStyle.ApplyPalette(surface, colours, fade, depthScale);
                ChartDepthStyle.ApplyPalette(transparentSurface, colours, fade, depthScale);
                UpdateFilmAppearance();
            }
            if (GUILayout.Button(BottomOpaque ? "Pohja: läpinäkymätön • vaihda läpikuultavaksi" :
                "Pohja: läpikuultava • vaihda läpinäkymättömäksi")) { SetBottomOpaque(!BottomOpaque); }
            bool films = GUILayout.Toggle(showDepthFilms, "Läpikuultavat syvyyskerrokset");
            GUILayout.Label("Kalvojen voimakkuus " + (filmOpacity * 100).ToString("F0") + " %");
            float nextOpacity = GUILayout.HorizontalSlider(filmOpacity, 0, .25f);
            // Any change to smoothing, films or opacity goes through SetVisualization, which
            // decides whether a mesh rebuild is needed.
            if (smoothBottom != softenBottom || films != showDepthFilms || nextOpacity != filmOpacity) {
                SetVisualization(smoothBottom, films, nextOpacity);
            }
            GUILayout.Label("Kerrostasot: " + string.Join(" / ", filmDepths.Select(d => d.ToString("G")).ToArray()) + " m");
            if (Land != null && Land.Loaded) {
                showLand = GUILayout.Toggle(showLand, "Maanpinta ja maanpeiteluokat");
                showShoreObjects = GUILayout.Toggle(showShoreObjects, "Rakennukset, tiet ja kiitotiet");
                showVegetation = GUILayout.Toggle(showVegetation, "Puusto ja kasvillisuus • lisää piirrettävää");
                Land.SetVisibility(showLand, showShoreObjects, showVegetation);
                GUILayout.Label("Maa: " + string.Join(" · ", Land.Data.landCoverClasses.Select(c => c.label).ToArray()));
                GUILayout.Label("Rakennusjalanjälkiä " + Land.Data.buildingCount + " • korkeudet osin arvioita");
                GUILayout.Label("Kasvustolaikkuja " + Land.VegetationPatchCount + " • " + Land.VegetationSummary);
                GUILayout.Label("Copernicus 30 m / WorldCover 2021 10 m\nKasvillisuusluokat eivät paikanna yksittäisiä puita.");
            }
            bool newShowContours = GUILayout.Toggle(showContours, "Alkuperäiset syvyyskäyrät");
            // Each visibility toggle marks the hover index dirty only when its value actually
            // changes, but it reapplies SetActive every frame.
            if (newShowContours != showContours) { hoverDirty = true; }
            showContours = newShowContours;
            contoursRoot.SetActive(showContours);
            bool newShowFeatures = GUILayout.Toggle(showFeatures, "Syvyyspisteet ja vaarakohteet");
            if (newShowFeatures != showFeatures) { hoverDirty = true; }
            showFeatures = newShowFeatures;
            featuresRoot.SetActive(showFeatures);
            bool newShowRestrictions = GUILayout.Toggle(showRestrictions, "Rajoitusalueiden rajat");
            if (newShowRestrictions != showRestrictions) { hoverDirty = true; }
            showRestrictions = newShowRestrictions;
            restrictionRoot.SetActive(showRestrictions);
            GUILayout.Label("Kamera: suunta / kallistus / etäisyys");
            yaw = GUILayout.HorizontalSlider(yaw, -180, 180);
            pitch = GUILayout.HorizontalSlider(pitch, 15, 89);
            zoom = GUILayout.HorizontalSlider(zoom, .025f, 3);
            GUILayout.Label("Keskinäppäin + raahaus: siirrä • Rulla: zoom\nOikea painike tai Alt + vasen: pyöritä");
            // Resets the pan offset and the yaw, pitch and zoom to their starting values of -25,
            // 60 and 1.1.
            if (GUILayout.Button("Palauta karttanäkymä")) { mouseNavigation.Reset(); yaw = -25; pitch = 60; zoom = 1.1f; UpdateCamera(); }
            GUILayout.Space(8);
            RouteOverlay.Visible = GUILayout.Toggle(RouteOverlay.Visible, "Reittipisteiden numerot ja suuntimanuolet");
            distancePresentation.DrawPanel();
            for (int i=0;i<boats.Count;i++) if (GUILayout.Button((i==selectedBoat?"▶ ":"")+boats[i].vessel.Id+" | "+boats[i].route.Count+" reittipistettä")) SelectBoat(i);
            Boat b = boats[selectedBoat]; GUILayout.Label("Vene " + b.vessel.Length + " × " + b.vessel.Beam + " m / syväys " + b.vessel.Draft + " m");
            GUILayout.Label("Venemerkit 8× rungon mitat, reitinhaussa todelliset mitat.");
            if (OpenCpnGeodesy.IsAvailable) {
                var frame = new LocalGeodesicFrame(new GeoPosition(Data.originLat, Data.originLon));
                GeoPosition p = frame.ToGeographic(new Point(b.position.X - Data.shiftX, b.position.Z - Data.shiftZ));
                GUILayout.Label("OpenCPN WGS84: " + p.Latitude.ToString("F6") + " / " + p.Longitude.ToString("F6"));
            }
            GUILayout.Label("Määränpää E " + targetX.ToString("F0") + " / N " + targetZ.ToString("F0") + " m");
            // The destination sliders are limited to the grid extent in metres.
            targetX = GUILayout.HorizontalSlider(targetX,0,(float)(Grid.Width*Grid.CellSize));
            targetZ = GUILayout.HorizontalSlider(targetZ,0,(float)(Grid.Height*Grid.CellSize));
            // Planning stops the simulation first, then plans from the boat's current position to
            // the slider goal.
            if (GUILayout.Button("Suunnittele simulaatioreitti")) {
                running=false;
                b.goal=new Point(targetX,targetZ);
                Plan(b);
            }
            if (GUILayout.Button(running?"Pysäytä simulaatio":"Aja simulaatioreittejä")) running=!running;
            speed = GUILayout.HorizontalSlider(speed,1,30);
            GUILayout.Label("Simulaation nopeus " + speed.ToString("F1") + " m/s");
            GUILayout.Label(status);
            GUILayout.Space(8);
            GUILayout.Label("KARTTAKOHTEEN TIEDOT • " + Data.features.Length + " kohdetta");
            query=GUILayout.TextField(query);
            // IndexOf returns -1 when kind is not in kinds. The grid then has no selection, and
            // kind changes only once a valid cell is chosen.
            int selKind=Array.IndexOf(kinds,kind);selKind=GUILayout.SelectionGrid(selKind,kinds,4);if(selKind>=0)kind=kinds[selKind];
            // Features are matched by the selected kind and by a case-insensitive search over name
            // plus attributes. Each feature keeps its original index so a button can set
            // selectedFeature.
            var matches=Data.features.Select((f,i)=>new{f,i}).Where(v=>v.f.kind==kind&&(query.Length==0||(v.f.name+v.f.attributes).IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0)).ToArray();
            GUILayout.Label("Osumia " + matches.Length + "; luettelossa ensimmäiset 60. Rajaa haulla.");
            featureScroll=GUILayout.BeginScrollView(featureScroll,GUILayout.Height(130));
            foreach(var m in matches.Take(60)) if(GUILayout.Button(m.f.kind+" "+m.f.name))selectedFeature=m.i;
            GUILayout.EndScrollView();
            ChartFeature sf=Data.features[selectedFeature];GUILayout.Label(sf.kind+" • "+sf.name);GUILayout.TextArea(sf.attributes);GUILayout.Label("Geometria: "+sf.geometryWkt.Split('(')[0]);
            if (GUILayout.Button("Avaa keinotekoinen harjoitusalue")) { SceneManager.LoadScene("Selronor"); }
            GUILayout.Label("Provided by NOAA Office of Coast Survey\nEi fyysistä veneohjausta. AIS-verkkohaku käytössä.");
            if (Land != null && Land.Loaded) { GUILayout.Label(Land.Data.attribution); }
            GUILayout.EndScrollView();GUILayout.EndArea();
            if (HoverText.Length > 0) {
                Vector2 mouse = Input.mousePosition;
                // The tooltip sits 18 px right of and below the cursor and is clamped to the
                // screen. Mouse y counts from the bottom while GUI y counts from the top, hence
                // Screen.height - mouse.y.
                MapTooltip.Draw(new Rect(Mathf.Clamp(mouse.x + 18, 0, Mathf.Max(0, Screen.width - 340)),
                    Mathf.Clamp(Screen.height - mouse.y + 18, 0, Mathf.Max(0, Screen.height - 125)), 340, 125), HoverText, -100);
            }
        }
        /// <summary>
        /// Static, so the launch-switch redirect in Start happens only once per process.
        /// </summary>
        static bool aisLaunchConsumed;
        Camera cameraView;
        MapDistancePresentation distancePresentation;
        /// <summary>
        /// hoverView, hoverViewport and hoverMouse cache the state from the last hover query.
        /// InspectAt compares against them to decide whether to rebuild the index or reuse the last
        /// hit.
        /// </summary>
        Matrix4x4 hoverView;
        Rect hoverViewport;
        Vector2 hoverMouse;
        bool hoverQueried;
        LineRenderer hoverHighlight;
        ChartCulturalLayer culturalLayer;
        SeabedDisplay.Surface displayedBottom;
        int chartIndex, selectedBoat, selectedFeature;
        string[] kinds; Vector2 scroll, featureScroll;
        float targetX, targetZ;
        bool running;
        /// <summary>
        /// Per-boat simulation state: next is the index of the waypoint being steered to, and
        /// position moves toward it. sog is in knots, and heading and course are bearings that stay
        /// NaN until known.
        /// </summary>
        sealed class Boat { public VesselProfile vessel; public Transform model; public LineRenderer line; public Point position,goal; public List<Point> route; public int next;
                            public double sog, heading=double.NaN, course=double.NaN; }
    }
}

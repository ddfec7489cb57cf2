/*
 * Builds and runs the map navigation scene in one of two modes, picked by UseKotkaTerrain. The
 * local terrain mode loads land, topography, water, AIS, waterways and marine chart layers in
 * weighted stages, and the regional mode draws a coastline and lat/lon grid with an AIS layer.
 * Start drives Initialize as a flattened coroutine stack, so an exception in any stage stops
 * startup and leaves its message on the loading display. Once InterfaceReady is set, Update turns
 * mouse input into yaw, pitch, zoom and a pan offset, and UpdateCamera places the camera from
 * those values. OnGUI draws the tabbed menu, whose pages call into the components created during
 * startup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selronor.Demo
{
    public sealed class AisGulfDemo : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Shader OverlayShader;
        public UnityEngine.Shader WaterwaySymbolShader;
        public UnityEngine.Shader SeabedShader;
        public System.Boolean UseKotkaTerrain;
        /// <summary>
        /// Projection origin for World; the terrain mode replaces it with the origin from its info
        /// file, and every later World call uses the new value.
        /// </summary>
        Selronor.Core.GeoPosition origin = new Selronor.Core.GeoPosition(60.0, 26.3);
        UnityEngine.Camera view;
        MapDistancePresentation distancePresentation;
        FleetSharing fleetSharing;
        NavigationReceiver gps;
        ChartLibrary chartLibrary;
        VoyageController voyage;
        readonly MapMouseNavigation mouse = new MapMouseNavigation();
        UnityEngine.Material lineMaterial;
        readonly List<UnityEngine.LineRenderer> lines = new List<UnityEngine.LineRenderer>();
        readonly List<Tuple<String, UnityEngine.Vector3>> labels = new List<Tuple<String, UnityEngine.Vector3>>();
        readonly MapSettingsMenu menu = new MapSettingsMenu { NavigationLayout = true };
        NavigationMenuPage drawnMenuPage;
        Int32 drawnSettingsCategory = -1;
        UnityEngine.GUIStyle metricStyle;
        /// <summary>
        /// Camera state shared by Update, FocusMap and the viewport rig: pitch and yaw in degrees,
        /// and zoom as a fraction of viewDistance, so the camera stands viewDistance * zoom from
        /// its target.
        /// </summary>
        Single yaw, pitch = 89f, zoom = 1f;
        UnityEngine.Vector2 scroll;
        Int32 selectedMmsi;
        String query = "";
        LandChartData encComplement;
        /// <summary>
        /// Defaults suit the regional overview; the terrain mode resets the centre to zero and
        /// derives the distance from the terrain extent.
        /// </summary>
        UnityEngine.Vector3 viewCenter = new UnityEngine.Vector3(-25000f, 0f, 0f);
        Single viewDistance = 420000f;
        UnityEngine.Mesh referenceMesh;
        UnityEngine.Material referenceMaterial;
        UnityEngine.GameObject referencePlane, encWaterPlane, expandedWater;
        Boolean showLand = true, showRoads = true, showVegetation;
        String roadQuery = "", roadDetails = "";
        Boolean choosingObserver;
        String observerHint = "";

        /// <summary>Land environment package with high-accuracy terrain and Digiroad routes.</summary>
        public LandEnvironment Land { get; private set; }
        public KotkaInfo LocalInfo { get; private set; }
        public AisTrafficLayer Ais { get; private set; }
        public WaterwayLayer Waterways { get; private set; }
        public TopographicLayer Topography { get; private set; }
        public MarineEncLayer Marine { get; private set; }
        public BoatObservation Observation { get; private set; }
        public MapSettingsMenu NavigationMenu { get { return menu; } }
        UnityEngine.Rect Panel { get { return menu.Bounds; } }
        public Boolean Ready { get; private set; }
        public Boolean InterfaceReady { get; private set; }
        public Double InterfaceSeconds { get; private set; }
        /// <summary>
        /// Stays at -1 until the first OnGUI call, which records the elapsed time and logs it once.
        /// </summary>
        public Double InterfaceDrawnSeconds { get; private set; } = -1d;
        /// <summary>
        /// Frame times in milliseconds, recorded between the interface becoming usable and full
        /// readiness and capped at 10000 entries by Update.
        /// </summary>
        readonly List<Single> startupFrames = new List<Single>();
        public Single LoadingPercent { get { return loader.Percent; } }
        readonly ShipLoadingDisplay loader = new ShipLoadingDisplay();
        String loading = "Valmistellaan navigointinäkymää", startupError;
        readonly System.Diagnostics.Stopwatch startup = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Sorts a copy and takes index min(Count - 1, floor(Count * 0.95)); with 100 frames that
        /// is index 95, and with 10 frames index 9, the largest value.
        /// </summary>
        public Single StartupFrameP95 { get { return startupFrames.Count > 0 ? startupFrames.OrderBy(v => v).ElementAt(UnityEngine.Mathf.Min(startupFrames.Count - 1, (Int32)(startupFrames.Count * .95f))) : 0f; } }
        public Single LongestStartupFrame { get { return startupFrames.Count > 0 ? startupFrames.Max() : 0f; } }

        /// <summary>
        /// One startup step: it shows the text on the loading display, logs the elapsed time, and
        /// then yields one frame so the text appears before heavier work starts.
        /// </summary>
        System.Collections.IEnumerator Stage(String text)
        {
            loading = text;
            UnityEngine.Debug.Log("SELRONOR_STARTUP " + startup.Elapsed.TotalSeconds.ToString("F1") + "s " + text);
            yield return null;
        }
        /// <summary>
        /// Runs Initialize as a stack of enumerators: nested enumerators are pushed and stepped
        /// here, and other yielded values pass to Unity. MoveNext runs inside try/catch because C#
        /// forbids yield return inside a try that has a catch.
        /// </summary>
        System.Collections.IEnumerator Start()
        {
            System.Collections.Generic.Stack<System.Collections.IEnumerator> work = new System.Collections.Generic.Stack<System.Collections.IEnumerator>();
            work.Push(Initialize());
            while (work.Count > 0)
            {
                Object current = null;
                Boolean hasNext;
                try
                {
                    hasNext = work.Peek().MoveNext();
                    if (hasNext) current = work.Peek().Current;
                }
                catch (System.Exception exception)
                {
                    // Stops all remaining stages; Ready stays false, so OnGUI keeps drawing the
                    // loader with this message.
                    startupError = exception.Message;
                    UnityEngine.Debug.LogException(exception);
                    yield break;
                }
                // A finished enumerator is disposed and popped, and the enumerator below it
                // resumes on the next pass without waiting a frame.
                if (!hasNext) { (work.Pop() as IDisposable)?.Dispose(); continue; }
                if (current is System.Collections.IEnumerator nested) work.Push(nested);
                else yield return current;
            }
        }
        /// <summary>
        /// Creates the child object inactive before adding the component, so Unity defers the
        /// component's Awake and OnEnable until the caller activates it after loading.
        /// </summary>
        T StagedLayer<T>(String name) where T : UnityEngine.Component
        {
            UnityEngine.GameObject gameObject = new UnityEngine.GameObject(name);
            gameObject.transform.SetParent(transform, false);
            gameObject.SetActive(false);
            return gameObject.AddComponent<T>();
        }
        System.Collections.IEnumerator Initialize()
        {
            menu.Activate();
            view = new UnityEngine.GameObject("AIS overview camera").AddComponent<UnityEngine.Camera>();
            view.clearFlags = UnityEngine.CameraClearFlags.Skybox;
            view.backgroundColor = new UnityEngine.Color(0.025f, 0.065f, 0.1f);
            view.nearClipPlane = 1f;
            view.farClipPlane = 2000000f;
            distancePresentation = view.gameObject.AddComponent<MapDistancePresentation>();
            MapViewportRig viewportRig = MapViewportRig.Attach(view);
            // The rig reads the centre as viewCenter plus the pan offset and the angles as (pitch,
            // yaw); a point it sets is turned back into an offset from viewCenter before the
            // camera is replaced.
            viewportRig.ConfigurePrimary(
                () => viewCenter + mouse.Offset,
                () => new UnityEngine.Vector2(pitch, yaw),
                (point, tilt, heading) => { mouse.SetOffset(point - viewCenter); pitch = tilt; yaw = heading; UpdateCamera(); });
            view.farClipPlane = 400000f;
            lineMaterial = new UnityEngine.Material(OverlayShader != null ? OverlayShader : UnityEngine.Shader.Find("Sprites/Default"));
            lineMaterial.renderQueue = 3100;
            // loader.Stage sets the percent range that the following stage reports into; the
            // ranges chain from 0 to 100 across the terrain branch.
            loader.Stage(0, 3);
            yield return Stage("Avataan navigointivalikko");
            if (UseKotkaTerrain)
            {
                LocalInfo = UnityEngine.JsonUtility.FromJson<KotkaInfo>(UnityEngine.Resources.Load<UnityEngine.TextAsset>("LandCharts/KotkaInfo").text);
                origin = new Selronor.Core.GeoPosition(LocalInfo.originLat, LocalInfo.originLon);
                MapOrientation.Attach(view, origin, 0, 0);
                fleetSharing = gameObject.AddComponent<FleetSharing>();
                fleetSharing.Initialize(view, origin, OverlayShader);
                viewCenter = UnityEngine.Vector3.zero;
                // A 36 km by 48 km extent gives 48000 * 1.3 = 62400 m; with zoom 0.12 set below,
                // the first camera distance is about 7.5 km.
                viewDistance = UnityEngine.Mathf.Max(LocalInfo.maxX - LocalInfo.minX, LocalInfo.maxZ - LocalInfo.minZ) * 1.3f;
                pitch = 55f; yaw = -25f; zoom = .12f;
                UnityEngine.Light sun = new UnityEngine.GameObject("Kotka sun").AddComponent<UnityEngine.Light>();
                sun.type = UnityEngine.LightType.Directional;
                sun.transform.rotation = UnityEngine.Quaternion.Euler(45, -35, 0);
                sun.intensity = .8f;
                UnityEngine.RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
                UnityEngine.RenderSettings.ambientLight = new UnityEngine.Color(0.35f, .4f, .45f);
                SpatialMapPresentation presentation = gameObject.AddComponent<SpatialMapPresentation>();
                presentation.Initialize(view);
                UpdateCamera();
                view.backgroundColor = new UnityEngine.Color(0.86f, 0.93f, 0.97f);
                gps = gameObject.AddComponent<NavigationReceiver>();
                // A GPS focus request keeps the current camera distance and tilt and only moves
                // the centre.
                gps.Initialize(view, origin, p => FocusMap(p, viewDistance * zoom, pitch));
                voyage = gameObject.AddComponent<VoyageController>();
                voyage.Initialize(this, view, gps, origin);
                gameObject.AddComponent<NavigationEnvironment>().Initialize(view, origin);
                gameObject.AddComponent<StreetLighting>().Initialize(origin);
                gameObject.AddComponent<NavigationPlaces>().Initialize(view, p => FocusMap(p, 1400f));
                // Set before the heavy loading so that Update starts handling input and frame
                // timing while the loader still covers the map.
                InterfaceReady = true;
                InterfaceSeconds = startup.Elapsed.TotalSeconds;
                UnityEngine.Debug.Log("SELRONOR_INTERFACE_READY " + InterfaceSeconds.ToString("F2") + "s");
                gameObject.AddComponent<NavigationOverview>().Initialize(view);
                gameObject.AddComponent<ZoomCalibration>();
                loader.Stage(3, 32);
                yield return Stage("Ladataan maastoa ja rakennuksia");
                LandEnvironment land = gameObject.AddComponent<LandEnvironment>();
                // Disabled while its async loading runs, and published to Land only once loading
                // ends, so code that checks Land for null sees it only when it is complete.
                land.enabled = false;
                yield return land.InitializeAsync("KOTKA", 3, SeabedShader, OverlayShader, presentation, loader.Report);
                land.enabled = true;
                Land = land;
                // The printed palette is on when the saved preference is 1 (the default) or the
                // command line holds the flag, and DrawLandPanel writes that same key.
                Land.SetPrintedPalette(UnityEngine.PlayerPrefs.GetInt("Selronor.N2000Style", 1) == 1 || System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "--uxv-paper-land"));
                loader.Stage(32, 48);
                yield return Stage("Ladataan maaston merkintöjä");
                TopographicLayer topography = StagedLayer<TopographicLayer>("TopographicLayer");
                yield return topography.InitializeAsync(view, Land, Panel, UnityEngine.Shader.Find("UXV30fleet/Depth film"));
                // Topography is shown as soon as it loads; waterways and marine stay inactive
                // until tile preparation ends.
                topography.gameObject.SetActive(true);
                Topography = topography;
                loader.Stage(48, 53);
                yield return Stage("Valmistellaan vesialueita");
                LandChartData waterData = null;
                // LoadLand delivers its result through the callback, and ReferencePlane reads the
                // vertices of that result directly.
                yield return StartupWork.LoadLand("LandCharts/KotkaWater", value => waterData = value);
                ReferencePlane(waterData);
                UpdateCamera();

                // Kept for SetEncWaterMode, which loads the same resource itself when this field
                // is still null.
                yield return StartupWork.LoadLand("MarineENC/WaterAboveENC", value => encComplement = value);
                Ais = gameObject.AddComponent<AisTrafficLayer>();
                // A 4000 km square in local metres covers far more than the terrain, unlike the
                // 600 km by 320 km area of the regional mode.
                Ais.Initialize(view, origin, new UnityEngine.Rect(-2000000, -2000000, 4000000, 4000000), Panel, OverlayShader, default(Double), default(Double));
                loader.Stage(53, 70);
                yield return Stage("Ladataan väyliä ja loistoja");
                WaterwayLayer waterways = StagedLayer<WaterwayLayer>("WaterwayLayer");
                yield return waterways.InitializeAsync(view, origin, Panel, OverlayShader, WaterwaySymbolShader, Land.Surface, presentation, loader.Report);
                Waterways = waterways;
                loader.Stage(70, 94);
                yield return Stage("Ladataan merikarttaa ja syvyyspintaa");
                MarineEncLayer marine = StagedLayer<MarineEncLayer>("MarineEncLayer");
                // SetEncWaterMode is passed as the callback that switches water planes; it depends
                // on the referenceMaterial that ReferencePlane made above.
                yield return marine.InitializeAsync(view, Land, Panel, SeabedShader, OverlayShader, SetEncWaterMode, loader.Report);
                Marine = marine;
                if (Marine.Loaded) Marine.SetBottomVisible(true);
                Observation = gameObject.AddComponent<BoatObservation>();
                Observation.Initialize(view, origin, Waterways.Data, presentation);
                if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "--uxv-river-view") >= 0)
                {
                    // Among the water surfaces of that kind that rise more than 1 m, it puts those
                    // that rise over 5 m first, then picks the one with the smallest squared
                    // distance from the origin; First throws if none match, which ends startup.
                    Selronor.Demo.WaterSurface segment = UnityEngine.JsonUtility.FromJson<Selronor.Demo.LandChartData>(UnityEngine.Resources.Load<UnityEngine.TextAsset>("LandCharts/KotkaWater").text)
                        .waterSurfaces.Where(s => s.kind == "virtavesialue" && s.maxHeight - s.minHeight > 1).OrderBy(s => s.maxHeight - s.minHeight > 5 ? 0 : 1).ThenBy(s => s.x * s.x + s.z * s.z).First();
                    FocusMap(new UnityEngine.Vector3(segment.x, 0, segment.z), 2000f, 45f);
                }
                if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "--uxv-interchange-view") >= 0)
                    FocusMap(new UnityEngine.Vector3(-1648f, 0f, 1163f), 600f, 35f);
                if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "--uxv-enc-view") >= 0 && Marine.Loaded)
                {
                    Marine.SetBottomVisible(true);
                    FocusMap(new UnityEngine.Vector3(0f, 0f, -2500f), 10000f);
                }

                chartLibrary = gameObject.AddComponent<ChartLibrary>();
                chartLibrary.Initialize(view, origin, Land, Marine, SeabedShader, OverlayShader, SetExpandedWater);
                view.backgroundColor = new UnityEngine.Color(0.86f, 0.93f, 0.97f);
                loader.Stage(94, 99);
                yield return Stage("Valmistellaan näkyviä karttaruutuja");
                // Max(1, ...) keeps the divisor non-zero; with 40 tiles pending at first and 10
                // left, the loader reports 1 - 10/40 = 0.75 of this stage.
                Int32 pending = UnityEngine.Mathf.Max(1, presentation.PendingPreparation);
                while (presentation.PendingPreparation > 0) { loader.Report(1f - presentation.PendingPreparation / (Single)pending); yield return null; }
                // Rethrown here so that Start records the preparation failure like any other
                // startup error.
                if (presentation.PreparationError != null) throw presentation.PreparationError;
                Waterways.gameObject.SetActive(true);
                Marine.gameObject.SetActive(true);
                loader.Stage(100, 100);
                Ready = true;
                UnityEngine.Debug.Log("SELRONOR_READY " + startup.Elapsed.TotalSeconds.ToString("F1") + "s "
                    + UnityEngine.SystemInfo.graphicsDeviceType.ToString());
                // Ends the terrain branch so the regional setup below never runs in that mode.
                yield break;
            }
            AisCoast coast = UnityEngine.JsonUtility.FromJson<AisCoast>(UnityEngine.Resources.Load<UnityEngine.TextAsset>("AIS/GulfCoast").text);
            fleetSharing = gameObject.AddComponent<FleetSharing>();
            fleetSharing.Initialize(view, origin, OverlayShader);
            // Regional mode: lines are projected around the default origin, and Update rescales
            // their widths every frame.
            foreach (AisCoastPath path in coast.paths)
                AddLine("Natural Earth coastline", new UnityEngine.Color(0.6f, 0.8f, 0.75f), path.points.Select(p => World(p.lat, p.lon)).ToArray());
            // Meridians 22 to 30 degrees east, each built from 25 points from 58.8 to 61.2 degrees
            // north in 0.1 degree steps.
            for (int lon = 22; lon <= 30; lon++)
                AddLine("Longitude " + lon, new UnityEngine.Color(0.13f, 0.24f, 0.3f), Enumerable.Range(0, 25).Select(n => World(58.8 + n * .1, lon)).ToArray());
            // Parallels 59, 59.5, 60, 60.5 and 61, each built from 87 points from 22 to 30.6
            // degrees east; DrawTargetSearch uses the same box in this mode.
            for (double lat = 59; lat <= 61; lat += .5)
                AddLine("Latitude " + lat, new UnityEngine.Color(0.13f, 0.24f, 0.3f), Enumerable.Range(0, 87).Select(n => World(lat, 22 + n * .1)).ToArray());
            Label("Helsinki", 60.1699, 24.9384);
            Label("Tallinna", 59.437, 24.7536);
            Label("Kotka", 60.4664, 26.9458);
            Label("Hamina", 60.569, 27.198);
            Label("Pietari", 59.9343, 30.3351);
            Label("SUOMENLAHTI", 59.7, 26.5);
            UpdateCamera();
            Ais = gameObject.AddComponent<AisTrafficLayer>();
            Ais.Initialize(view, origin, new UnityEngine.Rect(-300000, -160000, 600000, 320000), Panel, OverlayShader, default(Double), default(Double));
            Waterways = gameObject.AddComponent<WaterwayLayer>();
            Waterways.Initialize(view, origin, Panel, OverlayShader, WaterwaySymbolShader);

            RegionalWorldLink.Attach(view, origin, 0d, 0d,
                (target, distance) => FocusMap(target, distance));
            // No staged loading here, so both flags are set at once and the loader overlay
            // disappears on the next OnGUI.
            InterfaceReady = true; InterfaceSeconds = startup.Elapsed.TotalSeconds;
            Ready = true;
        }

        /// <summary>
        /// Maps latitude and longitude to flat local metres around the current origin, with Y fixed
        /// at 0.
        /// </summary>
        UnityEngine.Vector3 World(Double lat, Double lon)
        {
            Selronor.Core.Point p = Selronor.Core.AisTraffic.Project(origin, new Selronor.Core.GeoPosition(lat, lon));
            return new UnityEngine.Vector3((Single)p.X, 0f, (Single)p.Z);
        }

        void Label(String text, Double lat, Double lon) { labels.Add(Tuple.Create(text, World(lat, lon))); }

        /// <summary>
        /// Every line shares lineMaterial, which OnDestroy destroys; the lines list keeps them for
        /// the per-frame width update.
        /// </summary>
        void AddLine(String name, UnityEngine.Color color, UnityEngine.Vector3[] points)
        {
            UnityEngine.GameObject gameObject = new UnityEngine.GameObject(name);
            gameObject.transform.SetParent(transform, false);
            UnityEngine.LineRenderer line = gameObject.AddComponent<UnityEngine.LineRenderer>();
            line.sharedMaterial = lineMaterial;
            line.startColor = line.endColor = color;
            line.positionCount = points.Length;
            line.SetPositions(points);
            lines.Add(line);
        }
        /// <summary>
        /// Passes a flag that is true when no rig exists or the rig has no primary follow target.
        /// </summary>
        void UpdateCamera()
        {
            UnityEngine.Vector3 basePoint = mouse.Offset + viewCenter;
            UnityEngine.Vector3 followPoint;
            SurfaceCamera.Place(view, basePoint, viewDistance * zoom, pitch, yaw,
                !(view.GetComponent<MapViewportRig>()?.TryPrimaryFollow(out followPoint) ?? false));
        }
        /// <summary>Centres the map on a point at the given viewing distance and tilt.</summary>
        public void FocusMap(UnityEngine.Vector3 target, Single distance, Single tilt = 55f)
        {
            // The reset runs before the new offset, so the offset that remains is the target's own
            // offset from viewCenter.
            mouse.Reset();
            mouse.SetOffset(target - viewCenter);
            // Limits camera distance to the range from SurfaceCamera.Clearance to
            // SurfaceCamera.MaximumDistance; with viewDistance 62400 and a distance of 1400, zoom
            // becomes about 0.0224 unless that falls below the limit.
            zoom = UnityEngine.Mathf.Clamp(distance / viewDistance, SurfaceCamera.Clearance / viewDistance, SurfaceCamera.MaximumDistance / viewDistance);
            pitch = tilt;
            UpdateCamera();
        }
        void Update()
        {
            // The first 0.1 s after the interface becomes ready are not counted in the startup
            // frame statistics.
            if (InterfaceReady && !Ready && startupFrames.Count < 10000 &&
                startup.Elapsed.TotalSeconds > InterfaceSeconds + 0.1)
                startupFrames.Add(UnityEngine.Time.unscaledDeltaTime * 1000f);
            // Handled before the readiness check, so Tab toggles the menu during loading too.
            if (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Tab)) menu.Toggle();
            if (view == null || !InterfaceReady) return;
            // While the boater view is active, map navigation is suspended and that view handles
            // input.
            if (Observation != null && Observation.Active) return;
            MapMouseNavigation.Pointer pointer = MapMouseNavigation.ReadPointer();
            // A held pan always wins; otherwise the offset follows the rig's follow target each
            // frame.
            if (!pointer.PanHeld)
            {
                UnityEngine.Vector3 followPoint = default;
                if (view.GetComponent<MapViewportRig>()?.TryPrimaryFollow(out followPoint) ?? false)
                    mouse.SetOffset(followPoint - viewCenter);
            }
            // Observer picking, armed from DrawNavigationHome, only accepts clicks outside the
            // menu panel and the compass.
            if (choosingObserver && UnityEngine.Input.GetMouseButtonDown(0) &&
                !MapMouseNavigation.OverPanel(pointer.Position, Panel, UnityEngine.Screen.height) &&
                !MapMouseNavigation.OverPanel(pointer.Position, MapCompass.Bounds, UnityEngine.Screen.height))
            {
                UnityEngine.Ray ray = view.ScreenPointToRay(pointer.Position);
                UnityEngine.Plane sea = new UnityEngine.Plane(UnityEngine.Vector3.up, UnityEngine.Vector3.zero);
                if (sea.Raycast(ray, out Single hitDistance))
                {
                    UnityEngine.Vector3 aboard = ray.GetPoint(hitDistance);
                    // A point where the terrain stands above 0.6 m is refused with a hint; a point
                    // on water enters the boater view at the camera's yaw and skips the rest of
                    // this frame.
                    if (Land.Surface.TryHeight(aboard.x, aboard.z, out Single land) && land > .6f)
                        observerHint = "Kohdassa on maanpintaa. Valitse paikka mereltä.";
                    else { choosingObserver = false; observerHint = ""; Observation.Enter(aboard, yaw); return; }
                }
            }
            // Pointer input over the ship readout (only while a vessel is selected), the menu or
            // the compass is flagged, and zoom is held to the same limits as FocusMap with pitch
            // at most 89 degrees.
            mouse.Apply(view, mouse.Offset + viewCenter, pointer,
                (Ais != null && Ais.SelectedMmsi != 0 && MapMouseNavigation.OverPanel(pointer.Position, NavigationReadout.Bounds, UnityEngine.Screen.height))
                || MapMouseNavigation.OverPanel(pointer.Position, Panel, UnityEngine.Screen.height)
                || MapMouseNavigation.OverPanel(pointer.Position, MapCompass.Bounds, UnityEngine.Screen.height), ref yaw, ref pitch, ref zoom,
                SurfaceCamera.Clearance / viewDistance, SurfaceCamera.MaximumDistance / viewDistance, 89f);
            UpdateCamera();
            // Width is metres per screen pixel at each line's centre depth times a factor (1.4 for
            // lines named as coastline, 0.65 for the grid), so lines keep about the same pixel
            // width at any zoom.
            foreach (UnityEngine.LineRenderer line in lines)
                line.startWidth = line.endWidth = ChartHoverIndex.MetresPerPixel(view, view.WorldToScreenPoint(line.bounds.center).z)
                                                  * (line.name.StartsWith("Natural") ? 1.4f : 0.65f);
        }
        /// <summary>Draws the navigation menu.</summary>
        void OnGUI()
        {
            if (InterfaceDrawnSeconds < 0)
            {
                InterfaceDrawnSeconds = startup.Elapsed.TotalSeconds;
                UnityEngine.Debug.Log("SELRONOR_INTERFACE_DRAWN " + InterfaceDrawnSeconds.ToString("F2") + "s");
            }
            // The skin and colours are restored in finally, so other GUI code sees the original
            // state even when drawing throws.
            UnityEngine.GUISkin savedSkin = UnityEngine.GUI.skin;
            UnityEngine.Color savedColor = UnityEngine.GUI.color;
            UnityEngine.Color savedBackground = UnityEngine.GUI.backgroundColor;
            try
            {
                UnityEngine.GUI.skin = menu.Skin;
                UnityEngine.GUI.color = UnityEngine.Color.white;
                UnityEngine.GUI.backgroundColor = UnityEngine.Color.white;
                DrawGUI();
                // Drawn after the menu so that the loader stays on top until startup finishes or
                // fails.
                if (!Ready) loader.Draw(loading, startupError);
            }
            finally
            {
                UnityEngine.GUI.skin = savedSkin;
                UnityEngine.GUI.color = savedColor;
                UnityEngine.GUI.backgroundColor = savedBackground;
            }
        }

        void DrawGUI()
        {
            if (view == null) return;
            // The compass is drawn whether or not the menu body is open, from the boater camera
            // while that view is active.
            if (!menu.DrawHeader())
            {
                MapCompass.Draw((Observation != null && Observation.Active) ? Observation.View : view);
                return;
            }
            MapCompass.Draw((Observation != null && Observation.Active) ? Observation.View : view);
            // Scroll position goes back to the top whenever the page or settings category changes.
            if (drawnMenuPage != menu.Page || drawnSettingsCategory != menu.SettingsCategory)
            {
                scroll = UnityEngine.Vector2.zero;
                drawnMenuPage = menu.Page;
                drawnSettingsCategory = menu.SettingsCategory;
            }
            UnityEngine.GUILayout.BeginArea(menu.ContentBounds);
            scroll = UnityEngine.GUILayout.BeginScrollView(scroll);
            UnityEngine.GUILayout.Label(menu.PageTitle.ToUpperInvariant());
            if (!Ready) UnityEngine.GUILayout.Label("Karttaa valmistellaan • toiminnot avautuvat aineistojen valmistuessa.");
            else switch (menu.Page)
            {
                case NavigationMenuPage.Map: DrawNavigationHome(); break;
                case NavigationMenuPage.Routes: voyage?.DrawMenu(); break;
                case NavigationMenuPage.Vessel:
                    gps?.DrawNavigationControls();
                    voyage?.DrawVesselActions();
                    if (UnityEngine.GUILayout.Button("GPS-yhteys ja veneen mitat →")) menu.SelectSettings(4);
                    break;
                case NavigationMenuPage.Traffic:
                    if (menu.Section("Liikenteen näyttö", false)) Ais?.DrawPanel();
                    DrawTargetSearch();
                    break;
                case NavigationMenuPage.Weather: if (GetComponent<NavigationEnvironment>() is NavigationEnvironment environment) environment.DrawForecast(); break;
                case NavigationMenuPage.Search: GetComponent<NavigationPlaces>()?.DrawPanel(); if (menu.Section("Aluksen haku", false)) DrawTargetSearch(); break;
                case NavigationMenuPage.Settings: DrawNavigationSettings(); break;
            }
            UnityEngine.GUILayout.EndScrollView();
            UnityEngine.GUILayout.EndArea();
        }

        /// <summary>
        /// Home page: own-vessel status, speed and course readouts, view presets and the boater
        /// view switch.
        /// </summary>
        void DrawNavigationHome()
        {
            MapViewportRig rig = MapViewportRig.Current;
            UnityEngine.GUILayout.BeginVertical("box");
            // A fix must be fresh at the current UTC time for the readouts and the follow button
            // to use it.
            Boolean hasFix = gps != null && gps.Fix.Fresh(System.DateTime.UtcNow);
            UnityEngine.GUILayout.Label(gps != null && gps.Simulating ? "SIMULAATIO • OMA VENE"
                : hasFix ? "OMA VENE • GPS vastaanotettu" : "OMA VENE • Ei GPS-paikannusta");
            if (metricStyle == null) metricStyle = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label) { fontSize = 30, fontStyle = UnityEngine.FontStyle.Bold };
            metricStyle.normal.textColor = NavigationNight.Active ? new UnityEngine.Color(.9f, .2f, .15f) : UnityEngine.Color.white;
            UnityEngine.GUILayout.BeginHorizontal();
            UnityEngine.GUILayout.BeginVertical();
            UnityEngine.GUILayout.Label("NOPEUS");
            // Speed shows only when motion data is under 5 s old and the speed is not NaN;
            // otherwise a dash is shown.
            UnityEngine.GUILayout.Label(hasFix && (System.DateTime.UtcNow - gps.Fix.MotionReceived).TotalSeconds < 5 && !Double.IsNaN(gps.Fix.Speed)
                ? gps.Fix.Speed.ToString("F1") + " kn" : "— kn", metricStyle);
            UnityEngine.GUILayout.EndVertical();
            UnityEngine.GUILayout.BeginVertical();
            UnityEngine.GUILayout.Label("KULKUSUUNTA");
            UnityEngine.GUILayout.Label(hasFix && gps.Fix.CourseFresh(System.DateTime.UtcNow) ? NavigationReadout.Degrees(gps.Fix.Course) : "—°", metricStyle);
            UnityEngine.GUILayout.EndVertical();
            UnityEngine.GUILayout.EndHorizontal();
            UnityEngine.GUILayout.EndVertical();
            if (voyage != null && UnityEngine.GUILayout.Button(voyage.PanelVisible ? "Piilota mittarit ja reitinohjaus" : "Näytä mittarit ja reitinohjaus"))
                voyage.SetPanelVisible(!voyage.PanelVisible);
            UnityEngine.GUILayout.Space(8f);
            UnityEngine.GUILayout.Label("KARTAN PIKATOIMINNOT");
            Boolean changed;
            Boolean savedEnabled = UnityEngine.GUI.enabled;
            // The follow button is disabled without a fix, and the previous GUI.enabled state is
            // restored right after it.
            UnityEngine.GUI.enabled = hasFix;
            if (UnityEngine.GUILayout.Button((rig != null && rig.FollowingOwn(0)) ? "Lopeta oman veneen seuranta" : "Seuraa omaa venettä")) rig?.FollowOwn(0, !rig.FollowingOwn(0));
            UnityEngine.GUI.enabled = savedEnabled;
            UnityEngine.GUILayout.BeginHorizontal();
            if (UnityEngine.GUILayout.Button("Ylhäältä")) rig?.TopDown(0);
            if (UnityEngine.GUILayout.Button("Pohjoinen ylös")) rig?.NorthUp(0);
            UnityEngine.GUILayout.EndHorizontal();
            if (rig != null)
            {
                changed = UnityEngine.GUILayout.Toggle(rig.Quad, "Nelikenttä • eri zoomit");
                // The toggle is drawn every frame, and SetQuad is called only when the user
                // changes it.
                if (changed != rig.Quad) rig.SetQuad(changed);
                if (rig.Quad && UnityEngine.GUILayout.Button("Synkronoi karttojen keskipiste")) rig.SynchronizeAll(0);
            }
            NavigationNight.Active = UnityEngine.GUILayout.Toggle(NavigationNight.Active, "Punainen yötila");
            if (Observation != null && Observation.Active) Observation.DrawPanel();
            else if (Observation != null)
            {
                // Switches the picking mode that Update uses for the next map click, and sets or
                // clears the hint to match.
                if (UnityEngine.GUILayout.Button(choosingObserver ? "Peru katselupisteen valinta" : "Veneilijän näkymä"))
                {
                    choosingObserver = !choosingObserver;
                    observerHint = choosingObserver ? "Napsauta kartalta katselupiste mereltä." : "";
                }
            }
            if (observerHint.Length > 0) UnityEngine.GUILayout.Label(observerHint);
            UnityEngine.GUILayout.Space(8f);
            UnityEngine.GUILayout.Label("Rulla: zoomaa • keskinäppäin: siirrä\nOikea hiiripainike: käännä näkymää");
        }

        void DrawNavigationSettings()
        {
            // A negative category shows the topic grid with two buttons per row; 7 titles give
            // rows (0,1), (2,3), (4,5) and (6).
            if (menu.SettingsCategory < 0)
            {
                UnityEngine.GUILayout.Label("Valitse asetusten aihe. Navigointitoiminnot löytyvät yläreunan välilehdiltä.");
                for (Int32 i = 0; i < MapSettingsMenu.SettingsTitles.Length; i += 2)
                {
                    UnityEngine.GUILayout.BeginHorizontal();
                    for (Int32 j = i; j < Math.Min(i + 2, MapSettingsMenu.SettingsTitles.Length); j++)
                        if (UnityEngine.GUILayout.Button(MapSettingsMenu.SettingsTitles[j], UnityEngine.GUILayout.Height(62f))) menu.SelectSettings(j);
                    UnityEngine.GUILayout.EndHorizontal();
                }
                return;
            }
            // Returning here avoids indexing SettingsTitles with -1 in the same frame.
            if (UnityEngine.GUILayout.Button("← Kaikki asetukset")) { menu.SelectSettings(-1); return; }
            UnityEngine.GUILayout.Label(MapSettingsMenu.SettingsTitles[menu.SettingsCategory]);
            switch (menu.SettingsCategory)
            {
                case 0:
                    if (Land != null && menu.Section("Maanpinta, tiet ja rakennukset", true)) DrawLandPanel(false);
                    if (menu.Section("Paikannimet", false)) GetComponent<NavigationPlaces>()?.DrawSettings();
                    if (menu.Section("Näyttötila", false)) voyage?.DrawDisplayModes();
                    break;
                case 1:
                    if (menu.Section("Merimerkit, loistot ja väylät", true)) Waterways?.DrawPanel(p => FocusMap(p, 3500f));
                    if (menu.Section("Merikartta ja syvyydet", false)) Marine?.DrawPanel(p => FocusMap(p, 3500f));
                    break;
                case 2:
                    if (menu.Section("Etäisyys ja häivytys", true)) distancePresentation.DrawPanel();
                    // The callback turns metres per pixel into camera distance, pixel *
                    // pixelHeight / (2 tan(fov/2)); at 2 m per pixel, 1000 px and a 60 degree view
                    // that is about 1732 m, kept at the current centre and tilt.
                    if (menu.Section("Zoomiportaat ja merkkien koot", false))
                        GetComponent<ZoomCalibration>()?.DrawPanel(view, pixel =>
                        { MapViewportRig rig = MapViewportRig.Current; UnityEngine.Vector3 center = rig != null ? rig.Centre(0) : UnityEngine.Vector3.zero; Single range = pixel * view.pixelHeight / (2f * UnityEngine.Mathf.Tan(view.fieldOfView * UnityEngine.Mathf.Deg2Rad / 2f)); FocusMap(center, range, rig != null ? rig.Angles(0).x : 55f); });
                    if (menu.Section("Kameran zoomirajat", false))
                        view.GetComponent<MapViewportRig>()?.DrawPanel();
                    break;
                case 3: chartLibrary?.DrawPanel(); break;
                case 4:
                    gps?.DrawConnectionSettings();
                    if (menu.Section("Nuotituksen rajat ja veneen ilmasyväys", false)) voyage?.DrawGuidanceSettings();
                    break;
                case 5:
                    if (menu.Section("Katuvalot ja lähdeaineistot", true)) GetComponent<StreetLighting>()?.DrawPanel();
                    if (menu.Section("Sääefektit ja esikatselu", false)) GetComponent<NavigationEnvironment>()?.DrawWeatherSettings();
                    break;
                case 6:
                    fleetSharing?.DrawPanel();
                    break;
                case 7:
                    UnityEngine.GUILayout.Label("SELRONOR • Navigointidata / 3D");
                    UnityEngine.GUILayout.Label("MML korkeusmalli 2 m / N2000 • näyttöverkko 25 / 100 m\nDigiroad • korkeuden näyttökerroin 3×\nMaan ja merisyvyyden vertailutasot ovat erilliset.");
                    UnityEngine.GUILayout.Label("Fintraffic / Digitraffic • CC BY 4.0\nMaanmittauslaitos • CC BY 4.0\nNatural Earth • public domain\nTarkat aineistokohtaiset lähteet ovat aineistoluettelossa.");
                    if (Land != null && menu.Section("Suorituskyky ja aineistotiedot", false)) DrawLandPanel(true);
                    break;
            }
        }

        void DrawTargetSearch()
        {
            if (Ais == null) return;
            UnityEngine.GUILayout.Space(8f);
            UnityEngine.GUILayout.Label("Alusten haku: nimi tai MMSI • enintään 60 osumaa");
            query = UnityEngine.GUILayout.TextField(query);
            // Vessels are filtered by area (the layer's display test in terrain mode, the grid box
            // otherwise), by age of at most 1800 s unless old targets are shown, and by a
            // case-insensitive name or MMSI substring, where an empty query matches all; at most
            // 60 are listed by name.
            foreach (var target in Ais.Traffic.Targets.Where(t => ((UseKotkaTerrain ? Ais.IsDisplayed(t.Mmsi) : (t.Longitude >= 22 && t.Longitude <= 30.6 && t.Latitude >= 58.8 && t.Latitude <= 61.2))) && (Ais.ShowOld || t.AgeSeconds(AisTrafficLayer.NowMs) <= 1800) && (query.Length == 0 || t.Name.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0 || t.Mmsi.ToString().Contains(query))).OrderBy(t => t.Name).Take(60))
            {
                if (UnityEngine.GUILayout.Button((target.Name.Length > 0 ? target.Name : target.Mmsi.ToString()) + " • " + (Double.IsNaN(target.SpeedKnots) ? "—" : target.SpeedKnots.ToString("F1")) + " kn"))
                {
                    selectedMmsi = target.Mmsi;
                    Ais.Select(target.Mmsi);
                    mouse.Reset();
                    UnityEngine.Vector3 p = World(target.Latitude, target.Longitude);
                    mouse.SetOffset(p - viewCenter);
                    // Zoom is set directly without clamping, and Update applies it to the camera
                    // on the next frame.
                    zoom = UseKotkaTerrain ? 0.3f : 0.12f;
                }
            }
            // The selection is looked up each time it is drawn, so the description follows the
            // latest traffic data.
            Selronor.Core.AisTarget selected = Ais.Traffic.Find(selectedMmsi);
            if (selected != null) UnityEngine.GUILayout.TextArea(Ais.Describe(selected));
        }

        /// <summary>Draws a low reference plane without treating it as bathymetry.</summary>
        void ReferencePlane(LandChartData water)
        {
            // Built once at startup; SetEncWaterMode and SetExpandedWater reuse this material for
            // their planes, so this must run before them.
            referenceMaterial = new UnityEngine.Material(SeabedShader) { color = new UnityEngine.Color(0.86f, 0.93f, 0.97f) };
            referenceMaterial.SetFloat("_PaperLighting", 0.95f);
            UnityEngine.GameObject reference = new UnityEngine.GameObject("Graphical N2000 zero plane - not bathymetry");
            reference.transform.SetParent(transform, false);
            referencePlane = reference;
            // With a presentation, the geometry goes to it and no standalone mesh is made, so
            // referenceMesh stays null; heights are scaled by 3 in both paths.
            if (Land.Presentation != null)
            {
                Land.Presentation.Add(reference.name, reference.transform, water.vertices.Select(p => new UnityEngine.Vector3(p.x, p.elevation * 3f, p.z)).ToArray(), water.triangles, null, referenceMaterial);
                return;
            }
            UnityEngine.Mesh mesh = new UnityEngine.Mesh {
                name = "N2000 graphical reference",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = water.vertices.Select(p => new UnityEngine.Vector3(p.x, p.elevation * 3f, p.z)).ToArray(),
                triangles = water.triangles,
                colors = Enumerable.Repeat(UnityEngine.Color.white, water.vertices.Length).ToArray(),
            };
            referenceMesh = mesh;
            referenceMesh.RecalculateNormals();
            reference.AddComponent<UnityEngine.MeshFilter>().sharedMesh = referenceMesh;
            reference.AddComponent<UnityEngine.MeshRenderer>().sharedMaterial = referenceMaterial;
        }

        void SetEncWaterMode(Boolean enabled)
        {
            // The complement plane is built once, from preloaded data or from the resource; if the
            // resource is missing, the method returns without changing any visibility.
            if (encWaterPlane == null)
            {
                LandChartData data = encComplement;
                if (data == null)
                {
                    UnityEngine.TextAsset asset = UnityEngine.Resources.Load<UnityEngine.TextAsset>("MarineENC/WaterAboveENC");
                    if (asset == null) return;
                    data = UnityEngine.JsonUtility.FromJson<LandChartData>(asset.text);
                    UnityEngine.Resources.UnloadAsset(asset);
                }
                encWaterPlane = new UnityEngine.GameObject("Graphical water outside ENC bottom coverage");
                encWaterPlane.transform.SetParent(transform, false);
                Land.Presentation.Add(encWaterPlane.name, encWaterPlane.transform, data.vertices.Select(p => new UnityEngine.Vector3(p.x, p.elevation * 3f, p.z)).ToArray(), data.triangles, null, referenceMaterial);
            }
            // Switching on hides the reference plane, shows any expanded water, and shows the
            // complement only when no expanded water exists.
            referencePlane?.SetActive(!enabled);
            encWaterPlane?.SetActive(enabled && expandedWater == null);
            expandedWater?.SetActive(enabled);
        }

        void SetExpandedWater(LandChartData data)
        {
            // The old plane is removed from the presentation before it is destroyed; passing null
            // just clears it.
            if (expandedWater != null) { Land.Presentation.Remove(expandedWater.transform); Destroy(expandedWater); expandedWater = null; }
            if (data != null)
            {
                expandedWater = new UnityEngine.GameObject("Graphical water outside additional ENC coverage");
                expandedWater.transform.SetParent(transform, false);
                Land.Presentation.Add(expandedWater.name, expandedWater.transform, data.vertices.Select(p => new UnityEngine.Vector3(p.x, p.elevation * 3f, p.z)).ToArray(), data.triangles, null, referenceMaterial);
            }
            // The complement plane is shown only when no expanded water exists and the marine
            // bottom is visible.
            encWaterPlane?.SetActive(data == null && Marine.BottomVisible);
        }

        void DrawLandPanel(Boolean diagnostics = true)
        {
            UnityEngine.GUILayout.Space(8f);
            UnityEngine.GUILayout.Label("NAVIGOINTIDATA • TARKKA MAASTOAINEISTO");
            UnityEngine.GUILayout.Label("Rakennukset, tiet ja sillat: 3D lähietäisyydellä.\nKaukana rakennusten pohjamuodot maastopinnalla.\nSuomen vesistörajat täydentävät yleiskuvaa.");
            // Performance diagnostics need the presentation and read the tile count from
            // LocalInfo, which only the terrain mode sets.
            if (diagnostics && Land.Presentation != null)
            {
                SpatialMapPresentation p = Land.Presentation;
                UnityEngine.GUILayout.Label("Korkeuskarttoja " + LocalInfo.demTileCount.ToString() + " • aineistorajaus noin 36 × 48 km\nPiirtoeriä "
                    + p.VisibleChunks.ToString() + " / " + p.CatalogChunks.ToString() + " • GPU-välimuisti " + p.ResidentMeshes.ToString() + " / " + SpatialMapPresentation.MeshCacheLimit.ToString());
                UnityEngine.GUILayout.Label("Näkyviä kolmioita " + p.VisibleTriangles.ToString("N0") + " • ruutuaika p50 / p95 "
                    + p.FrameP50.ToString("F1") + " / " + p.FrameP95.ToString("F1") + " ms");
                // Byte counts are divided by 1048576 to show whole mebibytes.
                UnityEngine.GUILayout.Label("Geometrian GPU-arvio " + (p.ResidentBytes / 1048576L).ToString() + " / " + (SpatialMapPresentation.MeshCacheBytes / 1048576L).ToString() + " Mt");
                // Active level 0 shows 2 km, 1 shows 8 km, and any other level 16 km.
                UnityEngine.GUILayout.Label("Piirtojako: " + (p.ActiveLevel == 0 ? "2" : p.ActiveLevel == 1 ? "8" : "16") + " km • etäisyyden mukaan");
            }
            Boolean selected = UnityEngine.GUILayout.Toggle(showLand, "Maanpinta (MML korkeusmalli)");
            if (selected != showLand) showLand = selected;
            selected = UnityEngine.GUILayout.Toggle(showRoads, "Digiroad-tienpinnat ja sillat");
            if (selected != showRoads) showRoads = selected;
            Boolean palette = Land.PrintedPalette;
            Boolean selectedPalette = UnityEngine.GUILayout.Toggle(palette, "N2000-esimerkin maanväritys • 3D");
            if (selectedPalette != palette)
            {
                Land.SetPrintedPalette(selectedPalette);
                // Saved under the same key that Initialize reads, so the choice is kept across
                // sessions.
                UnityEngine.PlayerPrefs.SetInt("Selronor.N2000Style", selectedPalette ? 1 : 0);
                UnityEngine.PlayerPrefs.Save();
            }
            Boolean showTrees = UnityEngine.GUILayout.Toggle(showVegetation, "Puusto ja kasvillisuus • lisää piirrettävää");
            if (showTrees != showVegetation) showVegetation = showTrees;
            // Called every frame with the three toggles; they are only stored in fields here.
            Land.SetVisibility(showLand, showRoads, showVegetation);
            UnityEngine.GUILayout.Label(LocalInfo.roadCount.ToString() + " tielinkkiä • siltoja " + LocalInfo.bridgeCount.ToString()
                + "\nAvoimia alikulkuja " + Land.OpenUnderpassCount.ToString() + " • maanalaisia piilossa " + Land.HiddenRoadCount.ToString()
                + "\nTiet: tasattu esitysprofiili\nRakennusjalanjälkiä " + Land.Data.buildingCount.ToString() + " • MTK.");
            Topography?.DrawPanel(p => FocusMap(p, 1200f, 45f));
            UnityEngine.GUILayout.Label("Tien haku (nimi / linkkitunnus)");
            roadQuery = UnityEngine.GUILayout.TextField(roadQuery);
            // The road search starts at two characters and lists at most 15 matches by name or id
            // substring.
            if (roadQuery.Length >= 2)
            {
                foreach (LandPath path in Land.Data.paths.Where(p => p.name.IndexOf(roadQuery, System.StringComparison.OrdinalIgnoreCase) >= 0 || p.id.Contains(roadQuery)).Take(15))
                    if (UnityEngine.GUILayout.Button(path.name))
                    {
                        // Centres on the middle point by index, for example index 3 of 7 points,
                        // and zooms to 0.2 of viewDistance.
                        LandVertex mid = path.points[path.points.Length / 2];
                        mouse.Reset();
                        mouse.SetOffset(new UnityEngine.Vector3(mid.x, 0f, mid.z) - viewCenter);
                        zoom = .2f;
                        roadDetails = path.source + "\nLeveys " + path.width.ToString("F1") + " m" + (path.widthEstimated ? " (näyttöarvio)" : " (lähdetieto)") + "\n" + path.attributes;
                    }
            }
            if (roadDetails.Length > 0) UnityEngine.GUILayout.TextArea(roadDetails);
            UnityEngine.GUILayout.Label(Land.Data.attribution);
        }

        /// <summary>
        /// Releases the loader and menu and destroys the material and mesh objects this script
        /// created; referenceMesh exists only when no presentation was used.
        /// </summary>
        void OnDestroy()
        {
            loader.Dispose();
            menu.Dispose();
            if (lineMaterial != null) Destroy(lineMaterial);
            if (referenceMesh != null) Destroy(referenceMesh);
            if (referenceMaterial != null) Destroy(referenceMaterial);
        }
    }
}

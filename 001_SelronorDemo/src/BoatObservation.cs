/*
 * Shows a boat-level first-person view of navigational lights, a sea surface and rotating beams,
 * drawn by a second camera that takes over from the map camera. Initialize must run first: it
 * builds a lamp list (deduplicated by light id) and the meshes for light points, sea and beams,
 * all on a reserved layer. Enter places the observer and swaps cameras, and Exit swaps them back.
 * While active, Update handles input and then calls ApplyCamera, RefreshLights and RefreshBeams
 * each frame. Lamp visibility is reselected at most every half second, but on/off rhythm colours
 * are written every frame from Clock. A separate static check routine exercises visibility, rhythm
 * and sector rules and the bundled light data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selronor.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Selronor.Demo
{
    /// Embodied spatial scenario. Source-confirmed marine lights are shown from
    /// a boat observer's eye; geometry occludes the lights in the depth test.
    public sealed class BoatObservation : MonoBehaviour
    {
        /// <summary>
        /// EyeHeight is both the camera's offset above the water datum and the observer height
        /// passed to every visibility test.
        /// </summary>
        public float EyeHeight = 2f, Bearing, Tilt;
        public double? PreviewTime { get; set; }
        public bool Active { get; private set; }
        public Camera View { get; private set; }
        public Vector3 Observer { get; private set; }
        public bool Night = true;
        public bool OccasionalOn;
        public int SourceCount => lamps.Count;
        public int EligibleCount { get; private set; }
        /// <summary>
        /// Recounted by a full LINQ pass over lamps on every read, as is MissingRange below.
        /// </summary>
        public int MissingHeight => lamps.Count(l => !l.Light.hasWaterHeight);
        public int MissingRange => lamps.Count(l => !l.Light.hasOpticalRange || l.Light.opticalRange <= 0);
        public int LitCount { get; private set; }

        /// <summary>
        /// One entry per unique light id; index i owns vertices 4i to 4i+3 and colour slots 4i to
        /// 4i+3 in the point mesh.
        /// </summary>
        readonly List<Lamp> lamps = new List<Lamp>();
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Color> colours = new List<Color>();
        SpatialMapPresentation presentation;
        Camera map;
        GeoPosition origin;
        Mesh lightsMesh, seaMesh;
        Material lightsMaterial, seaMaterial;
        double startTime;
        float nextSelection;
        Vector2 lastPointer;
        bool dragging;
        GameObject sea, points;
        Shader replacement;
        const int ObservationLayer = 30;
        float localHeading;
        /// <summary>
        /// NaN compares unequal to every float, so this value forces ApplyCamera to recompute
        /// localHeading on its next call.
        /// </summary>
        float previousBearing = float.NaN;
        GeoPosition observerGeo;
        LighthouseOpticsData optics = new LighthouseOpticsData();
        string opticsPath, opticsStatus = "Pyörivän optiikan tietoja ei ole vahvistettu lähdeaineistossa.";
        Mesh beamMesh;
        Material beamMaterial;
        GameObject beamNode;

        public void Initialize(Camera mapCamera, GeoPosition frameOrigin, WaterwayBundle data,
            SpatialMapPresentation spatial = null)
        {
            map = mapCamera; origin = frameOrigin; presentation = spatial;
            replacement = Resources.Load<Shader>("BoatObservation");
            View = new GameObject("Boat eye camera").AddComponent<Camera>();
            View.enabled = false; View.nearClipPlane = .1f; View.farClipPlane = 100000f;
            View.fieldOfView = 60f; View.clearFlags = CameraClearFlags.SolidColor;
            View.SetReplacementShader(replacement, "RenderType");
            // Reserve an explicit observer layer. The map camera loses the same
            // mask, so overview and embodied views cannot double-draw MeshNodes.
            map.cullingMask &= ~(1 << ObservationLayer);
            View.cullingMask = map.cullingMask | (1 << ObservationLayer);
            var unique = new HashSet<string>();
            foreach (var layer in data.layers) foreach (var feature in layer.features)
            {
                // Features without points are skipped before their lights reach the id set, so the
                // same id can still be taken from a later feature that has a position.
                if (feature.points == null || feature.points.Length == 0) continue;
                foreach (var light in feature.lights ?? System.Array.Empty<MarineLight>())
                {
                    // Only the first occurrence of an id is kept, placed at its feature's first
                    // point; later duplicates are ignored.
                    if (!unique.Add(light.id)) continue;
                    var first = new GeoPosition(feature.points[0].lat, feature.points[0].lon);
                    var p = AisTraffic.Project(origin, first);
                    lamps.Add(new Lamp {
                        Light = light, Location = first,
                        Position = new Vector3((float)p.X, light.heightWater * 3f, (float)p.Z)
                    });
                }
            }
            lightsMaterial = new Material(Resources.Load<Shader>("ObservedLight"));
            // One indexed point quad per lamp retains a hard on/off transition.
            lightsMesh = new Mesh { name = "Source light points", indexFormat = IndexFormat.UInt32 };
            lightsMesh.MarkDynamic();
            var uv = new List<Vector2>();
            var tris = new List<int>();
            // For lamp 2, vertices 8 to 11 are added and the triangles are (8,9,10) and (8,10,11).
            // All four corners share the lamp position and differ only in UV, so the mesh itself
            // carries no quad extent.
            for (int i = 0; i < lamps.Count; i++)
            {
                int vertexAt = i * 4;
                // Every lamp starts fully transparent until RefreshLights writes its colour.
                for (int corner = 0; corner < 4; corner++) { vertices.Add(lamps[i].Position); colours.Add(Color.clear); }
                uv.Add(new Vector2(-1, -1)); uv.Add(new Vector2(-1, 1));
                uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(1, -1));
                tris.AddRange(new[] { vertexAt, vertexAt + 1, vertexAt + 2, vertexAt, vertexAt + 2, vertexAt + 3 });
            }
            lightsMesh.SetVertices(vertices); lightsMesh.SetUVs(0, uv);
            lightsMesh.SetColors(colours); lightsMesh.SetTriangles(tris, 0);
            // A fixed bounds cube of a million units per side means renderer culling does not
            // depend on the collapsed point vertices.
            lightsMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1000000f);
            points = Node("Visible navigational lights", lightsMesh, lightsMaterial);
            points.SetActive(false);
            // Ocean is a datum horizon surface, not a terrain replacement.
            seaMaterial = new Material(replacement) {
                color = new Color(.025f, .070f, .100f) };
            seaMesh = new Mesh { name = "Curved ocean horizon", indexFormat = IndexFormat.UInt32 };
            // A 201 by 201 grid gives 200 by 200 cells, each of two triangles: 80,000 triangles,
            // or 240,000 indices, matching the list capacity.
            var verticesSea = new Vector3[201 * 201]; var trisSea = new List<int>(240000);
            for (int row = 0; row <= 200; row++) for (int col = 0; col <= 200; col++)
            {
                int id = row * 201 + col;
                // Spacing is 1000 units, so the grid spans from -100,000 to +100,000 on x and z
                // around its own origin, which ApplyCamera moves under the observer.
                verticesSea[id] = new Vector3((col - 100) * 1000f, 0, (row - 100) * 1000f);
                if (col < 200 && row < 200) trisSea.AddRange(new[] { id, id + 201, id + 1, id + 1, id + 201, id + 202 });
            }
            seaMesh.vertices = verticesSea; seaMesh.SetTriangles(trisSea, 0); seaMesh.RecalculateBounds();
            sea = Node("Observer ocean datum surface", seaMesh, seaMaterial); sea.SetActive(false);
            opticsPath = Path.Combine(Application.persistentDataPath, "lighthouse-optics.json");
            // A missing file keeps the optics instance created with the field; a parse failure
            // keeps it too and shows the exception message as the status text.
            if (File.Exists(opticsPath)) { try { optics = LighthouseOptics.Parse(File.ReadAllText(opticsPath)); }
                catch (Exception ex) { opticsStatus = ex.Message; } }
            beamMesh = new Mesh { name = "Source-confirmed rotating optic beams", indexFormat = IndexFormat.UInt32 };
            beamMesh.MarkDynamic(); beamMaterial = new Material(Resources.Load<Shader>("RotatingBeam"));
            beamNode = Node("Confirmed lighthouse beams", beamMesh, beamMaterial); beamNode.SetActive(false);
        }

        /// <summary>
        /// Creates a child of this object on the observation layer, so the map camera's mask
        /// excludes it and Destroy on this object removes it.
        /// </summary>
        GameObject Node(string name, Mesh mesh, Material material)
        {
            var node = new GameObject(name) { layer = ObservationLayer };
            node.transform.SetParent(transform, false);
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            node.AddComponent<MeshRenderer>().sharedMaterial = material;
            return node;
        }

        /// <summary>
        /// Requires Initialize to have run: it relies on map, points, sea and origin.
        /// </summary>
        public void Enter(Vector3 waterPosition, float bearing)
        {
            if (MapViewportRig.Current != null) MapViewportRig.Current.SetQuad(false);
            // The observer is flattened onto the water datum; the eye height is added later in
            // ApplyCamera.
            Observer = new Vector3(waterPosition.x, 0, waterPosition.z);
            // Converts the local position back to a geographic one by travelling from the origin.
            // The distance is the planar length and the bearing is atan2(x, z) in degrees, so
            // (1000, 0, 0) becomes 1000 metres at a bearing of 90 degrees.
            observerGeo = OpenCpnGeodesy.Travel(origin, System.Math.Sqrt(Observer.x*Observer.x + Observer.z*Observer.z),
                System.Math.Atan2(Observer.x, Observer.z)*180/System.Math.PI);
            previousBearing = float.NaN;
            Bearing = Mathf.Repeat(bearing, 360f); Tilt = 0f;
            // Resetting startTime restarts Clock at zero. A nextSelection of 0 makes the next
            // RefreshLights reselect lamps immediately.
            Active = true; startTime = Time.unscaledTimeAsDouble; nextSelection = 0;
            map.enabled = false; View.enabled = true;
            points.SetActive(true); sea.SetActive(true);
            // ApplyCamera runs before SetView so the presentation receives a camera that is
            // already placed.
            ApplyCamera(); presentation?.SetView(View, true);
        }

        public void Exit()
        {
            Active = false; View.enabled = false; map.enabled = true;
            points.SetActive(false); sea.SetActive(false); beamNode?.SetActive(false);
            dragging = false; presentation?.SetView(map, false);
        }

        public void ApplyCamera()
        {
            // Keep the accepted ground and water colour fixed; no map fade or fog.
            Shader.SetGlobalVector("_MapFadeParameters", Vector4.zero);
            RenderSettings.fog = false;
            // The heading is recomputed only when the bearing changes, because each recompute
            // needs a geodesic travel and a projection.
            if (Bearing != previousBearing)
            {
                // A true bearing is turned into a local heading by travelling 1000 metres along
                // it, projecting that point, and measuring the angle from the observer in the map
                // frame. This absorbs any rotation between geographic north and the projected z
                // axis.
                var aim = AisTraffic.Project(origin, OpenCpnGeodesy.Travel(observerGeo, 1000, Bearing));
                localHeading = (float)(Math.Atan2(aim.X - Observer.x, aim.Z - Observer.z) * 180/Math.PI);
                previousBearing = Bearing;
            }
            View.transform.SetPositionAndRotation(Observer + Vector3.up * EyeHeight,
                Quaternion.Euler(-Tilt, localHeading, 0));
            // The culling frustum is a fixed 110 degrees, wider than the 90 degree zoom limit.
            // World points are scaled to one third of their height before the view transform.
            View.cullingMatrix = Matrix4x4.Perspective(110, View.aspect, .1f, 100000)
                * View.worldToCameraMatrix * Matrix4x4.Scale(new Vector3(1, 1/3f, 1));
            View.backgroundColor = Night ? new Color(.008f,.016f,.035f) : new Color(.32f,.48f,.65f);
            Shader.SetGlobalVector("_BoatObserver", Observer); Shader.SetGlobalFloat("_BoatNight", Night ? 1 : 0);
            // Keeps the 200 km sea grid centred under the boat wherever it moves.
            sea.transform.position = Observer;
        }

        void Update()
        {
            if (!Active) return;
            // The rectangle covers the left-hand panel area. Starting a drag or scrolling there is
            // ignored, so the GUI keeps those inputs.
            bool overControl = MapMouseNavigation.OverPanel(Input.mousePosition,
                new Rect(12, 12, 390, Screen.height - 24), Screen.height);
            // Exit runs before any camera update so nothing is applied after the map camera is
            // restored.
            if (Input.GetKeyDown(KeyCode.Escape)) { Exit(); return; }
            if (!Application.isFocused) dragging = false;
            if (!overControl && Input.GetMouseButtonDown(1)) { dragging = true; lastPointer = Input.mousePosition; }
            if (!Input.GetMouseButton(1)) dragging = false;
            if (dragging)
            {
                var p = (Vector2)Input.mousePosition; var d = p - lastPointer;
                // At 0.2 degrees per pixel, a 50 pixel drag to the right turns the bearing by 10
                // degrees, wrapped into 0 to 360. Tilt is clamped to the same -20 to 45 range as
                // the panel slider.
                Bearing = Mathf.Repeat(Bearing + d.x * .2f, 360f);
                Tilt = Mathf.Clamp(Tilt + d.y * .2f, -20, 45); lastPointer = p;
            }
            // Each scroll notch changes the field of view by 3 degrees, clamped to 15 to 90.
            if (!overControl) View.fieldOfView = Mathf.Clamp(View.fieldOfView - Input.mouseScrollDelta.y * 3, 15, 90);
            ApplyCamera(); RefreshLights();
            RefreshBeams();
        }

        void RefreshBeams()
        {
            // The halo is zero unless an environment exists with weather effects on, so beams then
            // stay hidden.
            float halo = NavigationEnvironment.Current?.WeatherEffects == true
                ? AtmosphereModel.Halo(NavigationEnvironment.Current.Atmosphere.Visibility) : 0;
            // Beams need an active night view, a halo above 0.01 and at least one loaded optic
            // profile; otherwise the mesh is left as it was and only the node is hidden.
            beamNode.SetActive(Active && Night && halo > .01f && optics.optics.Length > 0);
            if (!beamNode.activeSelf) return;
            var v = new List<Vector3>(); var c = new List<Color>(); var t = new List<int>();
            foreach (var optic in optics.optics)
            {
                var lamp = lamps.FirstOrDefault(l => l.Light.id == optic.lightId);
                // Optics are matched to lamps by id through a linear search. Profiles whose lamp
                // is unknown, not selected, or dark at Clock draw nothing.
                if (lamp == null || !lamp.Visible || !lamp.Light.OnAt(Clock)) continue;
                foreach (float panel in optic.panels)
                {
                    float b = LighthouseOptics.BeamBearing(optic, Clock, panel);
                    // The beam tip is found like the camera heading: 1000 metres along the beam
                    // bearing from the lamp's geographic location, then projected.
                    var ray = AisTraffic.Project(origin, OpenCpnGeodesy.Travel(lamp.Location, 1000.0, b));
                    var direction = new Vector3((float)ray.X - lamp.Position.x, 0, (float)ray.Z - lamp.Position.z);
                    // The half-width of the far edge is length times tan(width / 2). A 10 degree
                    // beam over about 1000 metres spreads about 87 metres to each side.
                    var side = Vector3.Cross(Vector3.up, direction.normalized) * direction.magnitude
                        * Mathf.Tan(optic.width * .5f * Mathf.Deg2Rad);
                    int first = v.Count;
                    v.Add(lamp.Position); v.Add(lamp.Position + direction - side);
                    v.Add(lamp.Position + direction + side);
                    // Alpha is the halo times 0.07 at the lamp and zero at the two far corners, so
                    // each panel is one triangle fading outward.
                    var colour = lamp.Colour; colour.a = halo * .07f;
                    c.AddRange(new[] { colour, new Color(colour.r, colour.g, colour.b, 0), new Color(colour.r, colour.g, colour.b, 0) });
                    t.AddRange(new[] { first, first + 1, first + 2 });
                }
            }
            // The beam mesh is rebuilt from scratch on every frame it is shown.
            beamMesh.Clear(); beamMesh.SetVertices(v); beamMesh.SetColors(c);
            beamMesh.SetTriangles(t, 0); beamMesh.RecalculateBounds();
        }

        /// Distance, disclosed curvature and complete sector/colour/rhythm state.
        public void RefreshLights(bool force = false)
        {
            // Selection is throttled to twice a second unless forced; the per-frame part below
            // only applies rhythm.
            if (force || Time.unscaledTime >= nextSelection)
            {
                nextSelection = Time.unscaledTime + .5f; EligibleCount = 0;
                foreach (var lamp in lamps)
                {
                    double dx = lamp.Position.x - Observer.x, dz = lamp.Position.z - Observer.z;
                    double quick = Math.Sqrt(dx*dx + dz*dz);
                    // Planar distance shortened to 98% is a cheap pre-test. A lamp that fails even
                    // at that distance is dropped before the geodesic inverse is computed.
                    if (!LightVisibility.Eligible(lamp.Light, quick*.98, EyeHeight))
                    { lamp.Visible = false; continue; }
                    // Visibility is then judged on the geodesic distance from the observer's
                    // geographic position.
                    var leg = OpenCpnGeodesy.Inverse(observerGeo, lamp.Location);
                    lamp.Visible = LightVisibility.Eligible(lamp.Light, leg.DistanceMetres, EyeHeight)
                        && (!lamp.Light.occasional || OccasionalOn);
                    // The first sector containing the bearing from observer to light decides
                    // visibility. No sectors, or no matching sector, hides the lamp, and only the
                    // four listed colour codes pass.
                    var sector = lamp.Light.sectors?.FirstOrDefault(s => s.Contains((float)leg.InitialBearingDegrees));
                    lamp.Visible &= sector != null && (sector.colour=="v" || sector.colour=="p"
                        || sector.colour=="vi" || sector.colour=="k");
                    // Colour is refreshed even for lamps hidden by sector, but it is only used
                    // when Visible is true.
                    lamp.Colour = sector?.Tint ?? Color.clear;
                    if (lamp.Visible) EligibleCount++;
                }
            }
            LitCount = 0;
            for (int i = 0; i < lamps.Count; i++)
            {
                // A lamp is lit only when it was selected and its rhythm is on at Clock. Its
                // colour goes to all four of its vertex slots, and dark lamps get transparent
                // colour.
                var lamp = lamps[i]; bool on = lamp.Visible && lamp.Light.OnAt(Clock);
                if (on) LitCount++;
                Color c = on ? lamp.Colour : Color.clear;
                for (int corner=0; corner<4; corner++) colours[i*4+corner] = c;
            }
            lightsMesh.SetColors(colours);
        }

        public void DrawPanel()
        {
            GUILayout.Label("VENEILIJÄN NÄKYMÄ • loistosimulaatio");
            if (GUILayout.Button("Palaa kartalle (Esc)")) Exit();
            GUILayout.Label("Oikea hiiripainike: katso ympärille • rulla: näkökenttä");
            GUILayout.Label("Silmän korkeus vedenpinnasta: " + EyeHeight.ToString("F1") + " m");
            EyeHeight = GUILayout.HorizontalSlider(EyeHeight, .5f, 20);
            GUILayout.Label("Tosisuunta: " + Bearing.ToString("F1") + "°");
            // The sliders write Bearing and Tilt directly; ApplyCamera picks up a bearing change
            // on the next frame through its previousBearing comparison.
            Bearing = GUILayout.HorizontalSlider(Bearing, 0, 359.99f);
            GUILayout.Label("Katseen kallistus: " + Tilt.ToString("F1") + "°");
            Tilt = GUILayout.HorizontalSlider(Tilt, -20, 45);
            Night = GUILayout.Toggle(Night, "Yön hämärä näkymä");
            GUILayout.Label(opticsStatus + " • " + optics.optics.Length + " lähteistettyä optiikkaprofiilia");
            opticsPath = GUILayout.TextField(opticsPath ?? "");
            if (GUILayout.Button("Tuo lähteistetty optiikka-JSON"))
            {
                // Files over 1,048,576 bytes are refused. A missing path throws from
                // FileInfo.Length and lands in the catch as a status message.
                try { if (new FileInfo(opticsPath).Length > 1048576) throw new Exception("Optiikkatiedosto on liian suuri.");
                    // Parsing comes before the copy is written, so a file that fails to parse
                    // replaces neither the loaded optics nor the stored copy.
                    string text = File.ReadAllText(opticsPath); optics = LighthouseOptics.Parse(text);
                    // The copy always goes to the fixed file name that Initialize reads, whatever
                    // path was typed.
                    File.WriteAllText(Path.Combine(Application.persistentDataPath, "lighthouse-optics.json"), text);
                    opticsStatus = "Tuodut lähdetiedot; pyörimisen kellovaihe on esitysvaihe."; }
                catch (Exception ex) { opticsStatus = ex.Message; }
            }
            bool next = GUILayout.Toggle(OccasionalOn, "Tilapäisloistot sytytetty (simulaatio)");
            // Changing the toggle zeroes nextSelection so occasional lights are reselected on the
            // next refresh instead of up to half a second later.
            if (next != OccasionalOn) { OccasionalOn = next; nextSelection = 0; }
            // The horizon in metres is divided by 1852 to show nautical miles.
            GUILayout.Label("Veden horisontti: " + (LightVisibility.Horizon(EyeHeight, 0)/1852).ToString("F2") + " M\n"
                + EligibleCount + " loistoa kantaman ja sektorin sisällä • nyt päällä " + LitCount);
            GUILayout.Label("Maasto ja rakennukset peittävät valot syvyystestissä.\n"
                + "Korkeudet 1× • maapallon säde 6 371 km • ei refraktiota.\n"
                + "Kantamaraja: lähteen optinen kantama ja laskettu horisontti.\n"
                + "Lähtöpiste: kartan keskikohta veden 0-tasossa.");
            GUILayout.Label("Simulaatioaika " + Clock.ToString("F1") + " s • lähderytmit\n"
                + "Todellinen välähdysten kellovaihe ja sää eivät ole tiedossa.\n"
                + MissingHeight + " ilman vedenpintakorkeutta, " + MissingRange
                + " ilman optista kantamaa: eivät näy.\n"
                + "MML N2000 ja rekisterin vedenpintakorkeus: vertailutasoja ei ole muunnettu. Maaston ja kasvillisuusabstraktion peitto on esitysarvio.");
        }

        /// <summary>
        /// A set PreviewTime overrides the elapsed time since Enter, so lights and beams can be
        /// frozen at a chosen rhythm phase.
        /// </summary>
        public double Clock => PreviewTime.HasValue ? PreviewTime.Value : Time.unscaledTimeAsDouble - startTime;
        /// <summary>
        /// Frees the camera object and the meshes and materials created at runtime; the nodes are
        /// children of this object and are removed with it.
        /// </summary>
        void OnDestroy()
        {
            if (View != null) Destroy(View.gameObject);
            if (lightsMesh != null) Destroy(lightsMesh);
            if (seaMesh != null) Destroy(seaMesh);
            if (lightsMaterial != null) Destroy(lightsMaterial);
            if (seaMaterial != null) Destroy(seaMaterial);
            if (beamMesh != null) Destroy(beamMesh);
            if (beamMaterial != null) Destroy(beamMaterial);
        }

        /// <summary>
        /// Mutable per-light state. Visible and Colour hold the result of the last selection pass
        /// and are read by both the point and beam refreshes.
        /// </summary>
        sealed class Lamp
        {
            public MarineLight Light;
            public GeoPosition Location;
            public Vector3 Position;
            public Color Colour;
            public bool Visible;
        }
    }

    public static class BoatObservationChecks
    {
        /// <summary>
        /// Throws on the first failing check, naming it; when all pass it returns the number of
        /// checks run, 16. The single probe light is mutated in order, so each check relies on the
        /// fields set by the ones before it.
        /// </summary>
        public static int Run()
        {
            int n = 0; void Check(bool ok, string name) { if (!ok) throw new Exception("Boat observation: " + name); n++; }
            Check(Math.Abs(LightVisibility.Horizon(2, 0) - 5048.167) < .1, "two-metre geometric horizon");
            Check(Math.Abs(LightVisibility.Drop(10000) - 7.848061) < .001, "Earth curvature depression in metres");
            Check(LightVisibility.Horizon(2,20) > 21000 && LightVisibility.Horizon(2,20) < 21100,
                "observer and focal horizons add");
            var probe = new MarineLight { hasWaterHeight = true, heightWater = 20,
                hasOpticalRange = true, opticalRange = 15, alwaysOn = true };
            // With a height of 20 and a range of 15, the probe counts as visible at 10,000 metres
            // but not at 22,000, just beyond the roughly 21,000 metre combined horizon checked
            // above.
            Check(LightVisibility.Eligible(probe, 10000, 2) && !LightVisibility.Eligible(probe, 22000, 2),
                "curvature hides light beyond combined horizon");
            probe.opticalRange = 2; Check(!LightVisibility.Eligible(probe, 4000, 2), "source optical range caps geometric range");
            probe.hasWaterHeight = false; Check(!LightVisibility.Eligible(probe, 100, 2), "missing focal height never invented");
            probe.hasWaterHeight = true; probe.hasOpticalRange = false;
            Check(!LightVisibility.Eligible(probe, 100, 2), "missing optical range never invented");
            probe.hasOpticalRange = true; probe.alwaysOn = false;
            Check(!LightVisibility.Eligible(probe, 100, 2), "unknown rhythm never invented");
            probe.rhythmKnown = true; probe.period = 10; probe.phases = new[] { .5f, 2f, .5f, 7f };
            // Phases alternate on and off over a period of 10. On from 0 to 0.5, off until 2.5, on
            // until 3, off until 10, then repeat, with each boundary belonging to the next phase.
            Check(probe.OnAt(0) && !probe.OnAt(.5) && probe.OnAt(2.5) && !probe.OnAt(3) && probe.OnAt(10), "exact double flash boundaries and repeat");
            probe.period = 4; probe.phases = new[] { 3f, 1f };
            Check(probe.OnAt(2.99) && !probe.OnAt(3) && probe.OnAt(4), "occulting light on longer than dark");
            probe.phases = new[] { 2f, 2f };
            Check(probe.OnAt(1.99) && !probe.OnAt(2), "isophase equal durations");
            var sector = new LightSector { start = 350, end = 20 };
            // A sector from 350 to 20 wraps through north and excludes its end bearing.
            Check(sector.Contains(0) && sector.Contains(19) && !sector.Contains(20), "observer-to-light sectors wrap north");
            var data = JsonUtility.FromJson<WaterwayBundle>(Resources.Load<TextAsset>("Waterways/GulfWaterways").text);
            // Deduplicates by id keeping the first occurrence, as Initialize does, so the 1578
            // count matches the lamp list built from the same bundle.
            var lights = data.layers.SelectMany(f => f.features).SelectMany(f => f.lights ?? Array.Empty<MarineLight>())
                .GroupBy(v => v.id).Select(g => g.First()).ToArray();
            Check(lights.Length == 1578, "unique source lights deduplicated");
            Check(lights.All(v => v.alwaysOn || v.rhythmKnown), "every source light has a known rhythm or fixed light");
            Check(lights.Count(v => v.hasWaterHeight) == 1540 && lights.Count(v => v.hasOpticalRange) == 1553, "source coverage disclosed");
            // Every rhythm must have an even number of positive phases whose sum is within 0.025
            // of the period.
            Check(lights.Where(v => v.rhythmKnown).All(v => v.phases != null && v.phases.Length % 2 == 0
                && v.phases.All(p => p > 0) && Math.Abs(v.phases.Sum() - v.period) < .025), "positive alternating source phases sum to period");
            return n;
        }
    }
}

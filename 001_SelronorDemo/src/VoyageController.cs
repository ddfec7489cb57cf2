/*
 * Plans, checks and follows a boat route on a Unity chart, and raises warnings while under way.
 * Initialize adds the overlay, workspace and pilot components and creates the line materials, then
 * opens a SQLite store one frame later. Every geometry edit raises a revision counter and clears
 * the land-check flags, so a route must be recomputed before it can be followed. PlanAutomatic
 * runs VoyageRouting.Plan on a worker task, and Update adopts the result only if nothing changed
 * in the meantime. Update also records GPS tracks, advances legs, rebuilds Warnings once per
 * second and speaks announcements through PowerShell; OnGUI and the Draw* methods render the
 * panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UnityEngine;
using Selronor.Core;
using GeoPoint = Selronor.Core.Point;
using GeoPosition = Selronor.Core.GeoPosition;

namespace Selronor.Demo
{
    public sealed class VoyageController : MonoBehaviour
    {
        /// <summary>
        /// Owner whose Marine, Waterways, Land and Ais sources feed routing, the seabed model and
        /// the proximity and traffic warnings.
        /// </summary>
        private AisGulfDemo overview;
        private Camera cameraView;
        private NavigationReceiver gps;
        /// <summary>
        /// Geographic frame for every local x/z coordinate; Local, World and Geographic all project
        /// relative to it.
        /// </summary>
        private GeoPosition origin;
        private VoyageWorkspace workspace;
        private VoyageStore store;
        /// <summary>
        /// Track being recorded; a non-null value is what makes Recording true.
        /// </summary>
        private VoyagePlan trace;
        private RouteNavigationOverlay overlay;
        private GameObject routeNode;
        private GameObject vectorNode;
        private GameObject issueNode;
        private Material routeMaterial;
        private Material vectorMaterial;
        private Material issueMaterial;
        private Mesh routeMesh;
        private Mesh vectorMesh;
        private Mesh issueMesh;
        /// <summary>
        /// Pending routing job, polled in Update; while it is non-null, PlanAutomatic does nothing
        /// and the route button stays disabled.
        /// </summary>
        private Task<VoyageRouting.Result> planning;
        /// <summary>
        /// Seabed surface built lazily off the main thread, with depth stored as negative elevation
        /// so water bottoms have heights at or below zero.
        /// </summary>
        private Task<LandSurfaceGeometry> sourceBottom;
        private bool show;
        private bool editing;
        private bool speech;
        private bool tactical;
        /// <summary>
        /// Night state applied on the previous tick, so viewports are visited one more time after
        /// night mode turns off and their components get disabled.
        /// </summary>
        private bool appliedNight;
        /// <summary>
        /// Unscaled-time deadlines: the status block runs at most once a second, tracks save every
        /// 10 s, and speech waits at least 15 s between announcements.
        /// </summary>
        private float nextStatus;
        private float nextTrackSave;
        private float nextSpeech;
        private Vector2 scroll;
        private LegGuidance guidance;
        private double remaining;
        private double eta;
        private double trueBearing;
        private List<VoyagePlan> saved = new List<VoyagePlan>();
        private string status = "Valitse reittipisteet kartalta.";
        private string storeError = "";
        private string lastSpeech = "";
        private Process speaker;
        /// <summary>
        /// Raised by every edit that changes geometry or hazards; planningRevision records its
        /// value at launch so stale routing results can be recognised.
        /// </summary>
        private int revision;
        private int planningRevision;
        /// <summary>
        /// Index of the waypoint being steered to; the current leg runs from points[leg - 1] to
        /// points[leg], so the first value is 1.
        /// </summary>
        private int leg = 1;
        /// <summary>
        /// Keel clearance, arrival radius and cross-track limit are in metres, the speed limit is
        /// in knots and air draft is in metres; DrawGuidanceSettings bounds each one.
        /// </summary>
        private float margin = 0.5f;
        private float arrival = 25f;
        private float xteLimit = 50f;
        private float speedLimit = 12f;
        private float airDraft = 3f;
        private GUIStyle bearingStyle;
        private GUIStyle instrumentValue;
        public VoyagePlan Plan { get; private set; } = new VoyagePlan();
        /// <summary>
        /// Rebuilt on every status tick; whenever GPS is available the fixed water-level caveat is
        /// appended last.
        /// </summary>
        public readonly List<string> Warnings = new List<string>();
        /// <summary>
        /// Last initialised instance, used by the static bounds helpers so other components can
        /// test the pointer against this panel.
        /// </summary>
        public static VoyageController Current { get; private set; }

        /// <summary>
        /// Toggle button at the top right in GUI coordinates, with y measured from the top.
        /// </summary>
        public static Rect ToggleBounds
        {
            get { return new Rect(Screen.width - 196, 280, 184, 34); }
        }
        /// <summary>
        /// The alert strip exists only while a real alert is pending and the panel is hidden;
        /// otherwise Rect.zero is returned, and its zero size contains no point.
        /// </summary>
        public static Rect AlertBounds
        {
            get { return Current != null && Current.HasAlert && !Current.show ? new Rect(Screen.width - 490, Screen.height - 58, 478, 46) : Rect.zero; }
        }
        /// <summary>
        /// Full panel at least 180 px tall while shown, otherwise only the toggle button; zero rect
        /// when no instance exists.
        /// </summary>
        public static Rect Bounds
        {
            get { return Current != null ? (Current.show ? new Rect(Screen.width - 334, 280, 322, Mathf.Max(180, Screen.height - 292)) : ToggleBounds) : Rect.zero; }
        }
        /// <summary>
        /// The caveat is always added last, so when it sits at index 0 it is the only entry and no
        /// real alert is pending.
        /// </summary>
        private bool HasAlert
        {
            get { return Warnings.Count > 0 && Warnings[0] != "Vedenkorkeutta ja kartan ajantasaisuutta ei vahvistettu."; }
        }
        /// <summary>
        /// Input.mousePosition measures y from the bottom while GUI rects measure it from the top,
        /// hence the flip. On a 1080 px screen, a mouse at y = 100 maps to GUI y = 980.
        /// </summary>
        public static bool OverPanel(Vector2 screen)
        {
            Vector2 point = new Vector2(screen.x, Screen.height - screen.y);
            return Bounds.Contains(point) || AlertBounds.Contains(point);
        }

        /// <summary>
        /// A route is clean only if it came from automatic routing, passed the land check with
        /// validation version 1, has no review flag and no issues, and has at least two points.
        /// </summary>
        public static bool CheckedRoute(VoyagePlan plan)
        {
            return plan != null && plan.landChecked && plan.automatic && plan.validationVersion == 1 && !plan.needsReview &&
                (plan.issues == null || plan.issues.Count == 0) && plan.points.Count >= 2;
        }
        public bool RouteChecked { get { return CheckedRoute(Plan); } }

        /// <summary>
        /// Also accepts a routed plan whose issues are all non-land and each explicitly accepted
        /// with a timestamp; the Count &gt; 0 test keeps an empty list on the CheckedRoute path.
        /// </summary>
        public static bool ReadyRoute(VoyagePlan plan)
        {
            return CheckedRoute(plan) || (plan != null && plan.landChecked && plan.automatic && plan.validationVersion == 1 &&
                plan.points.Count >= 2 && plan.issues != null && plan.issues.Count > 0 &&
                plan.issues.All(i => (i.problems & RouteProblem.Land) == 0 && i.accepted && !string.IsNullOrEmpty(i.acceptedUtc)));
        }
        public bool RouteReady { get { return ReadyRoute(Plan); } }
        /// <summary>
        /// Both counts read Plan.issues directly, so they expect it to be non-null.
        /// </summary>
        public int ActiveIssueCount { get { return Plan.issues.Count(i => !i.accepted); } }
        public int AcceptedIssueCount { get { return Plan.issues.Count(i => i.accepted); } }

        public bool PanelVisible { get { return show; } }
        public string RoutingStatus { get { return status; } }

        public bool Active { get; private set; }
        public bool Recording { get { return trace != null; } }
        public bool Planning { get { return planning != null; } }

        public bool StoreReady { get { return store != null; } }

        public int TrackPointCount { get { return trace != null ? trace.points.Count : 0; } }
        public void SetPanelVisible(bool visible) { show = visible; }

        public VoyageStore Store { get { return store; } }
        public IEnumerable<VoyagePlan> Saved { get { return saved; } }

        /// <summary>
        /// Must run before the first Update, because almost every field used there is assigned
        /// here. Route and issue lines use ZTest Always and late render queues so they stay visible
        /// through terrain, while the vessel vector is depth-tested.
        /// </summary>
        public void Initialize(AisGulfDemo owner, Camera camera, NavigationReceiver receiver, GeoPosition frame)
        {
            Current = this;
            overview = owner;
            cameraView = camera;
            gps = receiver;
            origin = frame;
            overlay = gameObject.AddComponent<RouteNavigationOverlay>();
            overlay.Initialize(camera, new Rect(12, 12, 390, Screen.height - 24));
            routeMaterial = S57Lines.Material(new Color(0.04f, 0.6f, 0.83f));
            routeMaterial.SetFloat("_Width", 3);
            routeMaterial.renderQueue = 3380; routeMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            vectorMaterial = S57Lines.Material(new Color(0.9f, 0.06f, 0.08f));
            vectorMaterial.SetFloat("_Width", 3);
            vectorMaterial.renderQueue = 3332;
            issueMaterial = S57Lines.Material(new Color(1f, 0.13f, 0.1f));
            issueMaterial.renderQueue = 3382; issueMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            issueNode = NewStroke("Route problem segments", issueMaterial);
            routeNode = NewStroke("Planned navigation route", routeMaterial);
            vectorNode = NewStroke("Own vessel tactical vector", vectorMaterial);
            workspace = gameObject.AddComponent<VoyageWorkspace>();
            workspace.Initialize(this, owner, receiver, camera, frame);
            gameObject.AddComponent<OwnVesselPilot>().Initialize(camera, receiver);
            StartCoroutine(OpenStore());
        }

        /// <summary>
        /// Yields one frame before opening the store. The --uxv-smoke argument switches to the
        /// temporary cache folder and a separate file name. On failure store stays null and
        /// storeError holds the message that SavePlan shows.
        /// </summary>
        private IEnumerator OpenStore()
        {
            yield return null;
            try
            {
                bool smoke = System.Environment.GetCommandLineArgs().Contains("--uxv-smoke");
                string directory = smoke ? Application.temporaryCachePath : Application.persistentDataPath;
                store = new VoyageStore(System.IO.Path.Combine(directory, smoke ? "navigation-smoke.sqlite" : "navigation.sqlite"));
                saved = store.ListMetadata();
            }
            catch (System.Exception error) { storeError = "Tallennus ei käytettävissä: " + error.Message; }
        }

        /// <summary>
        /// Child object with an empty MeshFilter; Stroke and Redraw assign its mesh later.
        /// </summary>
        private GameObject NewStroke(string name, Material material)
        {
            GameObject node = new GameObject(name);
            node.transform.SetParent(transform, false);
            node.AddComponent<MeshFilter>();
            node.AddComponent<MeshRenderer>().sharedMaterial = material;
            return node;
        }
        private GeoPoint Local(VoyagePoint p) { return AisTraffic.Project(origin, new GeoPosition(p.lat, p.lon)); }
        private Vector3 World(VoyagePoint p) { GeoPoint local = Local(p); return new Vector3((float)local.X, 0, (float)local.Z); }
        /// <summary>
        /// Reverses the projection: distance is sqrt(x² + z²) and bearing is atan2(x, z) in degrees
        /// clockwise from +z. For example, (x = 100, z = 0) becomes a point 100 m away at bearing
        /// 90°. The timestamp is the current UTC time.
        /// </summary>
        private VoyagePoint Geographic(Vector3 p, bool simulated = false)
        {
            GeoPosition g = OpenCpnGeodesy.TravelWorld(origin, Math.Sqrt(p.x * p.x + p.z * p.z), Math.Atan2(p.x, p.z) * 180 / Math.PI);
            return new VoyagePoint { lat = g.Latitude, lon = g.Longitude, utc = System.DateTime.UtcNow.Ticks, simulated = simulated };
        }
        /// <summary>
        /// Each point is placed on the annotation surface and raised by the appearance lift, never
        /// below the lift itself. With lift 3, a surface y of -5 gives max(3, -2) = 3, and a
        /// surface y of 10 gives 13. The replaced mesh is destroyed so that redraws do not
        /// accumulate meshes.
        /// </summary>
        private void Stroke(GameObject node, ref Mesh previous, IEnumerable<Vector3> points)
        {
            S57Lines lines = new S57Lines();
            float lift = Plan.appearance?.aboveWater ?? 3f;
            lines.Add(points.Select(p => { Vector3 surface = ChartAnnotationSurface.Place(new Vector3(p.x, 0, p.z)); surface.y = Mathf.Max(lift, surface.y + lift); return surface; }).ToArray(), false, false);
            Mesh mesh = lines.Mesh();
            node.GetComponent<MeshFilter>().sharedMesh = mesh;
            if (previous != null) Destroy(previous); previous = mesh;
        }

        /// <summary>
        /// Validate runs first, so an invalid plan throws before any state changes; LoadPlan and
        /// the saved-list buttons catch that exception. The review flags are always reset, which is
        /// why Update sets them again after adopting a routed plan.
        /// </summary>
        public void SetPlan(VoyagePlan plan)
        {
            VoyageStore.Validate(plan);
            if (plan.appearance == null) plan.appearance = new RouteAppearance();
            revision++; Active = false; editing = false; Plan = plan; Plan.needsReview = true; Plan.landChecked = false; Plan.validationVersion = 0;
            // Clamped to the same 0.2–3 m range as the margin slider.
            margin = Mathf.Clamp(plan.margin, 0.2f, 3f); leg = 1;
            status = Plan.points.Count == 0 ? "Valitse lähtöpiste kartalta." : Plan.points.Count == 1
                ? "Lähtöpiste valittu. Valitse määränpää kartalta." : "Suunnitelma avattu. Laske vesireitti ennen nuotitusta.";
            Redraw();
        }
        public void AddWaypoint(Vector3 point)
        {
            // Hard cap of 1000 points; any click beyond it only changes the status text.
            if (Plan.points.Count >= 1000) { status = "Reitillä on jo 1000 pistettä."; return; }
            revision++;
            // Adding a point clears the issues and invalidates the land check, so the route has to
            // be routed again before it can be followed.
            Plan.points.Add(Geographic(point)); Plan.issues.Clear(); Plan.needsReview = true; Plan.landChecked = false; Plan.validationVersion = 0;
            status = Plan.points.Count == 1 ? "Lähtöpiste valittu. Valitse määränpää kartalta." : "Luonnospisteet valittu. Laske vesireitti ennen nuotitusta.";
            Plan.planningReport = status;
            Active = false;
            Redraw();
        }
        /// <summary>
        /// Same lift rule as Stroke, applied to a single point for the overlay positions.
        /// </summary>
        private Vector3 RoutePosition(Vector3 point)
        {
            float lift = Plan.appearance?.aboveWater ?? 3f;
            Vector3 surface = ChartAnnotationSurface.Place(new Vector3(point.x, 0, point.z));
            surface.y = Mathf.Max(lift, surface.y + lift);
            return surface;
        }
        /// <summary>
        /// A ready route is drawn solid in its own colour; anything else is drawn orange and
        /// dashed, 10 px on and 5 px off. The route line stays hidden until routing has validated
        /// it and found no land crossing, though accepted non-land issues still allow it.
        /// </summary>
        private void Redraw()
        {
            RouteAppearance appearance = Plan.appearance ?? (Plan.appearance = new RouteAppearance());
            bool ready = RouteReady;
            routeMaterial.color = ready ? appearance.colour : new Color(1f, .65f, .12f);
            routeMaterial.SetFloat("_Width", appearance.width); routeMaterial.SetFloat("_DashPixels", ready ? 0 : 10); routeMaterial.SetFloat("_GapPixels", ready ? 0 : 5);
            routeNode.SetActive(appearance.visible && Plan.landChecked && Plan.validationVersion == 1 &&
                !Plan.issues.Any(i => (i.problems & RouteProblem.Land) != 0) && Plan.points.Count >= 2);
            overlay.Visible = appearance.visible;
            overlay.ShowLegs = ready;
            overlay.Draft = !ready;
            overlay.ManualAcceptance = ready && AcceptedIssueCount > 0;
            overlay.Issues = Plan.issues;
            overlay.DiagnosticsStale = Plan.validationVersion != 1;
            overlay.Appearance = ready ? appearance : new RouteAppearance { colour = new Color(1f, .65f, .12f), pointShape = appearance.pointShape };
            Vector3[] positions = Plan.points.Select(p => RoutePosition(World(p))).ToArray();
            Stroke(routeNode, ref routeMesh, Plan.points.Select(World));
            // The overlay gives lifted world positions, but Geographic reads only x and z, so the
            // bearing is the geodesic initial bearing between the two map points.
            overlay.SetRoute(Plan.name, positions, (a, b) => { VoyagePoint fa = Geographic(a), fb = Geographic(b); return OpenCpnGeodesy.Inverse(
                new GeoPosition(fa.lat, fa.lon), new GeoPosition(fb.lat, fb.lon)).InitialBearingDegrees; });
            // Only unaccepted issues are drawn. Segment s joins positions[s] and positions[s + 1];
            // with 4 points, an issue spanning segments 2..3 draws 2→3 only, because 3 + 1 is not
            // below 4.
            S57Lines problems = new S57Lines();
            foreach (RouteIssue issue in Plan.issues.Where(i => !i.accepted))
                for (int segment = issue.firstSegment; segment <= issue.lastSegment && segment + 1 < positions.Length; segment++)
                    if (segment >= 0) problems.Add(new[] { positions[segment], positions[segment + 1] }, false, false);
            Mesh problemMesh = problems.Mesh();
            issueNode.GetComponent<MeshFilter>().sharedMesh = problemMesh;
            if (issueMesh != null) Destroy(issueMesh); issueMesh = problemMesh;
            // Drawn 2 px wider than the route so the red problem segments frame the route line.
            issueMaterial.SetFloat("_Width", appearance.width + 2f);
            issueNode.SetActive(appearance.visible && Plan.landChecked && Plan.validationVersion == 1 && ActiveIssueCount > 0);
        }

        /// <summary>
        /// Returns false for an index out of range, a land issue or a stale route, and true when
        /// the flag is unchanged or was changed. A failed save overwrites status but still returns
        /// true, because the in-memory change stands.
        /// </summary>
        public bool SetIssueAccepted(int index, bool accepted)
        {
            if (index < 0 || index >= Plan.issues.Count) return false;
            if (accepted && (Plan.issues[index].problems & RouteProblem.Land) != 0)
            {
                ReportRouting("Maa-alueen ylitystä ei voi hyväksyä. Muuta reittiä ja laske uudelleen.");
                return false;
            }
            if (accepted && (Planning || Plan.validationVersion != 1))
            {
                ReportRouting("Laske reitti uudelleen ennen ongelmakohdan hyväksymistä.");
                return false;
            }
            RouteIssue issue = Plan.issues[index];
            if (issue.accepted == accepted) return true;
            issue.accepted = accepted;
            // Stored as a round-trip ("o") ISO 8601 UTC string; ReadyRoute needs it non-empty for
            // an accepted issue to count.
            issue.acceptedUtc = accepted ? System.DateTime.UtcNow.ToString("o") : "";
            // Withdrawing an acceptance can make the route not ready, which stops active
            // following.
            if (!RouteReady) Active = false;
            status = ActiveIssueCount == 0
                ? "Kaikki ongelmakohdat hyväksytty käyttäjän kuittauksella. Nuotitus on käytettävissä."
                : "Avoimia ongelmakohtia " + ActiveIssueCount + " • hyväksyttyjä " + AcceptedIssueCount + ".";
            Plan.planningReport = status;
            Redraw();
            workspace?.Refresh();
            if (store != null)
            {
                try
                {
                    store.Save(Plan);
                    ReloadSaved();
                }
                catch (System.Exception error)
                {
                    status = "Kuittaus muutettu, mutta tallennus epäonnistui: " + error.Message;
                }
            }
            return true;
        }
        public void SetEditing(bool value) { editing = value; }
        /// <summary>
        /// The revision is raised even for manual plans, so a routing job already in flight is
        /// discarded; only automatic plans lose their validation and issues.
        /// </summary>
        public void HazardsChanged()
        {
            revision++;
            if (Plan.automatic)
            {
                Active = false;
                Plan.needsReview = true; Plan.landChecked = false; Plan.validationVersion = 0;
                Plan.issues.Clear();
                ReportRouting("Omia vaarakohteita muutettu. Reititä suunnitelma uudelleen.");
                Redraw();
            }
        }
        /// <summary>
        /// With geometry set, the plan is invalidated the same way AddWaypoint does; without it,
        /// the plan is only redrawn.
        /// </summary>
        public void RefreshPlan(bool geometry = false)
        {
            if (geometry)
            {
                revision++;
                Active = false;
                Plan.needsReview = true; Plan.landChecked = false; Plan.validationVersion = 0; Plan.issues.Clear();
                Plan.planningReport = "Reittiä muokattu. Laske reitti uudelleen päivittääksesi ongelmaosuudet.";
            }
            Redraw(); workspace?.Refresh();
        }
        /// <summary>
        /// Indices out of range are ignored silently for both move and remove.
        /// </summary>
        public void MoveWaypoint(int i, Vector3 point) { if (i >= 0 && i < Plan.points.Count) { Plan.points[i] = Geographic(point); RefreshPlan(true); } }
        public void RemoveWaypoint(int i) { if (i >= 0 && i < Plan.points.Count) { Plan.points.RemoveAt(i); RefreshPlan(true); } }
        /// <summary>
        /// A missing store yields an empty list instead of null.
        /// </summary>
        public void ReloadSaved() { saved = store?.ListMetadata() ?? new List<VoyagePlan>(); workspace?.RefreshSaved(); }
        /// <summary>
        /// When store is null, the resulting exception is caught and only its message appears in
        /// status.
        /// </summary>
        public void LoadPlan(string id) { try { SetPlan(store.Get(id)); } catch (System.Exception error) { status = error.Message; } }
        /// <summary>
        /// Deleting the open plan replaces it with an empty one, so the panel never shows a plan
        /// that is gone.
        /// </summary>
        public void DeletePlan(string id) { store?.DeletePlan(id); ReloadSaved(); if (Plan.id == id) SetPlan(new VoyagePlan()); }
        /// <summary>
        /// Reroutes while keeping the user's own waypoints, through PlanAutomatic(true).
        /// </summary>
        public void SmoothManual(float radius) { PlanAutomatic(true); }
        public void SavePlan()
        {
            if (store == null) { status = storeError; return; }
            try
            {
                // Draft comes from the plan's vessel when it has one, otherwise from the receiver.
                Plan.draft = Plan.vessel?.draft ?? gps.Draft; Plan.margin = margin;
                store.Save(Plan); ReloadSaved(); status = "Suunnitelma tallennettu SQLite-tietokantaan.";
            }
            catch (System.Exception error) { status = "Tallennus epäonnistui: " + error.Message; }
        }

        /// <summary>
        /// Setting nextTrackSave to 0 makes the first GPS tick save the track at once.
        /// </summary>
        public void StartTrack()
        {
            trace = new VoyagePlan
            {
                name = (gps.Simulating ? "SIMULAATIO " : "GPS-jälki ") + System.DateTime.Now.ToString("dd.MM. HH:mm"),
                kind = "track"
            };
            nextTrackSave = 0;
        }
        /// <summary>
        /// The final save happens before trace is cleared, because SaveTrack does nothing without a
        /// trace.
        /// </summary>
        public void StopTrack() { SaveTrack(); trace = null; }
        private void SaveTrack()
        {
            if (trace == null || store == null) return;
            try { store.Save(trace); saved = store.ListMetadata(); }
            catch (System.Exception error) { status = "Jäljen tallennus epäonnistui: " + error.Message; }
        }
        /// <summary>
        /// Simplifies the track in local metres with tolerance 5, then maps each kept point back to
        /// its original fix through a dictionary keyed on exact projected coordinates, so latitude,
        /// longitude and time are copied rather than recomputed. Duplicate coordinates keep the
        /// later fix, and any point not taken from the input would throw KeyNotFoundException.
        /// </summary>
        public VoyagePlan TrackAsRoute(VoyagePlan track)
        {
            Dictionary<Tuple<double, double>, VoyagePoint> source = new Dictionary<Tuple<double, double>, VoyagePoint>();
            foreach (VoyagePoint p in track.points) { GeoPoint l = Local(p); source[Tuple.Create(l.X, l.Z)] = p; }
            List<GeoPoint> simplified = VoyageGuidance.Simplify(track.points.Select(Local).ToArray(), 5);
            VoyagePlan route = new VoyagePlan { name = track.name + " • reitti", draft = gps.Draft, margin = margin };
            foreach (GeoPoint p in simplified)
            {
                VoyagePoint original = source[Tuple.Create(p.X, p.Z)];
                route.points.Add(new VoyagePoint { lat = original.lat, lon = original.lon, utc = original.utc, simulated = original.simulated });
            }
            return route;
        }
        /// <summary>
        /// Following needs at least two points and a ready route; it restarts at leg 1 and clears
        /// lastSpeech so the first instruction is spoken again.
        /// </summary>
        public void Activate()
        {
            if (Plan.points.Count < 2) { status = "Reitti tarvitsee vähintään kaksi pistettä."; return; }
            if (!RouteReady) { ReportRouting("Reitillä on avoimia ongelmakohtia tai tarkistus puuttuu. Muokkaa ja tarkista reitti tai hyväksy ongelmakohdat reittistudiossa."); return; }
            editing = false; Active = true; leg = 1; show = true; lastSpeech = "";
            status = AcceptedIssueCount > 0 ? "Seurataan käyttäjän hyväksymää reittiä • " + AcceptedIssueCount + " kuitattua poikkeamaa." : "Seurataan reittiehdotusta • tarkista nuotit ja karttatiedot.";
        }
        /// <summary>
        /// Invalidates the plan and redraws before its checks, so every early return leaves an
        /// unvalidated route. The worker lambda captures only locals, including a JSON round-trip
        /// copy of the vessel, so later edits to Plan or to the workspace vessel cannot change a
        /// job already running.
        /// </summary>
        public void PlanAutomatic(bool preserveWaypoints = false)
        {
            if (Planning) return;
            Active = false; Plan.needsReview = true; Plan.landChecked = false; Plan.validationVersion = 0; Redraw();
            if (Plan.points.Count < 2 || overview.Marine == null || !overview.Marine.Loaded)
            { ReportRouting("Valitse lähtö ja päätepiste. ENC-aineiston pitää olla ladattu."); return; }
            if (!overview.Marine.RoutingReady)
            { ReportRouting("Alkuperäisiä S-57-reititysalueita ladataan. Kokeile Laske vesireitti -painiketta hetken kuluttua."); return; }
            EncData data = overview.Marine.Data;
            WaterwayBundle ways = overview.Waterways?.Data;
            Vector3 start = World(Plan.points[0]), end = World(Plan.points[Plan.points.Count - 1]);
            PlanningVessel selectedVessel = Plan.vessel ?? workspace.Vessel;
            try { PersonalNavigationValidation.Vessel(selectedVessel); }
            catch (System.Exception error) { ReportRouting(error.Message); return; }
            PlanningVessel vessel = JsonUtility.FromJson<PlanningVessel>(JsonUtility.ToJson(selectedVessel));
            Plan.vessel = vessel; float safety = margin;
            // Preserving waypoints forces Direct, ignoring the plan's stored preference.
            RoutePreference preference = preserveWaypoints ? RoutePreference.Direct : Plan.preference;
            IList<Vector3> hazards = workspace.RoutingHazards();
            RoutingConditions weather = GetComponent<NavigationEnvironment>()?.Conditions;
            Vector3[] manual = preserveWaypoints ? Plan.points.Select(World).ToArray() : null;
            status = preserveWaypoints ? "Tarkistetaan ja pehmennetään omat reittipisteet…" : "Haetaan S-57-vesireittiä • haku laajenee tarvittaessa koko aineistoon • " + preference.ToString() + "…";
            editing = false;
            Plan.planningReport = status;
            show = true;
            // Update compares this snapshot with revision; any edit made before the job finishes
            // makes its result stale.
            planningRevision = revision;
            LandSurfaceGeometry land = overview.Land?.Surface;
            planning = Task.Run(() => VoyageRouting.Plan(data, ways, origin, start, end,
                vessel, safety, preference, hazards, weather, manual, land));
        }
        /// <summary>
        /// Mirrors the message into status, the plan report and the workspace, then opens the panel
        /// so the message is seen.
        /// </summary>
        private void ReportRouting(string message)
        {
            status = message; Plan.planningReport = message;
            if (workspace != null) workspace.Status = message;
            show = true;
        }

        /// <summary>
        /// Order per frame: reap the speech process, adopt a finished routing job, handle map
        /// clicks and night mode, then run the status block at most once a second.
        /// </summary>
        private void Update()
        {
            // A non-zero exit turns speech off so failures are not repeated; the process is
            // disposed either way so that Say can start another.
            if (speaker != null && speaker.HasExited) { if (speaker.ExitCode != 0) { speech = false; status = "Ääniohjeen lukeminen epäonnistui. Tarkista Windowsin puheääni."; } speaker.Dispose(); speaker = null; }
            if (planning != null && planning.IsCompleted)
            {
                // planning is cleared before the result is examined, so a new job can start on the
                // same frame.
                Task<VoyageRouting.Result> finished = planning; planning = null;
                if (finished.IsFaulted)
                    ReportRouting("Reititys epäonnistui: " + finished.Exception.GetBaseException().Message);
                else if (planningRevision == revision)
                {
                    VoyageRouting.Result result = finished.Result;
                    if (result.Points.Count > 0)
                    {
                        VoyagePlan existing = Plan;
                        VoyagePlan routed = new VoyagePlan
                        {
                            id = existing.id,
                            name = existing.name,
                            appearance = existing.appearance,
                            vessel = existing.vessel ?? workspace.Vessel,
                            preference = existing.preference,
                            automatic = true,
                            landChecked = true,
                            validationVersion = 1,
                            draft = (existing.vessel ?? workspace.Vessel).draft,
                            margin = margin,
                            needsReview = result.NeedsReview,
                            planningReport = result.Message,
                            issues = result.Issues
                        };
                        foreach (Vector3 p in result.Points) routed.points.Add(Geographic(p));
                        SetPlan(routed);
                        Plan.landChecked = true; Plan.validationVersion = 1;
                        Plan.needsReview = result.NeedsReview; Redraw();
                    }
                    else { Plan.landChecked = false; Plan.validationVersion = 0; Plan.issues.Clear(); Redraw(); }
                    ReportRouting(result.Message);
                }
            }
            // A left click adds a route point only while editing, with no Shift, Ctrl or Alt held,
            // when the pointer is outside every panel and control, and when the ray hits the chart
            // surface within 1.2e8 units.
            if (editing && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift) && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl) &&
                !VoyageWorkspace.OverPanel(Input.mousePosition) && !OwnVesselPilot.OverPanel(Input.mousePosition) &&
                Input.GetMouseButtonDown(0) && !Input.GetKey(KeyCode.RightAlt) && !Input.GetKey(KeyCode.LeftAlt) && !OverPanel(Input.mousePosition) &&
                !MapMouseNavigation.OverPanel(Input.mousePosition, new Rect(12, 12, 390, Screen.height - 24), Screen.height) &&
                !MapViewportRig.OverControls(Input.mousePosition) &&
                SurfaceCamera.Raycast(MapViewportRig.PointerCamera(cameraView, Input.mousePosition).ScreenPointToRay(Input.mousePosition), out Vector3 chart, 1.2e8f)) workspace.AddRoutePoint(chart);
            // Adds NavigationNight to viewports that lack it only while night is active, and
            // toggles enabled on existing ones to match.
            if (NavigationNight.Active || appliedNight) { foreach (Camera viewport in MapViewportRig.Cameras(cameraView)) {
                NavigationNight night = viewport == null ? null : viewport.GetComponent<NavigationNight>();
                if (viewport != null && night == null && NavigationNight.Active) night = viewport.gameObject.AddComponent<NavigationNight>();
                if (night != null && night.enabled != NavigationNight.Active) night.enabled = NavigationNight.Active;
            } appliedNight = NavigationNight.Active; }
            if (Time.unscaledTime < nextStatus) return;
            nextStatus = Time.unscaledTime + 1;
            Vector3 boat;
            bool gpsAvailable = gps.TryPosition(out boat);
            // A fix is appended when the track is empty, or when it is newer than the last point
            // and either at least 2 m away or more than 100000000 ticks (10 s) later. A boat
            // standing still therefore logs one point every 10 s.
            if (trace != null && gpsAvailable)
            {
                if (trace.points.Count == 0 || (trace.points[trace.points.Count - 1].utc < gps.Fix.Received.Ticks &&
                    (Local(trace.points[trace.points.Count - 1]).Distance(new GeoPoint(boat.x, boat.z)) >= 2 ||
                    gps.Fix.Received.Ticks - trace.points[trace.points.Count - 1].utc > 100000000L)))
                    trace.points.Add(new VoyagePoint { lat = gps.Fix.Latitude, lon = gps.Fix.Longitude,
                        utc = gps.Fix.Received.Ticks, simulated = gps.Simulating });
                if (Time.unscaledTime >= nextTrackSave) { nextTrackSave = Time.unscaledTime + 10; SaveTrack(); }
            }
            float course;
            // Draws only above 0.2 kn. Knots times 0.514444 gives m/s, and times 120 s gives a
            // two-minute vector; at 10 kn that is about 617 m.
            if (gpsAvailable && gps.TryCourse(out course) && !double.IsNaN(gps.Fix.Speed) && gps.Fix.Speed > .2)
            {
                GeoPosition projected = OpenCpnGeodesy.TravelWorld(new GeoPosition(gps.Fix.Latitude, gps.Fix.Longitude), gps.Fix.Speed * .514444 * 120, gps.Fix.Course);
                GeoPoint projectedLocal = AisTraffic.Project(origin, projected);
                Stroke(vectorNode, ref vectorMesh, new[] { boat, new Vector3((float)projectedLocal.X, 0, (float)projectedLocal.Z) });
                vectorNode.SetActive(true);
            }
            else vectorNode.SetActive(false);
            Warnings.Clear();
            // Without a position, the GPS warning is raised only while following, recording,
            // connected or simulating, and the tick ends early, so the caveat and every other
            // check are skipped.
            if (!gpsAvailable)
            {
                if (Active || Recording || gps.Connected || gps.Simulating)
                {
                    string message = "GPS puuttuu tai sijainti on yli 5 sekuntia vanha.";
                    Warnings.Add(message);
                    if (speech && lastSpeech != message && Time.unscaledTime >= nextSpeech) { Say(message); lastSpeech = message; nextSpeech = Time.unscaledTime + 15; }
                }
                return;
            }
            // Built once, the first time Marine data is loaded, off the main thread; the checks
            // below wait until the task has run to completion.
            if (sourceBottom == null && overview.Marine != null && overview.Marine.Loaded)
            {
                EncData data = overview.Marine.Data;
                sourceBottom = Task.Run(() => new LandSurfaceGeometry(
                    data.seabedVertices.Select(p => new LandVertex { x = p.x, z = p.z, elevation = -p.depth }).ToArray(),
                    data.seabedTriangles, 1f, false));
            }
            GeoPoint local = new GeoPoint(boat.x, boat.z);
            if (Active)
            {
                guidance = new LegGuidance(Local(Plan.points[leg - 1]), Local(Plan.points[leg]), local);
                // On arriving within the radius the next leg starts and lastSpeech is cleared, so
                // the new instruction is spoken. On the last leg following stops and the tick
                // ends; Warnings is still empty at that point.
                if (guidance.Arrived(arrival))
                {
                    if (leg + 1 < Plan.points.Count)
                    {
                        leg++;
                        guidance = new LegGuidance(Local(Plan.points[leg - 1]), Local(Plan.points[leg]), local);
                        lastSpeech = "";
                    }
                    else
                    {
                        Active = false;
                        status = "Saavuit reitin päätepisteeseen.";
                        Say(status);
                        return;
                    }
                }
                // Geodesic bearing from the raw fix to the active waypoint, not one derived from
                // local coordinates.
                trueBearing = OpenCpnGeodesy.Inverse(new GeoPosition(gps.Fix.Latitude, gps.Fix.Longitude),
                    new GeoPosition(Plan.points[leg].lat, Plan.points[leg].lon)).InitialBearingDegrees;
                // Distance left on the current leg plus every later leg, in local metres. ETA is
                // in seconds at the current speed, and NaN at or below 0.2 kn.
                remaining = guidance.Distance;
                for (int i = leg + 1; i < Plan.points.Count; i++)
                    remaining += Local(Plan.points[i - 1]).Distance(Local(Plan.points[i]));
                eta = !double.IsNaN(gps.Fix.Speed) && gps.Fix.Speed > .2 ? remaining / (gps.Fix.Speed * .514444) : double.NaN;
                if (Math.Abs(guidance.Xte) > xteLimit) Warnings.Add("Reittipoikkeama " + Math.Abs(guidance.Xte).ToString("F0") + " metriä.");
            }
            if (!gps.Fix.CourseFresh(DateTime.UtcNow)) Warnings.Add("Liikesuunta ei ole käytettävissä.");
            if (gps.Fix.Speed > speedLimit) Warnings.Add("Oma nopeus ylittää asetetun " + speedLimit.ToString("F0") + " solmun rajan.");
            // Samples 9 points at 0, 25, …, 200 m toward the next waypoint when following,
            // otherwise 200 m along a fresh course, otherwise at the boat itself. MoveTowards caps
            // the probe at 200 m. Negated heights are depths, and the shallow limit is draft +
            // margin + 0.3; with a 1.5 m draft and a 0.5 m margin that is 2.3 m.
            if (sourceBottom != null && sourceBottom.Status == TaskStatus.RanToCompletion)
            {
                bool gap = false; float deepest = float.PositiveInfinity;
                Vector3 ahead = boat;
                if (Active) ahead = World(Plan.points[leg]);
                else if (gps.Fix.CourseFresh(DateTime.UtcNow))
                {
                    GeoPosition probe = OpenCpnGeodesy.TravelWorld(new GeoPosition(gps.Fix.Latitude, gps.Fix.Longitude), 200, gps.Fix.Course);
                    GeoPoint probeLocal = AisTraffic.Project(origin, probe); ahead = new Vector3((float)probeLocal.X, 0, (float)probeLocal.Z);
                }
                Vector3 target = Vector3.MoveTowards(boat, ahead, 200);
                for (int i = 0; i <= 8; i++)
                {
                    Vector3 point = Vector3.Lerp(boat, target, i / 8f);
                    if (sourceBottom.Result.TryHeight(point.x, point.z, out float height)) deepest = Mathf.Min(deepest, -height);
                    else gap = true;
                }
                if (gap) Warnings.Add("Syvyystietoa puuttuu aluksen edestä.");
                // If every sample falls in a gap, deepest stays +∞ and only the missing-data
                // warning appears.
                if (deepest < gps.Draft + margin + 0.3f) Warnings.Add("Matala vesi edessä: ENC-pohja-arvio " + deepest.ToString("F1") + " m.");
            }
            else Warnings.Add("Syvyysvaroitusten lähdemalli ei vielä käytettävissä.");
            // Compares squared distances: 150 m for rocks, wrecks and obstructions, 500 m for
            // bridges. The bridge VERCLR value is parsed with the invariant culture and warns
            // below airDraft + 0.5, so 3.5 m at the default 3 m. break limits this loop to one
            // warning per tick.
            if (overview.Marine != null)
            {
                foreach (EncFeature feature in overview.Marine.Data.features.Where(f =>
                    f.isPoint || f.kind == "BRIDGE"))
                {
                    float dx = feature.x - boat.x, dz = feature.z - boat.z, d = dx * dx + dz * dz;
                    if (d < 150f * 150f && (feature.kind == "UWTROC" || feature.kind == "WRECKS" || feature.kind == "OBSTRN"))
                    { Warnings.Add("Kivi, hylky tai este lähellä: " + feature.kind); break; }
                    if (d < 500f * 500f && feature.kind == "BRIDGE")
                    {
                        Match match = Regex.Match(feature.attributes ?? "", "\"VERCLR\"\\s*:\\s*([0-9.]+)");
                        float clearance;
                        if (match.Success && float.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out clearance) && clearance < airDraft + .5f)
                        { Warnings.Add("Sillan alikulkukorkeus " + clearance.ToString("F1") + " m ei riitä asetettuun ilmasyväykseen."); break; }
                    }
                }
            }
            if (VoyageRouting.Restricted(overview.Marine?.Data, boat)) Warnings.Add("Rajoitus-, sotilas- tai luotaamaton alue aluksen kohdalla.");
            // The y component of each hazard is used as a radius in metres, on top of a 50 m
            // buffer, measured in the x/z plane.
            if (workspace.RoutingHazards().Any(h => Vector2.Distance(new Vector2(h.x, h.z), new Vector2(boat.x, boat.z)) < h.y + 50))
                Warnings.Add("Oma kivi, kari tai vaarakohde lähellä.");
            CheckTraffic(local);
            // Always last, which is what HasAlert and the announcement rule depend on.
            Warnings.Add("Vedenkorkeutta ja kartan ajantasaisuutta ei vahvistettu.");
            // More than one entry means index 0 is a real warning; otherwise the route instruction
            // is spoken while following. Identical repeats and anything within 15 s of the last
            // announcement are suppressed.
            string announcement = Warnings.Count > 1 ? Warnings[0] : Active ? Instruction() : "";
            if (speech && announcement.Length > 0 && announcement != lastSpeech && Time.unscaledTime >= nextSpeech)
            { Say(announcement); lastSpeech = announcement; nextSpeech = Time.unscaledTime + 15; }
        }
        /// <summary>
        /// Closest-point-of-approach test with east = sin(course) and north = cos(course), in m/s.
        /// tcpa = -(r·v)/|v|² for relative position r and relative velocity v, and the warning
        /// fires when 0 ≤ tcpa ≤ 600 s and |r + v·tcpa| &lt; 150 m. For example, a target 1000 m
        /// north closing head-on at 10 m/s gives tcpa 100 s and CPA 0. Targets older than 30 s or
        /// farther than 5 km are skipped, and only the first match is reported.
        /// </summary>
        private void CheckTraffic(GeoPoint own)
        {
            if (overview.Ais == null || double.IsNaN(gps.Fix.Speed) || double.IsNaN(gps.Fix.Course)) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            GeoPoint ownVelocity = new GeoPoint(Math.Sin(gps.Fix.Course * Math.PI / 180) * gps.Fix.Speed * .514444, Math.Cos(gps.Fix.Course * Math.PI / 180) * gps.Fix.Speed * .514444);
            foreach (AisTarget target in overview.Ais.Traffic.Targets)
            {
                if (target.AgeSeconds(now) > 30 || double.IsNaN(target.SpeedKnots) || double.IsNaN(target.Course)) continue;
                GeoPoint c = AisTraffic.Project(origin, new GeoPosition(target.Latitude, target.Longitude));
                if (c.Distance(own) > 5000) continue;
                double rx = c.X - own.X, rz = c.Z - own.Z;
                double vx = Math.Sin(target.Course * Math.PI / 180) * target.SpeedKnots * .514444 - ownVelocity.X;
                double vz = Math.Cos(target.Course * Math.PI / 180) * target.SpeedKnots * .514444 - ownVelocity.Z;
                double den = vx * vx + vz * vz;
                // When the relative speed is almost zero, tcpa becomes 0 and the current
                // separation decides.
                double tcpa = den < .001 ? 0 : -(rx * vx + rz * vz) / den;
                if (tcpa >= 0 && tcpa <= 600 && Math.Sqrt((rx + vx * tcpa) * (rx + vx * tcpa) + (rz + vz * tcpa) * (rz + vz * tcpa)) < 150)
                { Warnings.Add("AIS-lähestymisvaroitus: " + target.Name + " • TCPA " + (tcpa / 60).ToString("F1") + " min."); return; }
            }
        }
        /// <summary>
        /// The bearing is zero-padded to three digits, so 7.4° reads 007. Within 300 m of the
        /// waypoint, when a further leg exists, the turn between the two legs is added, with a
        /// positive value meaning right.
        /// </summary>
        private string Instruction()
        {
            if (!Active || Plan.points.Count <= leg) return status;
            string text = "Seuraa suuntimaa " + trueBearing.ToString("000") + " astetta. ";
            if (guidance.Distance < 300 && leg + 1 < Plan.points.Count)
            {
                VoyagePoint previous = Plan.points[leg - 1], active = Plan.points[leg], following = Plan.points[leg + 1];
                double turn = VoyageGuidance.Turn(
                    OpenCpnGeodesy.Inverse(new GeoPosition(previous.lat, previous.lon), new GeoPosition(active.lat, active.lon)).InitialBearingDegrees,
                    OpenCpnGeodesy.Inverse(new GeoPosition(active.lat, active.lon), new GeoPosition(following.lat, following.lon)).InitialBearingDegrees);
                text += "Seuraava käännös " + (turn >= 0 ? "oikealle " : "vasemmalle ") + Math.Abs(turn).ToString("F0") + " astetta.";
            }
            return text;
        }
        /// <summary>
        /// Only one speech process runs at a time, and new text is dropped while it speaks. The
        /// text is embedded as Base64 UTF-8 so quotes cannot break the script, and the script
        /// itself is passed as Base64 UTF-16LE, which -EncodedCommand requires. A fi-FI voice is
        /// selected when one is installed, and Update checks the exit code.
        /// </summary>
        private void Say(string text)
        {
            if (!speech || (speaker != null && !speaker.HasExited)) return;
            try
            {
                string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                string script = "$ErrorActionPreference='Stop'; Add-Type -AssemblyName System.Speech; $s=New-Object System.Speech.Synthesis.SpeechSynthesizer; $v=$s.GetInstalledVoices() | Where-Object {$_.Enabled -and $_.VoiceInfo.Culture.Name -eq 'fi-FI'} | Select-Object -First 1; if($v){$s.SelectVoice($v.VoiceInfo.Name)}; $s.Speak([Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + encoded + "'))); $s.Dispose()";
                speaker = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script))) { UseShellExecute = false, CreateNoWindow = true });
            }
            catch (System.Exception error) { status = "Ääniohje ei käytettävissä: " + error.Message; }
        }

        public void DrawGuidanceSettings()
        {
            GUILayout.Label("Syväys " + gps.Draft.ToString("F1") + " m • kölin alle " + margin.ToString("F1") + " m");
            // The margin feeds routing, so any change invalidates the route through
            // RefreshPlan(true).
            float oldMargin = margin; margin = GUILayout.HorizontalSlider(margin, .2f, 3);
            if (oldMargin != margin) RefreshPlan(true);
            GUILayout.Label("Saapumisraja " + arrival.ToString("F0") + " m"); arrival = GUILayout.HorizontalSlider(arrival, 5, 100);
            GUILayout.Label("Reittipoikkeaman raja " + xteLimit.ToString("F0") + " m"); xteLimit = GUILayout.HorizontalSlider(xteLimit, 10, 200);
            GUILayout.Label("Oma nopeusraja " + speedLimit.ToString("F0") + " kn"); speedLimit = GUILayout.HorizontalSlider(speedLimit, 2, 35);
            GUILayout.Label("Ilmasyväys " + airDraft.ToString("F1") + " m"); airDraft = GUILayout.HorizontalSlider(airDraft, .5f, 25);
        }

        /// <summary>
        /// Stopping simulation also stops and saves any track. A new simulation starts at the first
        /// route point, else at the viewport centre, else at the origin.
        /// </summary>
        public void DrawVesselActions()
        {
            if (GUILayout.Button(gps.Simulating ? "Lopeta GPS-simulaatio" : "Aja omaa venettä • GPS-simulaatio")) { GUI.FocusControl(null);
                if (gps.Simulating) { StopTrack(); gps.SetSimulation(false, Vector3.zero); }
                else
                {
                    Vector3 seed = Plan.points.Count > 0 ? World(Plan.points[0]) : MapViewportRig.Current != null ? MapViewportRig.Current.Centre(0) : Vector3.zero;
                    gps.SetSimulation(true, seed); MapViewportRig.Current?.FollowOwn(0, true);
                }
                show = true;
            }
            if (gps.Simulating) GUILayout.Label("SIMULAATIO: ↑ kiihdytä, ↓ hidasta, ← / → ohjaa, välilyönti pysäytä.");
            if (GUILayout.Button(Recording ? "Lopeta ja tallenna GPS-jälki" : "Aloita GPS-jäljen tallennus"))
            { if (Recording) StopTrack(); else StartTrack(); }
        }

        public void DrawDisplayModes()
        {
            NavigationNight.Active = GUILayout.Toggle(NavigationNight.Active, "Punainen yötila");
            if (NavigationNight.Active) NavigationNight.Brightness = GUILayout.HorizontalSlider(NavigationNight.Brightness, .15f, .8f);
            bool wasTactical = tactical;
            tactical = GUILayout.Toggle(tactical, "Taktinen näkymä • karsi taustatietoja");
            // Mirrors the tactical toggle into both chart layers only when it changes.
            if (tactical != wasTactical) { overview.Marine?.SetTactical(tactical); overview.Waterways?.SetTactical(tactical); }
            GUILayout.Label("Punainen vektori: oman veneen 2 min liike-ennuste.");
        }

        public void DrawMenu()
        {
            workspace?.DrawMenu();
            if (GUILayout.Button(show ? "Piilota mittarit ja reitinohjaus" : "Näytä mittarit ja reitinohjaus")) show = !show;
            // Edits the plan name in place; it is stored on the next save.
            Plan.name = GUILayout.TextField(Plan.name);
            GUILayout.Label(Plan.points.Count + " reittipistettä • WGS84");
            if (GUILayout.Button("Uusi reitti")) { SetPlan(new VoyagePlan()); editing = true; show = true; }
            if (GUILayout.Button(editing ? "Lopeta pisteiden lisääminen" : "Lisää reittipisteitä karttaa napsauttamalla")) { editing = !editing; show = true; }
            if (Plan.points.Count > 0 && GUILayout.Button("Poista viimeinen piste"))
                RemoveWaypoint(Plan.points.Count - 1);
            Vector3 boat;
            if (gps.TryPosition(out boat) && GUILayout.Button("Oma sijainti reittipisteeksi")) AddWaypoint(boat);
            // Disabled while routing runs or with fewer than two points; the previous GUI.enabled
            // state is restored right after the button.
            bool wasEnabled = GUI.enabled; GUI.enabled = wasEnabled && !Planning && Plan.points.Count >= 2;
            if (GUILayout.Button(Planning ? "Lasketaan vesireittiä…" : "Laske vesireitti")) workspace.RecalculateRoute(); GUI.enabled = wasEnabled;
            if (GUILayout.Button("Tallenna suunnitelma")) SavePlan();
            if (GUILayout.Button(Active ? "Lopeta nuotitus" : "Aloita nuotitus")) { if (Active) Active = false; else Activate(); }
            speech = GUILayout.Toggle(speech, "Nuotituksen ääneen lukeminen");
            if (speech && GUILayout.Button("Lue nykyinen nuotti")) Say(Instruction());
            if (storeError.Length > 0) GUILayout.Label(storeError);
            // Lists at most 20 saved items; a saved track is converted with TrackAsRoute before
            // SetPlan, so it opens as a new route.
            foreach (VoyagePlan item in saved.Take(20)) if (GUILayout.Button((item.kind == "track" ? "Jälki → reitti: " : "Avaa: ") + item.name))
            {
                try { VoyagePlan loaded = store.Get(item.id); SetPlan(loaded.kind == "track" ? TrackAsRoute(loaded) : loaded); }
                catch (System.Exception error) { status = "Avaaminen epäonnistui: " + error.Message; }
            }
        }

        /// <summary>
        /// When hidden, only the toggle and any alert strip are drawn; skin and colour are restored
        /// on both paths.
        /// </summary>
        private void OnGUI()
        {
            if (!show)
            {
                GUISkin previousSkin0 = GUI.skin; if (MapSettingsMenu.SharedSkin != null) GUI.skin = MapSettingsMenu.SharedSkin;
                if (GUI.Button(ToggleBounds, "Mittarit ja reitinohjaus")) show = true;
                if (HasAlert)
                {
                    Color previous = GUI.color; GUI.color = NavigationNight.Active ? new Color(0.8f, 0.1f, 0.07f) : new Color(1, .6f, .4f);
                    if (GUI.Button(AlertBounds, "! " + Warnings[0])) show = true;
                    GUI.color = previous;
                }
                GUI.skin = previousSkin0;
                return;
            }
            GUISkin previousSkin = GUI.skin; Color previousColor = GUI.color;
            if (MapSettingsMenu.SharedSkin != null) GUI.skin = MapSettingsMenu.SharedSkin;
            if (NavigationNight.Active) GUI.color = new Color(0.9f, 0.18f, 0.16f);
            // Rounded background with an 8 px corner radius, in a dark red palette at night.
            GUI.DrawTexture(Bounds, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0, NavigationNight.Active ? new Color(.065f, .005f, .007f) : new Color(.055f, .085f, .12f), 0, 8);
            GUILayout.BeginArea(new Rect(Bounds.x + 12, Bounds.y + 10, Bounds.width - 24, Bounds.height - 20));
            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.Label(gps.Simulating ? "SIMULAATIO • MITTARIT" : "MITTARIT JA REITINOHJAUS");
            if (GUILayout.Button("Piilota sivupaneeli")) show = false;
            DrawInstruments();
            GUILayout.Label(Plan.name);
            GUILayout.Label(editing ? "Napsauta kartalle reittipisteet." : status);
            if (Active)
            {
                // Shows the current leg against the number of legs, which is one less than the
                // number of points.
                GUILayout.Label("NUOTTI " + leg + " / " + (Plan.points.Count - 1));
                Rect progress = GUILayoutUtility.GetRect(100, 12);
                GUI.DrawTexture(progress, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0,
                    NavigationNight.Active ? new Color(.12f, .005f, .005f) : new Color(.12f, .18f, .24f), 0, 4);
                // Fills the bar by Along / Length clamped to 0–1, and draws it empty for a
                // zero-length leg.
                GUI.DrawTexture(new Rect(progress.x, progress.y, progress.width * Mathf.Clamp01(guidance.Length > 0 ? (float)(guidance.Along / guidance.Length) : 0), progress.height),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0,
                    NavigationNight.Active ? new Color(.5f, .02f, .02f) : new Color(.06f, .65f, .75f), 0, 4);
                if (bearingStyle == null) bearingStyle = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold };
                bearingStyle.normal.textColor = NavigationNight.Active ? new Color(0.8f, .12f, .1f) : new Color(.85f, .97f, 1f);
                GUILayout.Label(trueBearing.ToString("000") + "°", bearingStyle);
                GUILayout.Label("Tosisuuntima seuraavaan pisteeseen");
                GUILayout.Label("Seuraava piste " + guidance.Distance.ToString("F0") + " m");
                // A positive XTE is labelled as right of the route, anything else as left.
                GUILayout.Label("XTE " + guidance.Xte.ToString("F0") + " m • " + (guidance.Xte > 0 ? "oikealla" : "vasemmalla"));
                // Metres are divided by 1852 to give nautical miles; ETA adds the seconds to the
                // local clock.
                GUILayout.Label("Jäljellä " + (remaining / 1852).ToString("F2") + " NM");
                GUILayout.Label("ETA " + (double.IsNaN(eta) ? "—" : DateTime.Now.AddSeconds(eta).ToString("HH:mm")));
                GUILayout.Label(Instruction());
            }
            Vector3 boat;
            if (gps.TryPosition(out boat)) GUILayout.Label("SOG " + gps.Fix.Speed.ToString("F1") + " kn • COG " + gps.Fix.Course.ToString("000") + "°");
            if (Recording) GUILayout.Label("Tallennetaan jälkeä • " + trace.points.Count + " sijaintia");
            foreach (string warning in Warnings) { Color previous = GUI.color; GUI.color = NavigationNight.Active ? new Color(1, .3f, .2f) : new Color(1, .58f, .35f); GUILayout.Label("⚠ " + warning); GUI.color = previous; }
            GUILayout.EndScrollView(); GUILayout.EndArea(); GUI.skin = previousSkin; GUI.color = previousColor;
        }

        /// <summary>
        /// Speed is shown only if the motion data is under 5 s old and not stamped in the future.
        /// The chart depth appears only where the seabed height is at or below zero and the land
        /// surface has no height there.
        /// </summary>
        private void DrawInstruments()
        {
            void Metric(string title, string value) { GUILayout.Label(title); GUILayout.Label(value, instrumentValue); }
            if (instrumentValue == null) instrumentValue = new GUIStyle(GUI.skin.label) { fontSize = 32, fontStyle = FontStyle.Bold };
            instrumentValue.normal.textColor = NavigationNight.Active ? new Color(.9f, .16f, .12f) : Color.white;
            DateTime now = DateTime.UtcNow; Vector3 boat;
            bool gpsAvailable = gps.TryPosition(out boat);
            bool freshMotion = gpsAvailable && (now - gps.Fix.MotionReceived).TotalSeconds >= 0 && (now - gps.Fix.MotionReceived).TotalSeconds < 5;
            GUILayout.BeginHorizontal(); GUILayout.BeginVertical("box");
            Metric("NOPEUS • SOG", freshMotion && !double.IsNaN(gps.Fix.Speed) ? gps.Fix.Speed.ToString("F1") + " kn" : "— kn");
            GUILayout.EndVertical(); GUILayout.BeginVertical("box");
            Metric("SUUNTA • COG", gpsAvailable && gps.Fix.CourseFresh(now) ? NavigationReadout.Degrees(gps.Fix.Course) : "—°");
            GUILayout.EndVertical(); GUILayout.EndHorizontal();
            GUILayout.BeginVertical("box");
            Metric("KAIKULUOTAIN • ANTURIN ALAPUOLELLE", gps.Fix.DepthFresh(now) ? gps.Fix.Depth.ToString("F1") + " m" : "— m");
            float bottom = 0; bool knownWater = gpsAvailable && sourceBottom != null && sourceBottom.Status == TaskStatus.RanToCompletion &&
                sourceBottom.Result.TryHeight(boat.x, boat.z, out bottom) && bottom <= 0;
            if (knownWater && overview.Land?.Surface != null && overview.Land.Surface.TryHeight(boat.x, boat.z, out float _)) knownWater = false;
            GUILayout.Label("ENC-pohja-arvio: " + (knownWater ? (-bottom).ToString("F1") + " m" : "— m"));
            GUILayout.Label("Karttatasosta • ei kaikuluotainmittaus eikä vedenkorkeuskorjausta");
            GUILayout.EndVertical();
            Rect profile = GUILayoutUtility.GetRect(100, 135); GUI.Box(profile, GUIContent.none);
            if (!Active || !gpsAvailable) { GUI.Label(new Rect(profile.x + 12, profile.y + 50, profile.width - 24, 40), "Reittikäytävä näkyy aktiivisen nuotituksen aikana."); return; }
            Vector2 top = new Vector2(profile.center.x, profile.y + 24);
            // XTE is scaled by max(10, xteLimit), clamped to ±1 and multiplied by 32% of the
            // width; XTE 25 with limit 50 on a 300 px box moves the corridor base 48 px to the
            // left.
            float offset = Mathf.Clamp((float)(guidance.Xte / Math.Max(10, xteLimit)), -1, 1) * profile.width * .32f;
            Vector2 bottomPoint = new Vector2(profile.center.x - offset, profile.yMax - 18);
            Color color = NavigationNight.Active ? new Color(0.85f, .1f, .08f) : new Color(.05f, .7f, .9f);
            for (int i = -2; i <= 2; i++) RouteNavigationOverlay.Stroke(top + Vector2.right * i * 12, bottomPoint + Vector2.right * i * profile.width * .2f, color, i == 0 ? 3 : 1);
            RouteNavigationOverlay.Glyph(new Vector2(profile.center.x, profile.yMax - 24), 2, NavigationNight.Active ? color : Color.white);
            GUI.Label(new Rect(profile.x + 8, profile.y + 2, profile.width - 16, 24), "REITTIKÄYTÄVÄ • XTE " + guidance.Xte.ToString("F0") + " m");
        }

        /// <summary>
        /// Saves the track when the application is paused, so a suspended app keeps the latest
        /// points.
        /// </summary>
        private void OnApplicationPause(bool pause) { if (pause) SaveTrack(); }
        /// <summary>
        /// Saves the track before disposing the store, then destroys the meshes and materials
        /// created here and clears Current only if it still refers to this instance.
        /// </summary>
        private void OnDestroy()
        {
            SaveTrack(); store?.Dispose();
            if (routeMesh != null) Destroy(routeMesh);
            if (vectorMesh != null) Destroy(vectorMesh);
            if (issueMesh != null) Destroy(issueMesh);
            if (issueMaterial != null) Destroy(issueMaterial);
            if (routeMaterial != null) Destroy(routeMaterial);
            if (vectorMaterial != null) Destroy(vectorMaterial);
            if (Current == this) Current = null;
        }
    }
}

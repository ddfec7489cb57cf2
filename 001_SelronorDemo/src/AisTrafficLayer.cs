/*
 * Shows vessel traffic from the Digitraffic AIS service on a Unity map. A bundled snapshot is
 * loaded in Initialize, then locations are polled over the network about every 60 seconds and
 * vessel metadata at most every ten minutes, all merged into one AisTraffic store that every
 * instance shares. RefreshDisplay runs from Update at most once a second, unless new data resets
 * its timer, and projects each target into the local frame to fill the positions and rotations
 * maps. RenderFor draws from those maps per camera using line markers, scaled hulls and a 24-pixel
 * declutter grid. Hovering picks the nearest shown marker, a click selects it, and OnGUI draws the
 * selected vessel's readout, heading and COG vectors and the hover tooltip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selronor.Core;
using UnityEngine;
using UnityEngine.Networking;

namespace Selronor.Demo {
    public sealed class AisTrafficLayer : MonoBehaviour {
        /// <summary>
        /// Every layer instance gets the same static store, so positions fetched by one layer
        /// appear in all of them.
        /// </summary>
        public readonly AisTraffic Traffic = sharedTraffic;
        void OnEnable() => RenderParticipants<AisTrafficLayer>.Add(this);
        void OnDisable() => RenderParticipants<AisTrafficLayer>.Remove(this);
        public string Status { get; private set; } = "Tallennettu AIS-otos";
        public string HoverText { get; private set; } = "";
        static readonly AisTraffic sharedTraffic = new AisTraffic();
        /// <summary>
        /// The live flag and the last fetch time are kept across instances; Initialize copies them
        /// so a newly created layer reports an earlier successful fetch.
        /// </summary>
        static bool sharedLive;
        static long sharedFetchMs;
        public bool ShowOld;
        /// <summary>
        /// These hold the vessel and position time the history trail was last built for;
        /// UpdateHistory rebuilds the trail only when either changes.
        /// </summary>
        int historyMmsi; long historyTime;
        LineRenderer historyLine;
        GeoPosition origin;
        public bool WorldCoordinates;
        public bool NetworkEnabled = true;
        /// <summary>
        /// Starts far in the past so the first Refresh is not blocked by the 10-second retry gap.
        /// </summary>
        float lastAttempt = -1000;
        Camera view;
        MapDistancePresentation distancePresentation;
        Rect bounds, panel;
        /// <summary>
        /// Added to projected X and Z for markers, the history trail and the vector endpoints, so
        /// all of them use the same shifted frame.
        /// </summary>
        double shiftX;
        double shiftZ;
        Material material;
        /// <summary>
        /// Holds the in-flight request so OnDestroy can abort it; it is null between requests.
        /// </summary>
        UnityWebRequest request;
        bool fetching;
        /// <summary>
        /// These are realtime deadlines: nextFetch for the next automatic poll and nextDisplay for
        /// the next RefreshDisplay; setting nextDisplay to 0 forces a rebuild on the next Update.
        /// </summary>
        float nextFetch;
        float nextDisplay;
        long lastMetadataMs;
        /// <summary>
        /// Markers and hulls persist and are reused across refreshes, while positions and rotations
        /// are cleared and rebuilt by each RefreshDisplay, all keyed by MMSI.
        /// </summary>
        readonly Dictionary<int, LineRenderer> markers = new Dictionary<int, LineRenderer>();
        readonly Dictionary<int, VesselGraphic> hulls = new Dictionary<int, VesselGraphic>();
        readonly Dictionary<int, Vector3> positions = new Dictionary<int, Vector3>();
        readonly Dictionary<int, Quaternion> rotations = new Dictionary<int, Quaternion>();
        readonly HashSet<int> metadataRequests = new HashSet<int>();
        /// <summary>
        /// For each camera, the MMSIs RenderFor last left drawable; InspectAt uses it so hidden,
        /// decluttered markers cannot be hovered.
        /// </summary>
        readonly Dictionary<Camera, HashSet<int>> visibleInView =
            new Dictionary<Camera, HashSet<int>>();
        public int VisibleCount { get; private set; }
        public bool LiveReceived { get; private set; }
        public long LastFetchMs { get; private set; }
        public int HoveredMmsi { get; private set; }
        public int SelectedMmsi { get; private set; }
        public bool ShowTargets = true;
        public bool DimensionedVessels = true;
        public bool ShowHistory = true;
        /// <summary>
        /// The outline is in marker units with the pointed bow at +Z, and it repeats its first
        /// point to close the shape; it is scaled by about 9 screen pixels per unit in RenderFor.
        /// </summary>
        static readonly Vector3[] HullOutline = {
            new Vector3(0, 0, 1.4f), new Vector3(-.65f, 0, .35f),
            new Vector3(-.65f, 0, -1), new Vector3(.65f, 0, -1),
            new Vector3(.65f, 0, .35f), new Vector3(0, 0, 1.4f) };
        /// <summary>
        /// A diamond used when a target has neither course nor heading, so no direction is implied.
        /// </summary>
        static readonly Vector3[] UnknownOutline = { Vector3.forward, Vector3.left, Vector3.back, Vector3.right, Vector3.forward };

        /// <summary>
        /// Selecting also starts a single-vessel metadata fetch so dimensions for the chosen vessel
        /// arrive without waiting for the ten-minute bulk fetch.
        /// </summary>
        public void Select(int mmsi) {
            SelectedMmsi = mmsi;
            if (NetworkEnabled && mmsi != 0) StartCoroutine(FetchSelectedMetadata(mmsi));
        }

        public bool TryPosition(int mmsi, out Vector3 position) {
            return positions.TryGetValue(mmsi, out position);
        }

        /// <summary>
        /// The yaw comes from projecting the current point and a point 1000 m along the course,
        /// then taking atan2 of the X and Z deltas, so it follows the projection's distortion
        /// rather than the raw bearing; for example, a pure +X delta gives 90. It fails for
        /// missing, stale or out-of-range courses.
        /// </summary>
        public bool TryCourseUp(int mmsi, out float yaw) {
            yaw = 0;
            AisTarget target = Traffic.Find(mmsi);
            if (target == null || target.Stale(NowMs) || double.IsNaN(target.Course) ||
                target.Course < 0 || target.Course >= 360) return false;
            Point current = Project(new GeoPosition(target.Latitude, target.Longitude));
            Point ahead = Project(OpenCpnGeodesy.Travel(
                new GeoPosition(target.Latitude, target.Longitude), 1000, target.Course));
            yaw = (float)(Math.Atan2(ahead.X - current.X, ahead.Z - current.Z) *
                180 / Math.PI);
            return true;
        }

        public bool IsDisplayed(int mmsi) => positions.ContainsKey(mmsi);

        /// <summary>
        /// Projects either relative to the frame origin or in global world coordinates, and always
        /// drops the world Y.
        /// </summary>
        Point Project(GeoPosition p) {
            if (!WorldCoordinates) return AisTraffic.Project(origin, p);
            Vector3 w = WorldNavigation.World(p.Latitude, p.Longitude);
            return new Point(w.x, w.z);
        }

        public static long NowMs {
            get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        }

        /// <summary>
        /// Order matters here: fields are set first, then the bundled snapshot is applied and
        /// displayed, and only then does a network Refresh start, so the map has targets even when
        /// offline.
        /// </summary>
        public void Initialize(Camera camera, GeoPosition frameOrigin, Rect localBounds,
            Rect settingsPanel, Shader overlayShader, double xShift = 0, double zShift = 0) {
            view = camera; origin = frameOrigin; bounds = localBounds; panel = settingsPanel;
            shiftX = xShift; shiftZ = zShift;
            LiveReceived = sharedLive; LastFetchMs = sharedFetchMs;
            material = new Material(overlayShader != null ? overlayShader : Shader.Find("Sprites/Default")) {
                renderQueue = 3250
            };
            // Networking is off under the smoke-test argument unless the AIS-network argument is
            // also given.
            string[] arguments = Environment.GetCommandLineArgs();
            NetworkEnabled = Array.IndexOf(arguments, "--uxv-smoke") < 0 ||
                Array.IndexOf(arguments, "--uxv-ais-network") >= 0;
            // The bundled snapshot supplies both location and metadata parts; a missing asset or a
            // malformed part throws here.
            AisSnapshot snapshot = JsonUtility.FromJson<AisSnapshot>(
                Resources.Load<TextAsset>("AIS/DigitrafficSnapshot").text);
            ApplyLocations(snapshot.locations);
            ApplyMetadata(snapshot.vessels);
            RefreshDisplay();
            if (NetworkEnabled) Refresh();
        }

        /// <summary>
        /// Returns how many features the store accepted. Features that are not GeoJSON Points, or
        /// that have fewer than two coordinates, are skipped silently, while a wrong top-level
        /// shape throws FormatException.
        /// </summary>
        public int ApplyLocations(AisLocations data) {
            if (data == null || data.type != "FeatureCollection" || data.features == null) {
                throw new FormatException("AIS location response is not a FeatureCollection");
            }
            int stored = 0;
            foreach (AisFeature f in data.features) {
                AisProperties p = f.properties; AisGeometry g = f.geometry;
                if (p == null || g == null || g.type != "Point" || g.coordinates == null ||
                    g.coordinates.Length < 2) continue;
                // GeoJSON orders coordinates longitude first, so index 1 is latitude and index 0
                // is longitude.
                if (Traffic.UpdatePosition(p.mmsi, g.coordinates[1], g.coordinates[0],
                    p.timestampExternal, NowMs, p.sog, p.cog, p.heading, p.navStat)) stored++;
            }
            // Forces the next Update to rebuild markers from the new positions.
            nextDisplay = 0;
            return stored;
        }

        /// <summary>
        /// Merges static vessel data; a null array throws, while null entries are skipped.
        /// </summary>
        public void ApplyMetadata(AisMetadata[] data) {
            if (data == null) throw new FormatException("AIS vessel metadata missing");
            foreach (AisMetadata m in data) {
                if (m == null) continue;
                AisTarget existing = Traffic.Find(m.mmsi);
                // Older metadata never overwrites newer: an entry whose timestamp is earlier than
                // the stored one is ignored, and an equal one is applied again.
                if (existing != null && existing.MetadataTimeMs > m.timestamp) continue;
                // Length is bow plus stern reference distance and beam is port plus starboard; the
                // draught is divided by 10, so 73 becomes 7.3.
                Traffic.UpdateMetadata(m.mmsi, m.name, m.callSign, m.destination,
                    m.shipType, m.referencePointA + m.referencePointB,
                    m.referencePointC + m.referencePointD, m.draught / 10.0, m.timestamp);
                // The target is looked up again after the update, so the reference-point offsets
                // are set on whatever entry exists at that moment; if none exists, they are
                // skipped.
                AisTarget target = Traffic.Find(m.mmsi);
                if (target != null) {
                    target.Bow = m.referencePointA; target.Stern = m.referencePointB;
                    target.Port = m.referencePointC; target.Starboard = m.referencePointD;
                }
            }
        }

        IEnumerator FetchSelectedMetadata(int mmsi) {
            // Only one fetch per MMSI can be in flight; the entry is removed at the end whether
            // the fetch succeeds or not, so selecting the vessel again retries.
            if (!metadataRequests.Add(mmsi)) yield break;
            string url = "https://meri.digitraffic.fi/api/ais/v1/vessels/" +
                mmsi.ToString(CultureInfo.InvariantCulture);
            using (UnityWebRequest request = UnityWebRequest.Get(url)) {
                request.timeout = 15;
                request.SetRequestHeader("Digitraffic-User", "Selronor");
                yield return request.SendWebRequest();
                if (request.result == UnityWebRequest.Result.Success) {
                    try {
                        ApplyMetadata(new[] { JsonUtility.FromJson<AisMetadata>(
                            request.downloadHandler.text) });
                        // Rebuild the display at once so newly known dimensions appear without
                        // waiting a second.
                        nextDisplay = 0;
                    } catch (Exception) {
                        Status = "Valitun aluksen mittojen haku epäonnistui";
                    }
                }
            }
            metadataRequests.Remove(mmsi);
        }

        public void Refresh() {
            // Manual and automatic refreshes share this gate: no overlapping fetch, and at least
            // 10 seconds between attempts. A successful attempt also schedules the next automatic
            // poll 60 seconds later.
            if (!NetworkEnabled || fetching || Time.realtimeSinceStartup - lastAttempt < 10) return;
            lastAttempt = Time.realtimeSinceStartup;
            nextFetch = lastAttempt + 60;
            StartCoroutine(Fetch());
        }

        IEnumerator Fetch() {
            // The fetching flag stays set across both requests, which also disables the manual
            // refresh button in DrawPanel.
            fetching = true; Status = "Haetaan Digitraffic AIS -sijainteja…";
            using (UnityWebRequest locations = UnityWebRequest.Get(
                "https://meri.digitraffic.fi/api/ais/v1/locations")) {
                request = locations; locations.timeout = 15;
                locations.SetRequestHeader("Digitraffic-User", "UXV30fleet-demo");
                yield return locations.SendWebRequest();
                if (locations.result == UnityWebRequest.Result.Success) {
                    try {
                        ApplyLocations(JsonUtility.FromJson<AisLocations>(
                            locations.downloadHandler.text));
                        // Static copies are updated as well so layers initialized later inherit
                        // the live state.
                        LiveReceived = sharedLive = true;
                        LastFetchMs = sharedFetchMs = NowMs;
                        Status = "Verkkodata • päivitys 60 s välein";
                    } catch (Exception) {
                        // A parse failure keeps earlier positions, because ApplyLocations throws
                        // before any feature is stored only when the top-level shape is wrong.
                        Status = "Virheellinen AIS-vastaus • aiemmat sijainnit säilytetty";
                    }
                } else {
                    Status = "AIS-haku epäonnistui • " +
                        (LiveReceived ? "viimeiset verkkosijainnit" : "tallennettu otos");
                }
                request = null;
            }
            // Bulk metadata is fetched only after at least one live location fetch has succeeded,
            // and at most every 10 minutes (600000 ms).
            if (LiveReceived && NowMs - lastMetadataMs > 10 * 60 * 1000L) {
                using (UnityWebRequest metadata = UnityWebRequest.Get(
                    "https://meri.digitraffic.fi/api/ais/v1/vessels")) {
                    request = metadata; metadata.timeout = 15;
                    metadata.SetRequestHeader("Digitraffic-User", "UXV30fleet-demo");
                    yield return metadata.SendWebRequest();
                    if (metadata.result == UnityWebRequest.Result.Success) {
                        try {
                            // The endpoint returns a bare JSON array, which JsonUtility cannot
                            // parse at the top level, so the array is wrapped in an object with a
                            // vessels field first.
                            ApplyMetadata(JsonUtility.FromJson<AisMetadataList>(
                                "{\"vessels\":" + metadata.downloadHandler.text + "}").vessels);
                            lastMetadataMs = NowMs;
                        } catch (Exception) {
                            // Appends to the status set by the location step instead of replacing
                            // it.
                            Status += " • nimien haku epäonnistui";
                        }
                    }
                    request = null;
                }
            }
            fetching = false;
        }

        void Update() {
            // Nothing runs until Initialize has supplied a camera.
            if (view == null) return;
            if (distancePresentation == null) distancePresentation = view.GetComponent<MapDistancePresentation>();
            // The settings panel rect follows the screen height so the hover and click exclusion
            // covers the whole panel column.
            panel.height = Screen.height - 24;
            if (NetworkEnabled && Time.realtimeSinceStartup >= nextFetch) Refresh();
            // Marker placement is throttled to once a second, while drawing below still happens
            // every frame.
            if (Time.realtimeSinceStartup >= nextDisplay) {
                RefreshDisplay();
                nextDisplay = Time.realtimeSinceStartup + 1;
            }
            RenderFor(view);
            MapMouseNavigation.Pointer p = MapMouseNavigation.ReadPointer();
            // Hover is suspended while panning or orbiting, and clears the tooltip.
            if (p.Focused && !p.PanHeld && !p.OrbitHeld) InspectAt(p.Position);
            else { HoveredMmsi = 0; HoverText = ""; }
            // A click selects only when the pointer is outside both the settings panel and the
            // readout box, so clicks on those controls do not change the selection.
            if (p.Focused && !MapMouseNavigation.OverPanel(p.Position, panel, Screen.height) &&
                !MapMouseNavigation.OverPanel(p.Position, NavigationReadout.Bounds, Screen.height) &&
                Input.GetMouseButtonDown(0) && HoveredMmsi != 0) Select(HoveredMmsi);
            UpdateHistory();
        }

        /// <summary>
        /// Draws markers for one camera from the maps filled by RefreshDisplay and records which
        /// MMSIs ended up drawable for that camera.
        /// </summary>
        public void RenderFor(Camera camera) {
            if (camera == null || !camera.enabled) return;
            HashSet<int> visible; if (!visibleInView.TryGetValue(camera, out visible)) visibleInView[camera] = visible = new HashSet<int>();
            visible.Clear(); var occupied = new HashSet<Vector2Int>();
            // The selected vessel's 24-pixel screen cell is reserved first, so no small marker can
            // be drawn on top of it.
            Vector3 selectedPos; if (positions.TryGetValue(SelectedMmsi, out selectedPos)) { Vector3 s = camera.WorldToScreenPoint(selectedPos); occupied.Add(new Vector2Int(Mathf.FloorToInt(s.x / 24), Mathf.FloorToInt(s.y / 24))); }
            foreach (KeyValuePair<int, LineRenderer> e in markers) {
                if (!e.Value.gameObject.activeSelf) continue;
                AisTarget target = Traffic.Find(e.Key); Vector3 position = positions[e.Key]; Vector3 screen = camera.WorldToScreenPoint(position);
                // A vessel counts as real-sized when its length covers at least 18 pixels; for
                // example, 90 m at 5 m per pixel is exactly 18 pixels. Such vessels skip
                // decluttering.
                float mpp = ChartHoverIndex.MetresPerPixel(camera, screen.z); bool real = DimensionedVessels && target.Length / mpp >= 18 && target.Beam > 0;
                // Screen space is split into 24-pixel cells; a point at (50, 30) falls in cell (2,
                // 1).
                Vector2Int cell = new Vector2Int(Mathf.FloorToInt(screen.x / 24), Mathf.FloorToInt(screen.y / 24));
                // A marker is hidden with its hull when it is behind the near plane, off the
                // camera's viewport, or a small unselected marker whose cell is already taken, so
                // the first marker drawn in a cell wins.
                if (screen.z <= camera.nearClipPlane || !camera.pixelRect.Contains(screen) || (!real && e.Key != SelectedMmsi && !occupied.Add(cell))) { e.Value.enabled = false; VesselGraphic hidden; if (hulls.TryGetValue(e.Key, out hidden)) hidden.SetVisible(false); continue; }
                // The selected vessel is never faded; others take a distance-based alpha, and at
                // 0.02 or below the line is disabled and the rest is skipped, though the MMSI
                // stays hoverable.
                visible.Add(e.Key); float distanceAlpha = e.Key == SelectedMmsi ? 1 : MapDistancePresentation.At(camera, position); e.Value.enabled = distanceAlpha > .02f;
                if (distanceAlpha <= .02f) continue;
                // Scale is nine times metres per pixel, so one outline unit spans about nine
                // pixels and the marker keeps a constant screen size at any zoom.
                float scale = ChartHoverIndex.MetresPerPixel(camera, camera.WorldToScreenPoint(position).z) * 9;
                Quaternion rotation = rotations[e.Key]; VesselGraphic graphic;
                // Hull objects are created lazily on first draw and parented to this layer.
                if (!hulls.TryGetValue(e.Key, out graphic)) { graphic = new GameObject("AIS dimensioned hull " + e.Key).AddComponent<VesselGraphic>(); graphic.transform.SetParent(transform, false); hulls[e.Key] = graphic; }
                // A hull is shown whenever both dimensions are known, whatever its on-screen size.
                bool measured = DimensionedVessels && target.Length > 0 && target.Beam > 0;
                // Stale targets, or any target before live data arrives, are coloured grey; fresh
                // live targets are green.
                graphic.Configure((float)Math.Max(target.Length, 1), (float)Math.Max(target.Beam, 1), (float)target.Draft, target.Stale(NowMs) || !LiveReceived ? new Color(.4f, .48f, .5f) : new Color(.15f, .7f, .4f));
                graphic.SetVisible(measured);
                // AIS dimensions are measured from the reference point, so the hull centre is
                // offset to the geometric middle; with bow 60 and stern 40 it lies 10 m forward of
                // the reported position.
                graphic.transform.position = new Vector3(position.x, 0, position.z) + rotation * new Vector3((float)(target.Starboard - target.Port) * .5f, 0, (float)(target.Bow - target.Stern) * .5f);
                graphic.transform.rotation = rotation;
                Vector3[] outline = double.IsNaN(target.Course) && double.IsNaN(target.Heading) ? UnknownOutline : HullOutline;
                // The line marker stays on beside a measured hull until the hull reaches 18
                // pixels, so small hulls remain findable.
                e.Value.enabled = !measured || target.Length / Mathf.Max(scale / 9, .001f) < 18;
                e.Value.positionCount = outline.Length;
                for (int i = 0; i < outline.Length; i++) e.Value.SetPosition(i, position + rotation * outline[i] * scale);
                e.Value.startWidth = e.Value.endWidth = scale * .18f;
                e.Value.startColor = e.Value.endColor = e.Key == HoveredMmsi ? Color.yellow :
                    (target.Stale(NowMs) || !LiveReceived ? new Color(.6f, .7f, .75f) : new Color(.2f, 1, .45f));
                // The distance alpha is applied last, after the hover and staleness colour has
                // been chosen.
                Color color = e.Value.startColor; color.a = distanceAlpha; e.Value.startColor = e.Value.endColor = color;
            }
        }

        /// <summary>
        /// Rebuilds the projected placement of every target and deactivates all markers and hulls
        /// first, so targets that were filtered out disappear.
        /// </summary>
        public void RefreshDisplay() {
            foreach (LineRenderer marker in markers.Values) marker.gameObject.SetActive(false);
            foreach (VesselGraphic hull in hulls.Values) hull.SetVisible(false);
            positions.Clear(); rotations.Clear(); VisibleCount = 0;
            if (!ShowTargets || view == null) return;
            foreach (AisTarget target in Traffic.Targets) {
                // Unless old positions are shown, targets with positions older than 30 minutes are
                // left out.
                if (!ShowOld && target.AgeSeconds(NowMs) > 30 * 60) continue;
                // A coarse window around the origin keeps the local projection away from far-off
                // points: 8 degrees of latitude and 15 of longitude. The longitude difference is
                // wrapped, so 170 minus -175 gives 345, which wraps to -15 and is kept.
                if (!WorldCoordinates && (Math.Abs(target.Latitude - origin.Latitude) > 8 ||
                    Math.Abs(Math.IEEERemainder(target.Longitude - origin.Longitude, 360)) > 15)) continue;
                Point local = Project(new GeoPosition(target.Latitude, target.Longitude));
                // Markers sit at height 0.5, above the history trail at 0.4.
                Vector3 pos = new Vector3((float)(local.X + shiftX), 0.5f, (float)(local.Z + shiftZ));
                if (!bounds.Contains(new Vector2(pos.x, pos.z))) continue;
                LineRenderer marker;
                if (!markers.TryGetValue(target.Mmsi, out marker)) {
                    var obj = new GameObject("AIS " + target.Mmsi); obj.transform.SetParent(this.transform, false);
                    marker = obj.AddComponent<LineRenderer>(); marker.sharedMaterial = material;
                    marker.positionCount = 5; marker.useWorldSpace = true; marker.numCornerVertices = 2;
                    marker.numCapVertices = 2; markers.Add(target.Mmsi, marker);
                }
                // Heading is preferred and course is the fallback; with neither, the rotation
                // stays identity and the diamond outline is drawn.
                double heading = !double.IsNaN(target.Heading) ? target.Heading : target.Course;
                Quaternion rotation = Quaternion.identity;
                if (!double.IsNaN(heading)) {
                    GeoPosition ahead = OpenCpnGeodesy.Travel(new GeoPosition(target.Latitude,
                        target.Longitude), 1000, heading);
                    Point aheadLocal = Project(ahead);
                    // The rotation uses the same 1000 m look-ahead and atan2 as TryCourseUp, so
                    // marker orientation matches the course-up yaw.
                    rotation = Quaternion.Euler(0, (float)(Math.Atan2(aheadLocal.X - local.X,
                        aheadLocal.Z - local.Z) * 180 / Math.PI), 0);
                }
                marker.gameObject.SetActive(true);
                positions[target.Mmsi] = pos; rotations[target.Mmsi] = rotation;
                VisibleCount++;
            }
        }

        void UpdateHistory() {
            AisTarget t = Traffic.Find(SelectedMmsi);
            if (historyLine == null) {
                historyLine = new GameObject("Selected AIS observed history").AddComponent<LineRenderer>(); historyLine.transform.SetParent(transform, false);
                historyLine.sharedMaterial = material; historyLine.numCapVertices = 3;
                historyLine.startColor = historyLine.endColor = new Color(.1f, .55f, .65f, .22f);
            }
            // The trail needs a selected, displayed vessel with at least two recorded points.
            historyLine.enabled = ShowHistory && t != null && t.History.Count > 1 && positions.ContainsKey(t.Mmsi);
            if (!historyLine.enabled) return;
            // The width keeps the trail about 1.5 pixels wide, and never less than 0.2 world
            // units.
            historyLine.startWidth = historyLine.endWidth = Mathf.Max(.2f, ChartHoverIndex.MetresPerPixel(view, view.WorldToScreenPoint(positions[t.Mmsi]).z) * 1.5f);
            // The width is updated every frame, but the points are rebuilt only when the selection
            // or its position time changes.
            if (historyMmsi == t.Mmsi && historyTime == t.PositionTimeMs) return;
            historyMmsi = t.Mmsi; historyTime = t.PositionTimeMs;
            // Only the last continuous run is drawn: any gap over 30 minutes moves the start to
            // the point after the gap.
            int start = 0; for (int i = 1; i < t.History.Count; i++) if (t.History[i].TimeMs - t.History[i - 1].TimeMs > 30 * 60 * 1000L) start = i;
            // History points go through the same projection and shift as markers, then are
            // smoothed before being assigned.
            Vector3[] smooth = ObservedTrail.Smooth(t.History.Skip(start).Select(p => { Point l = Project(new GeoPosition(p.Latitude, p.Longitude)); return new Vector3((float)(l.X + shiftX), .4f, (float)(l.Z + shiftZ)); }).ToArray());
            historyLine.positionCount = smooth.Length; historyLine.SetPositions(smooth);
        }

        /// <summary>
        /// Returns true when a marker lies within 18 pixels of the pointer and sets the hovered
        /// MMSI and tooltip text for it.
        /// </summary>
        public bool InspectAt(Vector2 pointer) {
            HoveredMmsi = 0; HoverText = "";
            if (MapViewportRig.OverControls(pointer) || MapMouseNavigation.OverPanel(pointer, panel, Screen.height) ||
                MapMouseNavigation.OverPanel(pointer, MapCompass.Bounds, Screen.height)) return false;
            Camera pointerCamera = MapViewportRig.PointerCamera(view, pointer);
            // The distance is compared squared: an offset of 10 by 12 pixels gives 244, which is
            // under 324, so that marker can be picked.
            const float maximumDistanceSquared = 18f * 18f;
            float best = maximumDistanceSquared;
            foreach (KeyValuePair<int, Vector3> e in positions) {
                HashSet<int> visible;
                // Markers hidden in that camera's last render are skipped; if the camera has never
                // rendered, no filter applies.
                if (visibleInView.TryGetValue(pointerCamera, out visible) && !visible.Contains(e.Key)) continue;
                Vector3 s = pointerCamera.WorldToScreenPoint(e.Value);
                if (s.z <= pointerCamera.nearClipPlane) continue;
                float d = ((Vector2)s - pointer).sqrMagnitude;
                if (d < best) { best = d; HoveredMmsi = e.Key; }
            }
            if (HoveredMmsi == 0) return false;
            HoverText = Describe(Traffic.Find(HoveredMmsi)); return true;
        }

        /// <summary>
        /// NaN is reported as unknown; other values get one decimal in invariant culture.
        /// </summary>
        static string Number(double n, string suffix) {
            if (double.IsNaN(n)) return "ei tietoa";
            return n.ToString("F1", CultureInfo.InvariantCulture) + suffix;
        }

        /// <summary>
        /// The negated comparison also treats NaN as unknown, as well as zero and negative values.
        /// </summary>
        static string Dimension(double n) {
            return !(n > 0) ? "ei tietoa" : n.ToString("F1") + " m";
        }

        public string Describe(AisTarget t) {
            string updated = DateTimeOffset.FromUnixTimeMilliseconds(t.PositionTimeMs)
                .UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss 'UTC'");
            // An empty name gets a placeholder; the last line reports snapshot, stale or live,
            // checked in that order.
            return "AIS • " + (t.Name.Length > 0 ? t.Name : "nimetön alus") +
                "\nMMSI " + t.Mmsi + " • " + t.CallSign +
                "\nNopeus " + Number(t.SpeedKnots, " kn") + " • COG " + Number(t.Course, "°") +
                " • keula " + Number(t.Heading, "°") +
                "\nPituus " + Dimension(t.Length) + " • leveys " + Dimension(t.Beam) +
                "\nSyväys " + Dimension(t.Draft) + " (AIS-ilmoitus)" +
                "\nMääränpää: " + t.Destination +
                "\nSijainti " + t.Latitude.ToString("F6") + ", " + t.Longitude.ToString("F6") +
                "\n" + updated + " • ikä " + (t.AgeSeconds(NowMs) / 60).ToString("F1") + " min" +
                "\n" + (!LiveReceived ? "TALLENNETTU OTOS" : t.Stale(NowMs) ? "VANHENTUNUT SIJAINTI" : "VERKOSTA HAETTU SIJAINTI");
        }

        public void DrawPanel() {
            GUILayout.Space(8); GUILayout.Label("AIS • Fintraffic / Digitraffic");
            GUILayout.Label(Status); GUILayout.Label("Alueella " + VisibleCount + " • vastaanotettu " + Traffic.Count + " alusta");
            bool show = GUILayout.Toggle(ShowTargets, "Näytä AIS-alukset");
            bool old = GUILayout.Toggle(ShowOld, "Näytä myös yli 30 min vanhat sijainnit");
            DimensionedVessels = GUILayout.Toggle(DimensionedVessels, "Alusten mittojen mukaiset 3D-rungot lähellä");
            ShowHistory = GUILayout.Toggle(ShowHistory, "Valitun aluksen himmeä havaintohistoria");
            // Only these two toggles change which targets are placed, so they trigger an immediate
            // rebuild; the others take effect on the next render.
            if (show != ShowTargets || old != ShowOld) { ShowTargets = show; ShowOld = old; RefreshDisplay(); }
            GUI.enabled = !fetching;
            if (GUILayout.Button("Päivitä AIS nyt")) Refresh(); GUI.enabled = true;
            GUILayout.Label("Vihreä: sijainti ≤ 5 min • harmaa: vanha / otos\nCOG-vektori: ennuste +60 s. Jälki: vastaanotetut sijainnit.\nRunko on mittakaavassa; kansirakenne on abstraktio.");
            if (LastFetchMs > 0) GUILayout.Label("Viimeinen haku " + DateTimeOffset.FromUnixTimeMilliseconds(LastFetchMs).LocalDateTime.ToString("HH:mm:ss"));
            if (GUILayout.Button("AIS-lähde ja käyttöehdot • CC BY 4.0")) Application.OpenURL("https://www.digitraffic.fi/kayttoehdot/");
        }

        /// <summary>
        /// The shared skin is restored in finally so an exception while drawing cannot leave it
        /// applied to other GUI code.
        /// </summary>
        void OnGUI() {
            GUISkin ordinary = GUI.skin;
            try {
                if (MapSettingsMenu.SharedSkin != null) GUI.skin = MapSettingsMenu.SharedSkin;
                DrawGUI();
            } finally { GUI.skin = ordinary; }
        }

        void DrawGUI() {
            if (view == null) return;
            AisTarget selected = Traffic.Find(SelectedMmsi);
            if (selected != null) {
                NavigationReadout.Draw(selected.Name.Length > 0 ? selected.Name : selected.Mmsi.ToString(),
                    selected.Stale(NowMs) ? "AIS • VANHA SIJAINTI" : LiveReceived ? "AIS • vastaanotettu" : "AIS • tallennettu otos",
                    selected.Heading, selected.SpeedKnots, selected.Course,
                    selected.Latitude.ToString("F5") + "° / " + selected.Longitude.ToString("F5") + "°",
                    "Sijainnin ikä " + selected.AgeSeconds(NowMs).ToString("F0") +
                    " s\n" + Dimension(selected.Length) + " × " + Dimension(selected.Beam) +
                    "\nSyväys " + Dimension(selected.Draft) + " • AIS");
                // This clears only the selection field, without starting a fetch the way Select
                // would.
                if (GUI.Button(new Rect(NavigationReadout.Bounds.x + 10, NavigationReadout.Bounds.yMax - 30, 176, 24), "Poista alusvalinta"))
                    SelectedMmsi = 0;
                // The heading and COG overlays are drawn once for each enabled camera of the
                // viewport rig.
                foreach (Camera routeView in MapViewportRig.Cameras(view)) if (routeView.enabled) {
                    Rect? headingLabel = null;
                    Vector3 position;
                    if (positions.TryGetValue(selected.Mmsi, out position) && !double.IsNaN(selected.Heading) && !selected.Stale(NowMs)) {
                        GeoPosition ahead = OpenCpnGeodesy.Travel(new GeoPosition(selected.Latitude, selected.Longitude), 1000, selected.Heading);
                        Point aheadLocal = Project(ahead); Vector3 bow = routeView.WorldToScreenPoint(position);
                        Vector3 aheadScreen = routeView.WorldToScreenPoint(new Vector3((float)(aheadLocal.X + shiftX), position.y, (float)(aheadLocal.Z + shiftZ)));
                        if (bow.z > routeView.nearClipPlane && aheadScreen.z > routeView.nearClipPlane && routeView.pixelRect.Contains(bow)) {
                            // GUI space has y pointing down, so screen y is flipped; the heading
                            // mark is a fixed 65-pixel segment toward the point 1000 m ahead.
                            Vector2 a = new Vector2(bow.x, Screen.height - bow.y); Vector2 b = a + (new Vector2(aheadScreen.x, Screen.height - aheadScreen.y) - a).normalized * 65;
                            // Five dashes, each covering 60 percent of its fifth of the segment.
                            for (int i = 0; i < 5; i++) RouteNavigationOverlay.Stroke(Vector2.Lerp(a,b,i/5f), Vector2.Lerp(a,b,(i+.6f)/5f), new Color(1,.65f,.2f), 2.5f);
                            Rect r = new Rect(b.x - 120, b.y - 26, 110, 24); headingLabel = r; GUI.Box(r, "HDG " + NavigationReadout.Degrees(selected.Heading));
                        }
                    }
                    Vector3 stem;
                    if (positions.TryGetValue(selected.Mmsi, out stem) && !double.IsNaN(selected.Course) && !double.IsNaN(selected.SpeedKnots) && selected.SpeedKnots > 0 && !selected.Stale(NowMs)) {
                        // Knots times 0.514444 gives metres per second, and times 60 gives the
                        // distance covered in 60 seconds; 10 knots becomes about 309 m.
                        GeoPosition ahead = OpenCpnGeodesy.Travel(new GeoPosition(selected.Latitude, selected.Longitude), selected.SpeedKnots * .514444 * 60, selected.Course);
                        Point aheadLocal = Project(ahead); Vector3 bow = routeView.WorldToScreenPoint(stem);
                        Vector3 aheadScreen = routeView.WorldToScreenPoint(new Vector3((float)(aheadLocal.X + shiftX), stem.y, (float)(aheadLocal.Z + shiftZ)));
                        if (bow.z > routeView.nearClipPlane && aheadScreen.z > routeView.nearClipPlane && routeView.pixelRect.Contains(bow)) {
                            Vector2 a = new Vector2(bow.x, Screen.height - bow.y); Vector2 b = new Vector2(aheadScreen.x, Screen.height - aheadScreen.y);
                            // Draw the predicted COG line.
                            RouteNavigationOverlay.Stroke(a, b, Color.white, 5);
                            // The narrower coloured stroke over the wider white one leaves a white
                            // edge on each side.
                            RouteNavigationOverlay.Stroke(a, b, new Color(.05f, .7f, .9f), 2.5f);
                            // The arrowhead is added only when the vector is at least 30 pixels
                            // long.
                            if (Vector2.Distance(a, b) >= 30) RouteNavigationOverlay.Arrow(a, b, new Color(.05f, .7f, .9f), 1);
                            Rect r = new Rect(b.x + 8, b.y - 24, 150, 24);
                            // The COG label moves 28 pixels down if it would overlap the heading
                            // label.
                            if (headingLabel.HasValue && r.Overlaps(headingLabel.Value)) r.y += 28;
                            GUI.Box(r, "COG " + NavigationReadout.Degrees(selected.Course) + " • " + Number(selected.SpeedKnots, " kn") + " / +60 s");
                        }
                    }
                }
            }
            if (HoveredMmsi == 0) return;
            Vector3 m = Input.mousePosition;
            // The tooltip sits 18 pixels from the cursor, clamped to stay right of x = 410 and
            // inside the screen; the Max calls keep each upper bound at or above its lower bound
            // on small screens.
            Rect rect = new Rect(
                Mathf.Clamp(m.x + 18, 410, Mathf.Max(410, Screen.width - 375)),
                Mathf.Clamp(Screen.height - m.y + 18, 12, Mathf.Max(12, Screen.height - 225)),
                365, 213);
            MapTooltip.Draw(rect, HoverText, -100);
        }

        /// <summary>
        /// Aborts any in-flight request and destroys the marker objects and the material created in
        /// Initialize.
        /// </summary>
        void OnDestroy() {
            if (request != null) request.Abort();
            foreach (LineRenderer marker in markers.Values) if (marker != null) Destroy(marker.gameObject);
            if (material != null) Destroy(material);
        }
    }
}

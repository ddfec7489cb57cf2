/*
 * Navigation display pieces for a chart view. A readout panel formats heading, speed and course,
 * and a place-name layer loads its list from Resources, offers substring search and draws
 * non-overlapping labels for each map camera. An overview layer streams water-boundary line tiles
 * in three detail levels chosen from metres per pixel, with a limit on concurrent loads. A static
 * check routine exercises the readout formatting and a route overlay, throwing on the first failed
 * check. Both the readout and the labels stay hidden while other UI is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
    public static class NavigationOverlayChecks
    {
        /// <summary>
        /// Returns how many checks passed; a failing check throws with its description, so a normal
        /// return means all of them held.
        /// </summary>
        public static int Run()
        {
            int passed = 0;
            void Check(bool ok, string text) { if (!ok) throw new Exception("Navigation overlay: " + text); passed++; }
            Check(NavigationReadout.Degrees(double.NaN) == "—", "missing heading stays unknown");
            Check(NavigationReadout.Degrees(double.PositiveInfinity) == "—", "nonfinite bearing stays unknown");
            // 359.6 rounds to 360, which folds to 0 and prints as "000°".
            Check(NavigationReadout.Degrees(359.6) == "000°" && NavigationReadout.Degrees(90) == "090°", "bearing rounds through north");
            // The arrow-head threshold lies between 79 and 80 units of leg length.
            Check(!RouteNavigationOverlay.ArrowFits(Vector2.zero, new Vector2(0, 79)) && RouteNavigationOverlay.ArrowFits(Vector2.zero, new Vector2(0, 80)), "crowded legs omit arrow head");
            var go = new GameObject("Route annotation test"); var overlay = go.AddComponent<RouteNavigationOverlay>();
            var points = new Vector3[] { Vector3.zero, new Vector3(100, 8, 0), new Vector3(100, 8, 200) };
            // Bearing callback measures from +z toward +x in degrees, so +z gives 0 and +x gives
            // 90.
            overlay.SetRoute("fixture", points, (from, to) => Math.Atan2(to.x - from.x, to.z - from.z) * 180 / Math.PI);
            // Also checks that the caller's array was not modified by SetRoute.
            Check(overlay.PointCount == 3 && points[0] == Vector3.zero && points[2] == new Vector3(100, 8, 200), "annotations preserve input route coordinates");
            overlay.SetRoute("empty", Array.Empty<Vector3>(), (from, to) => 0); Check(overlay.PointCount == 0, "empty routes clear old annotations");
            // Destroy is not allowed outside play mode, so edit-mode runs use DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(go); else UnityEngine.Object.DestroyImmediate(go);
            return passed;
        }
    }

    public static class NavigationReadout
    {
        static GUIStyle value, caption;
        /// <summary>
        /// Empty while the voyage panel is shown; otherwise a 196-pixel column at the right edge,
        /// never left of x=410, e.g. x=1710 on a 1920-pixel screen.
        /// </summary>
        public static Rect Bounds { get { return VoyageController.Current?.PanelVisible == true ? Rect.zero : new Rect(Mathf.Max(410, Screen.width - 210), 326, 196, 360); } }
        /// <summary>
        /// Rounds first, then adds 360 before the second modulo so negatives fold into range: -90
        /// becomes "270°" and 360 becomes "000°"; NaN and infinity print a dash.
        /// </summary>
        public static string Degrees(double value) { return double.IsNaN(value) || double.IsInfinity(value) ? "—" : (((Math.Round(value) % 360) + 360) % 360).ToString("000") + "°"; }
        public static void Draw(string name, string source, double heading, double sog, double course, string position, string status)
        {
            // Narrow screens under 800 pixels get no panel.
            if (Screen.width < 800 || VoyageController.Current?.PanelVisible == true) return;
            // Styles are built on first draw because GUI.skin is only usable inside OnGUI.
            if (value == null)
            {
                value = new GUIStyle(GUI.skin.label) { fontSize = 34, fontStyle = FontStyle.Bold };
                value.normal.textColor = Color.white;
                caption = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true };
                caption.normal.textColor = new Color(0.7f, 0.85f, 0.9f);
            }
            GUI.Box(Bounds, GUIContent.none);
            GUILayout.BeginArea(new Rect(Bounds.x + 12, Bounds.y + 8, Bounds.width - 24, Bounds.height - 16));
            GUILayout.Label(name, caption); GUILayout.Label(source, caption);
            void Metric(string title, string number) { GUILayout.Label(title, caption); GUILayout.Label(number, value); }
            Metric("HDG • keulasuunta", Degrees(heading));
            // Speed shows one decimal, e.g. 12.34 becomes "12.3 kn".
            Metric("SOG • nopeus maan suhteen", double.IsNaN(sog) ? "—" : sog.ToString("F1") + " kn");
            Metric("COG • kulkusuunta maan suhteen", Degrees(course));
            GUILayout.Label(position, caption); GUILayout.Label(status, caption);
            GUILayout.EndArea();
        }
    }

    [Serializable] public sealed class NavigationPlace { public string id, name, language; public int kind; public float x, z; }
    [Serializable] public sealed class NavigationPlaceData { public string source; public NavigationPlace[] places; }
    public sealed class NavigationPlaces : MonoBehaviour
    {
        public bool Visible = true;
        public NavigationPlaceData Data;
        Camera primary;
        Action<Vector3> focus;
        string query = "";
        NavigationPlace[] results = Array.Empty<NavigationPlace>();
        GUIStyle style;
        /// <summary>
        /// Until this is called primary stays null and OnGUI draws nothing.
        /// </summary>
        public void Initialize(Camera view, Action<Vector3> move) { primary = view; focus = move; StartCoroutine(Load()); }
        System.Collections.IEnumerator Load()
        {
            yield return null;
            var request = Resources.LoadAsync<TextAsset>("NavigationPlaces"); yield return request;
            if (request.asset is TextAsset asset)
            {
                // If the asset is missing, Data stays null and the settings and panel keep showing
                // the loading text.
                Data = JsonUtility.FromJson<NavigationPlaceData>(asset.text);
                Resources.UnloadAsset(asset);
            }
        }
        public void DrawSettings()
        {
            Visible = GUILayout.Toggle(Visible, "Näytä aineiston paikannimet");
            GUILayout.Label(Data == null ? "Paikannimiä ladataan…" : Data.places.Length + " nimeä • " + Data.source);
        }
        public void DrawPanel()
        {
            GUILayout.Label("Paikan nimi");
            string next = GUILayout.TextField(query);
            // Results are recomputed only when the text changes: fewer than two characters gives
            // none, otherwise the first 25 case-insensitive substring matches in file order.
            if (next != query) { query = next; results = query.Length < 2 || Data == null ? Array.Empty<NavigationPlace>() : System.Linq.Enumerable.Where(Data.places, place => place.name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).Take(25).ToArray(); }
            foreach (var place in results)
                if (GUILayout.Button(place.name + " • " + place.language)) focus(new Vector3(place.x, 0, place.z));
            GUILayout.Label(Data == null ? "Paikannimiä ladataan…" : Data.places.Length + " nimeä • " + Data.source);
        }
        void OnGUI()
        {
            // Draws only during Repaint, and not while the AisGulfDemo observation mode is active.
            if (!Visible || Data == null || primary == null || Event.current.type != EventType.Repaint || (GetComponent<AisGulfDemo>()?.Observation?.Active ?? false)) return;
            if (style == null) style = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = false, fontStyle = FontStyle.Italic };
            style.normal.textColor = NavigationNight.Active ? new Color(.7f, .13f, .1f) : new Color(.15f, .2f, .25f);
            foreach (var view in MapViewportRig.Cameras(primary))
            {
                // Overlap tracking and the label budget restart for each camera; viewports under
                // 700 pixels wide get 22 labels instead of 50.
                var occupied = new List<Rect>(); int budget = view.pixelWidth < 700 ? 22 : 50;
                foreach (var place in Data.places)
                {
                    Vector3 point = new Vector3(place.x, 0, place.z), screen = view.WorldToScreenPoint(point);
                    // Skips places behind the near plane, outside this viewport, or where the view
                    // is coarser than 45 metres per pixel.
                    if (screen.z <= view.nearClipPlane || !view.pixelRect.Contains(screen) || ChartHoverIndex.MetresPerPixel(view, screen.z) > 45) continue;
                    // Lifts the anchor one unit above the surface height, never below zero, and
                    // projects again.
                    if (ChartAnnotationSurface.TryHeight(point.x, point.z, out float surface)) { point.y = Mathf.Max(0, surface) + 1; screen = view.WorldToScreenPoint(point); }
                    var size = style.CalcSize(new GUIContent(place.name));
                    // Screen space counts y from the bottom and GUI space from the top, hence
                    // Screen.height minus y.
                    var label = new Rect(screen.x - size.x / 2, Screen.height - screen.y, size.x, size.y);
                    if (occupied.Any(r => r.Overlaps(label))) continue;
                    // The reserved area is padded 12 pixels sideways and 7 vertically, so
                    // neighbours keep a gap; places earlier in the array win a contested spot.
                    occupied.Add(new Rect(label.x - 12, label.y - 7, label.width + 24, label.height + 14));
                    GUI.Label(label, place.name, style);
                    // Budget counts drawn labels only; skipped places do not use it up.
                    if (--budget <= 0) break;
                }
            }
        }
    }

    public sealed class NavigationOverview : MonoBehaviour
    {
        [Serializable] public sealed class Tile { public string resource; public float minX, maxX, minZ, maxZ; }
        [Serializable] public sealed class Catalogue { public Tile[] tiles; }
        [Serializable] public sealed class Data { public ChartPath[] paths; }
        /// <summary>
        /// Keyed by catalogue tile index: active holds loaded objects, levels their loaded detail
        /// and renderers their renderer, while wanted maps each tile to its desired level.
        /// </summary>
        readonly Dictionary<int, GameObject> active = new Dictionary<int, GameObject>();
        readonly HashSet<int> candidates = new HashSet<int>();
        readonly HashSet<int> loading = new HashSet<int>();
        readonly Dictionary<int, int> wanted = new Dictionary<int, int>();
        readonly Dictionary<int, MeshRenderer> renderers = new Dictionary<int, MeshRenderer>();
        readonly Dictionary<int, int> levels = new Dictionary<int, int>();
        Camera primary;
        Catalogue catalogue;
        Material lineMaterial;
        float next;
        MapBoundsIndex tileIndex;

        void OnEnable() { RenderParticipants<NavigationOverview>.Add(this); }
        void OnDisable() { RenderParticipants<NavigationOverview>.Remove(this); }
        /// <summary>
        /// Flat box one unit high centred at y=0, spanning the tile's XZ extents.
        /// </summary>
        static Bounds TileBounds(Tile t) { return new Bounds(new Vector3((t.minX + t.maxX) / 2, 0, (t.minZ + t.maxZ) / 2), new Vector3(t.maxX - t.minX, 1, t.maxZ - t.minZ)); }
        public int LoadedTiles { get { return active.Count; } }

        /// <summary>
        /// Enables every loaded tile only when the camera centre sees at least 40 metres per pixel;
        /// if the centre ray misses the sea plane, four times the camera height stands in as
        /// distance.
        /// </summary>
        public void PrepareFor(Camera camera)
        {
            var ray = camera.ViewportPointToRay(new Vector3(.5f, .5f, 0));
            var sea = new Plane(Vector3.up, Vector3.zero);
            float distance = sea.Raycast(ray, out float d) ? d : Mathf.Abs(camera.transform.position.y) * 4;
            bool overviewScale = ChartHoverIndex.MetresPerPixel(camera, Mathf.Max(1, distance)) >= 40;
            foreach (var renderer in renderers.Values) if (renderer.enabled != overviewScale) renderer.enabled = overviewScale;
        }

        public void Initialize(Camera camera)
        {
            primary = camera;
            var loaded = Resources.Load<TextAsset>("NavigationOverview/Catalogue");
            // Without a catalogue Update returns at once and no tiles are ever loaded.
            if (loaded == null) return;
            catalogue = JsonUtility.FromJson<Catalogue>(loaded.text);
            Resources.UnloadAsset(loaded);
            var topLevelBounds = new Bounds[catalogue.tiles.Length];
            for (int i = 0; i < topLevelBounds.Length; i++) topLevelBounds[i] = TileBounds(catalogue.tiles[i]);
            // Index positions match catalogue.tiles, so query results are tile indices.
            tileIndex = new MapBoundsIndex(topLevelBounds);
            lineMaterial = S57Lines.Material(new Color(0.22f, 0.43f, 0.52f)); lineMaterial.SetFloat("_Width", 1.1f); lineMaterial.renderQueue = 1802;
        }

        void Update()
        {
            // Re-evaluates at most every 0.3 unscaled seconds; LoadTile resets next to 0 so a
            // finished load triggers an immediate pass.
            if (catalogue == null || Time.unscaledTime < next) return; next = Time.unscaledTime + .3f;
            wanted.Clear();
            candidates.Clear();
            var views = MapViewportRig.Cameras(primary); var planes = new Plane[views.Length][];
            // Disabled views leave their planes null, which the per-tile loop below uses to skip
            // them.
            for (int v = 0; v < views.Length; v++) if (views[v].enabled) { planes[v] = GeometryUtility.CalculateFrustumPlanes(views[v]); tileIndex.Query(planes[v], candidates); }
            foreach (int index in candidates) {
                var bounds = TileBounds(catalogue.tiles[index]); bool visible = false; int level = 2;
                // Distance runs to the nearest point of the tile, at least 1. The finest level
                // among views wins: over 1200 metres per pixel gives 2, over 200 gives 1, else 0,
                // so 500 gives level 1. A tile under 40 in every view is not wanted, matching
                // PrepareFor.
                for (int v = 0; v < views.Length; v++) if (planes[v] != null) { var view = views[v]; float metres = ChartHoverIndex.MetresPerPixel(view, Mathf.Max(1, Vector3.Distance(view.transform.position, bounds.ClosestPoint(view.transform.position)))); if (metres >= 40 && GeometryUtility.TestPlanesAABB(planes[v], bounds)) { visible = true; level = Mathf.Min(level, metres > 1200 ? 2 : metres > 200 ? 1 : 0); } }
                if (visible) wanted[index] = level;
            }

            var remove = new List<int>();
            // Tiles no longer wanted are destroyed in the same pass.
            foreach (var pair in active) if (!wanted.ContainsKey(pair.Key)) { Destroy(pair.Value); remove.Add(pair.Key); }
            foreach (int i in remove) { active.Remove(i); levels.Remove(i); renderers.Remove(i); }
            foreach (var pair in wanted)
            {
                // At most two loads run at once; returning ends the scan and the rest wait for a
                // later pass.
                if (loading.Count >= 2) return;
                // A loaded tile at another level stays visible until its replacement is ready.
                if (!loading.Contains(pair.Key) && (!active.ContainsKey(pair.Key) || levels[pair.Key] != pair.Value)) { loading.Add(pair.Key); StartCoroutine(LoadTile(pair.Key, pair.Value)); }
            }
        }

        System.Collections.IEnumerator LoadTile(int index, int level)
        {
            try
            {
                var tile = catalogue.tiles[index];
                // Level 0 uses the plain resource name, levels 1 and 2 add "_1" or "_2".
                var request = Resources.LoadAsync<TextAsset>(tile.resource + (level == 0 ? "" : "_" + level));
                yield return request;
                if (!(request.asset is TextAsset asset)) yield break;
                string json = asset.text; Resources.UnloadAsset(asset);
                // JSON parsing and line building run on a worker thread; the mesh itself is
                // created below on the main thread.
                var work = System.Threading.Tasks.Task.Run(() => {
                    var data = JsonUtility.FromJson<Data>(json); var lines = new S57Lines();
                    foreach (var path in data.paths) { var points = new Vector3[path.points.Length]; for (int p = 0; p < points.Length; p++) points[p] = new Vector3(path.points[p].x, 0, path.points[p].z); lines.Add(points, false, false); }
                    return lines;
                });
                while (!work.IsCompleted) yield return null; if (work.IsFaulted) { Debug.LogException(work.Exception.GetBaseException()); yield break; }
                // Drops the result if the tile was unwanted or changed level meanwhile.
                if (!wanted.TryGetValue(index, out int current) || current != level) yield break;
                // Passing true releases the CPU-side copy of the mesh after upload.
                var mesh = work.Result.Mesh(); mesh.UploadMeshData(true);
                var go = new GameObject("Navigation water boundaries " + index); go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh; var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = lineMaterial; go.AddComponent<OwnedMapMesh>().Mesh = mesh;
                // Replaces the object of the previous level for this tile.
                if (active.TryGetValue(index, out var old)) Destroy(old);
                active[index] = go; levels[index] = level; renderers[index] = renderer;
            }
            finally { loading.Remove(index); next = 0; }
        }
        /// <summary>
        /// Frees the line material created in Initialize.
        /// </summary>
        void OnDestroy() { if (lineMaterial != null) Destroy(lineMaterial); }
    }
}

/*
 * Builds the night street-lighting display from two sources: lamp positions imported from an
 * Overpass JSON file (cached, picked from disk or downloaded) and lamp positions generated from
 * road-lighting data. Initialize loads the cache and starts LoadRoads, which waits for
 * AisGulfDemo, loads the road data, indexes the road deck on a worker thread and then runs
 * Recalculate to generate estimates and the lit-road patch off the main thread. Rebuild merges
 * imported lamps and estimates into one point mesh, dropping any estimate within 12 units of an
 * imported lamp. Update shows both meshes only at night, recolours points every half second and
 * moves eight point lights to the nearest lamps. Update does nothing until Rebuild has created
 * node.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Selronor.Core;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Selronor.Demo {
public sealed class StreetLighting : MonoBehaviour {
    private GameObject roadNode;
    private Mesh roadMesh;
    private Material roadMaterial;
    /// <summary>
    /// Counts every generated estimate, including those Rebuild later drops because an imported
    /// lamp lies nearby.
    /// </summary>
    public int EstimatedCount {get; private set;} = 0;
    public LitRoadData Roads {get; private set;}
    public bool Visible = true;
    public string Status = "Valopylväiden sijaintiaineistoa ei ole vielä tuotu.";
    private readonly List<EstimatedRoadLamp> estimated = new List<EstimatedRoadLamp>();
    /// <summary>
    /// recomputing stops a second Recalculate from starting while one runs. Prepared is false
    /// during a recalculation and becomes true on success or on any failure.
    /// </summary>
    private Camera primary; private bool recomputing; public bool Prepared {get; private set;}
    /// <summary>
    /// Pool of eight point lights that Rebuild fills once and reuses. Its length matches the
    /// eight-element _RoadLampPos array that Update sends to shaders.
    /// </summary>
    private readonly Light[] localLights = new Light[8];
    public bool UrbanEstimates = true;
    /// <summary>
    /// Stores the preference and restarts the estimate only when road data exists and none is
    /// running. A running Recalculate picks up the new value through its own loop check.
    /// </summary>
    public void SetUrbanEstimates(bool value) {
        if (value == UrbanEstimates) return;
        UrbanEstimates = value;
        PlayerPrefs.SetInt("Lighting.KotkaUrbanEstimates", value ? 1 : 0);
        if (Roads != null && !recomputing) StartCoroutine(Recalculate());
    }
    private LandSurfaceGeometry roadSurface;
    private GeoPosition origin;
    /// <summary>
    /// origin must be set before Import runs, because Rebuild projects every lamp relative to it.
    /// The estimate preference defaults to on (1) when nothing is stored.
    /// </summary>
    public void Initialize(GeoPosition frame) {
        origin = frame;
        UrbanEstimates = PlayerPrefs.GetInt("Lighting.KotkaUrbanEstimates", 1) != 0;
        cache = Path.Combine(Application.persistentDataPath, "street-lamps-osm.json");
        // The file path field starts at the cache file, so the import button reloads the cache
        // unless the user edits the path.
        path = cache;
        if (File.Exists(cache)) {
            // A cache that fails to parse only sets Status, and the lamp list stays empty.
            try {Import(File.ReadAllText(cache));}
            catch (Exception ex) {Status = ex.Message;}
        }
        primary = Camera.allCameras.FirstOrDefault(c => c.enabled);
        StartCoroutine(LoadRoads());
    }
    private readonly List<StreetLamp> lamps = new List<StreetLamp>();
    public int Count {get {return lamps.Count;}}

    /// <summary>
    /// JsonReaderWriterFactory turns the JSON into an XML tree in which object keys become element
    /// names. That is why lamps are read as child elements of "elements". The quotas cap nesting
    /// depth, array length and string size while reading.
    /// </summary>
    public static List<StreetLamp> Parse(string text) {
        // This limit counts UTF-16 characters, not bytes.
        if (text.Length > 8 * 1024 * 1024) throw new InvalidDataException("Valoaineisto on liian suuri.");
        var result = new List<StreetLamp>();
        var bytes = Encoding.UTF8.GetBytes(text);
        var quotas = new XmlDictionaryReaderQuotas {MaxDepth = 20, MaxArrayLength = 50000, MaxStringContentLength = 8000000};
        using (var reader = JsonReaderWriterFactory.CreateJsonReader(bytes, quotas)) {
            var source = XDocument.Load(reader);
            foreach (var node in source.Root.Element("elements")?.Elements() ?? Enumerable.Empty<XElement>()) {
                if (node.Element("type")?.Value != "node") continue;
                // Keeps only entries of type node that are tagged highway=street_lamp. Ways and
                // untagged nodes are skipped silently.
                var tags = node.Element("tags"); if (tags?.Element("highway")?.Value != "street_lamp") continue;
                if (!double.TryParse(node.Element("lat")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude)) continue;
                if (!double.TryParse(node.Element("lon")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude)) continue;
                // Skips an entry whose coordinates fail VesselProfile.Finite or fall outside ±90
                // latitude or ±180 longitude.
                if (!VesselProfile.Finite(latitude)||!VesselProfile.Finite(longitude)||Math.Abs(latitude)>90||Math.Abs(longitude)>180) continue;
                // A height tag counts as measured only if it parses with invariant culture and
                // lies between 1 and 80 inclusive. For example "12" gives 12 m measured, while
                // "0.5" or a missing tag gives 6 m unmeasured.
                bool measured = float.TryParse(tags?.Element("height")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float h) && h >= 1 && h <= 80;
                result.Add(new StreetLamp{id = node.Element("id")?.Value, lat = latitude, lon = longitude, height = measured ? h : 6f, measuredHeight = measured});
                // The check runs after the add, so the 10001st lamp throws. Import has not yet
                // touched lamps at that point, so the current set stays intact.
                if (result.Count > 10000) throw new InvalidDataException("Tuo enintään 10000 valopylvästä kerralla.");
            }
        }
        return result;
    }
    public void Import(string text) {
        var parsed = Parse(text);
        // Replaces the imported set rather than merging with it. Estimates are kept and
        // deduplicated again in Rebuild.
        lamps.Clear(); lamps.AddRange(parsed);
        Rebuild();
        Status = Count + " OSM-valopylvästä • lähdekoordinaatit. " + lamps.Count(l => !l.measuredHeight) + " korkeutta puuttuu (esitysarvio 6 m).";
    }
    public void DrawPanel() {
        GUILayout.Label("Digiroad: " + (Roads?.segments.Count(r => !r.assumed) ?? 0) + " lähteen valaistua tieosuutta");
        GUILayout.Label("Kotkan taajamatäydennys: " + (Roads?.segments.Count(r => r.assumed) ?? 0) + " katuosaa ja " + (Roads?.parking?.Length ?? 0) + " pysäköinti-/autoliikennealuetta • esitysoletus");
        bool toggle = GUILayout.Toggle(UrbanEstimates, "Täydennä Kotkan taajamien katu- ja aluevalaistus (arvio)");
        // Same persistence and restart rule as SetUrbanEstimates, applied when the GUI toggle
        // changes.
        if (toggle != UrbanEstimates) {UrbanEstimates = toggle; PlayerPrefs.SetInt("Lighting.KotkaUrbanEstimates", toggle ? 1 : 0); if (Roads != null && !recomputing) StartCoroutine(Recalculate());}
        // AddedEstimatedCount counts only estimates flagged Assumed. EstimatedCount counts all of
        // them, before any are dropped as duplicates.
        GUILayout.Label(EstimatedCount + " valopistettä • täydennyksestä " + AddedEstimatedCount + ". Taajamat 25 m / 8 m, muut 50 m / 8 m, moottoritiet 50 m / 15 m. Pylväspaikat ja sijoituspuoli ovat arvioita.");
        Visible = GUILayout.Toggle(Visible, "Katuvalot • lähdetiedot, arviot ja tuodut pylväät");
        if (GUILayout.Button(loading ? "Valopylväitä haetaan…" : "Hae OSM-valopylväät kartan lähialueelta")) Fetch();
        path = GUILayout.TextField(path ?? "");
        if (GUILayout.Button("Tuo OSM Overpass JSON -tiedosto")) {
            try {
                // The size check uses the file length in bytes. A missing file throws here and the
                // message ends up in Status.
                if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new Exception("Tiedosto on liian suuri.");
                // The cache is overwritten only after Import succeeds, so a file that fails to
                // parse never replaces a good cache.
                string text = File.ReadAllText(path); Import(text); File.WriteAllText(cache, text);
            } catch (Exception ex) {Status = ex.Message;}
        }
        GUILayout.Label(Status);
        GUILayout.Label("Digiroad / Fintraffic / Väylävirasto ja MML • CC BY 4.0\nOSM contributors • ODbL 1.0. Valovoimat, kytkentäajat ja puuttuvat korkeudet ovat havainnollisia. MML:n autoliikennealue voi olla pysäköinti-, levähdys- tai lastausalue; sen valaistus on oletus.");
    }

    public void Fetch() {
        if (loading) return;
        // Allows one download per minute, measured in UTC ticks. lastFetch starts at zero, so the
        // first request always passes.
        if (DateTime.UtcNow.Ticks - lastFetch < TimeSpan.FromMinutes(1).Ticks) { Status = "Odota minuutti ennen uutta hakua."; return; }
        lastFetch = DateTime.UtcNow.Ticks; StartCoroutine(Download());
    }
    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, with five decimals, as the Overpass
    /// query needs.
    /// </summary>
    private static string Coordinate(double n) {return n.ToString("F5", CultureInfo.InvariantCulture);}
    private string path;
    private string cache;
    private bool loading;
    private long lastFetch;

    private IEnumerator Download() {
        loading = true;
        Status = "Haetaan OSM:n todellisia valopylväiden sijainteja…";
        Vector3 c = MapViewportRig.Current?.Centre(0) ?? Vector3.zero;
        // Turns the viewport centre into a distance sqrt(x²+z²) and a bearing atan2(x, z) in
        // degrees from +z. For example, a centre of (100, 0, 0) gives bearing 90 and distance 100
        // from origin.
        GeoPosition at = OpenCpnGeodesy.TravelWorld(origin, Math.Sqrt(c.x*c.x+c.z*c.z), Math.Atan2(c.x, c.z) * 180 / Math.PI);
        // Bounding box in south, west, north, east order: ±0.035° latitude and ±0.06° longitude
        // around that position.
        string query = "[out:json][timeout:20];node[\"highway\"=\"street_lamp\"](" +
            Coordinate(at.Latitude-0.035)+","+Coordinate(at.Longitude-0.06)+","+Coordinate(at.Latitude+0.035)+","+Coordinate(at.Longitude+0.06)+");out body;";
        using (var request = UnityWebRequest.Get("https://overpass-api.de/api/interpreter?data=" + Uri.EscapeDataString(query))) {
            request.timeout = 30; request.SetRequestHeader("User-Agent", "Selronor/0.1 (+https://selronor.example/)");
            yield return request.SendWebRequest();
            // Import throws on malformed data, in which case the response is not cached.
            if (request.result == UnityWebRequest.Result.Success) { try { Import(request.downloadHandler.text); File.WriteAllText(cache, request.downloadHandler.text);} catch (Exception ex){Status = ex.Message;} }
            else Status = "Valopylväitä ei saatu: " + request.error + ". Voit tuoda OSM JSON -aineiston tiedostosta.";
        }
        loading = false;
    }
    private IEnumerator LoadRoads() {
        while (GetComponent<AisGulfDemo>()?.Ready != true) yield return null;
        yield return StartupWork.Load<LitRoadData>("RoadLighting", r => Roads = r);
        if (Roads == null) {Status = "Digiroadin valaistusaineisto puuttuu."; Prepared = true; yield break;}
        var deck = GetComponent<AisGulfDemo>().Land.RoadDisplayDeck;
        if (deck != null) {
            // Converts the road display deck into surface geometry on the thread pool so the main
            // thread keeps rendering.
            var indexing = Task.Run(() => {
                var vertices = deck.Vertices.Select(p => new LandVertex {x = p.x, z = p.z, elevation = p.y}).ToArray();
                var triangles = deck.Triangles.ToArray();
                return new LandSurfaceGeometry(vertices, triangles, 1f, false);
            });
            while (!indexing.IsCompleted) yield return null;
            if (indexing.IsFaulted) {Status = indexing.Exception.GetBaseException().Message; Prepared = true; yield break;}
            roadSurface = indexing.Result;
        }
        // Runs the first estimate inline, so Prepared becomes true only after the first full
        // result or a failure.
        yield return Recalculate();
    }
    private IEnumerator Recalculate() {
        recomputing = true; Prepared = false; Status = "Valmistellaan katu- ja aluevalaistuksen esitysarvioita…";
        var surface = GetComponent<AisGulfDemo>().Land.Surface;
        // include snapshots UrbanEstimates for each pass. If the user toggles during a pass, the
        // loop runs again so that the applied result matches the current setting.
        bool include; Task<Tuple<List<EstimatedRoadLamp>, LandSurfaceGeometry.Patch>> work;
        do {
            include = UrbanEstimates;
            work = System.Threading.Tasks.Task.Run(() => Tuple.Create(RoadLightingModel.Generate(Roads, (float x, float z) => {
                // Surface height is divided by 3 to undo the ×3 vertical scale that Rebuild
                // reapplies to (Position.y + Height). Points without a height get 0.
                return surface.TryHeight(x, z, out float y) ? y / 3f : 0f;
            }, include), RoadGlowGeometry.Build(Roads, include, surface, roadSurface)));
            while (!work.IsCompleted) yield return null;
            // On failure the previous estimates and meshes are kept.
            if (work.IsFaulted) {Status = work.Exception.GetBaseException().Message; recomputing = false; Prepared = true; yield break;}
        } while (include != UrbanEstimates);
        estimated.Clear(); estimated.AddRange(work.Result.Item1);
        EstimatedCount = estimated.Count;
        AddedEstimatedCount = estimated.Count(l => l.Assumed);
        Rebuild();
        BuildRoadGlow(work.Result.Item2);
        Status = "Valaistus valmis • lähteessä ilmoitetut tieosuudet ja erikseen kytkettävä Kotkan taajamatäydennys.";
        Prepared = true; recomputing = false;
    }

    public int AddedEstimatedCount {get; private set;}
    GameObject node; Mesh mesh; Material material; float next;
    Vector3[] centres; Color[] colours;
    void Rebuild() {
        // Rebuild runs after both Import and Recalculate, so the previous mesh, material and
        // object are destroyed first.
        if (node != null) Destroy(node); if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
        var imported = new List<Vector3>();
        foreach (var lamp in lamps) {
            var p = AisTraffic.Project(origin, new GeoPosition(lamp.lat, lamp.lon));
            // Ground below zero is clamped to 0, and lamp height is scaled ×3 vertically, like the
            // estimates.
            float groundY = ChartAnnotationSurface.TryHeight((float)p.X, (float)p.Z, out var h) ? Mathf.Max(0, h) : 0;
            imported.Add(new Vector3((float)p.X, groundY + lamp.height * 3f, (float)p.Z));
        }
        // Grid of 12-unit cells over imported lamps only. Because the 12-unit radius equals the
        // cell size, checking the 3×3 neighbouring cells finds every lamp in range.
        var spatial = new Dictionary<Vector2Int, List<Vector3>>();
        foreach (var point in imported) {
            var cell = new Vector2Int(Mathf.FloorToInt(point.x / 12f), Mathf.FloorToInt(point.z / 12f));
            if (!spatial.TryGetValue(cell, out var list)) spatial[cell] = list = new List<Vector3>();
            list.Add(point);
        }
        foreach (var estimate in estimated) {
            var point = new Vector3(estimate.Position.x, (estimate.Position.y + estimate.Height) * 3f, estimate.Position.z);
            var cell = new Vector2Int(Mathf.FloorToInt(point.x / 12f), Mathf.FloorToInt(point.z / 12f));
            bool represented = false;
            for (int x = -1; x <= 1 && !represented; x++) for (int z = -1; z <= 1 && !represented; z++) {
                // Example: an estimate at x=25, z=5 against an imported lamp at x=15, z=0 gives
                // 100+25=125 < 144, so the estimate is dropped. The test ignores height, and
                // estimates never suppress each other because they are not added to spatial.
                if (spatial.TryGetValue(cell + new Vector2Int(x, z), out var nearby) && nearby.Any(p => (new Vector2(p.x, p.z) - new Vector2(point.x, point.z)).sqrMagnitude < 12 * 12)) represented = true;
            }
            if (!represented) imported.Add(point);
        }
        centres = imported.ToArray();
        // Each lamp gets four vertices all at its centre, plus corner UVs from -1 to 1, so the
        // ObservedLight shader can presumably spread them into a quad. Two triangles are made per
        // lamp.
        var vertices = new Vector3[centres.Length * 4]; var uv = new Vector2[vertices.Length]; colours = new Color[vertices.Length];
        var triangles = new int[centres.Length * 6];
        for (int i = 0; i < centres.Length; i++) {
            for (int v = 0; v < 4; v++) vertices[i*4 + v] = centres[i];
            uv[i*4] = new Vector2(-1,-1); uv[i*4+1] = new Vector2(-1,1); uv[i*4+2] = new Vector2(1,1); uv[i*4+3] = new Vector2(1,-1);
            int d = i*4; Array.Copy(new[]{d,d+1,d+2,d,d+2,d+3}, 0, triangles, i*6, 6);
        }
        // 32-bit indices allow more than 65535 vertices. The huge bounds keep Unity from culling a
        // mesh whose vertices all sit at lamp centres.
        mesh = new Mesh {indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices=vertices, uv=uv, colors=colours, triangles=triangles, bounds=new Bounds(Vector3.zero,Vector3.one*1000000)};
        material = new Material(Resources.Load<Shader>("ObservedLight"));
        node = new GameObject("Estimated and source street lighting"); node.transform.SetParent(transform,false);
        node.AddComponent<MeshFilter>().sharedMesh = mesh; node.AddComponent<MeshRenderer>().sharedMaterial = material;
        // Hidden until Update decides that it is night.
        node.SetActive(false);
        // Lights are created only for empty slots, so repeated Rebuild calls reuse the same eight.
        for (int i = 0; i < localLights.Length; i++) if (localLights[i] == null) {
            var l = new GameObject("Nearby street lamp illumination").AddComponent<Light>(); l.transform.SetParent(transform,false);
            l.type = LightType.Point; l.color = new Color(1f, .72f, .42f); l.range = 40f; l.intensity = 2f; l.shadows = LightShadows.None; l.enabled = false;
            localLights[i] = l;
        }
    }

    private void BuildRoadGlow(LandSurfaceGeometry.Patch patch) {
        // Frees the previous road mesh, material and object before building from the new patch.
        if (roadNode != null) Destroy(roadNode); if (roadMesh != null) Destroy(roadMesh); if (roadMaterial != null) Destroy(roadMaterial);
        var vertices = patch.Vertices;
        var triangles = patch.Triangles;
        roadMesh = new Mesh {indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = vertices.ToArray(), triangles = triangles.ToArray()};
        roadMesh.RecalculateBounds();
        roadMaterial = new Material(Resources.Load<Shader>("RoadNightGlow"));
        roadNode = new GameObject("Illuminated roads and traffic areas");
        roadNode.transform.SetParent(transform, false);
        roadNode.AddComponent<MeshFilter>().sharedMesh = roadMesh;
        roadNode.AddComponent<MeshRenderer>().sharedMaterial = roadMaterial;
        roadNode.SetActive(false);
        // Resetting next makes Update refresh colours and lights on the next night frame.
        next = 0;
    }
    void Update() {
        var observation = GetComponent<AisGulfDemo>()?.Observation;
        // Night comes from the observation when it is active, otherwise from the navigation view.
        // Visible false turns both meshes off.
        bool night = Visible && (observation?.Active == true ? observation.Night : NavigationEnvironment.Current?.NightView == true);
        if (node == null) return; node.SetActive(night); roadNode?.SetActive(night);
        if (!night) {
            foreach (var light in localLights) if (light != null) light.enabled = false;
            // A zeroed array leaves w=0 in every slot, while lit slots below get w=1.
            Shader.SetGlobalVectorArray("_RoadLampPos", new Vector4[8]);
            return;
        }
        // Refreshes at most every half second of unscaled time, so pausing does not freeze it.
        if (Time.unscaledTime < next) return; next = Time.unscaledTime + .5f;
        Vector3 observer = observation?.Active == true ? observation.Observer : MapViewportRig.Current?.Centre(0) ?? Vector3.zero;
        var distance = new List<Tuple<float,int>>();
        for (int i = 0; i < centres.Length; i++) {
            float dx = centres[i].x - observer.x, dz = centres[i].z - observer.z; float d = dx*dx+dz*dz;
            // From an active observation, a lamp shows within 3000 units and inside
            // LightVisibility.Horizon for the eye height and the lamp height (y/3). On the map the
            // only limit is 30000 units. Color.clear hides the point.
            var color = d < (observation?.Active == true ? 3000*3000 : 30000*30000)
                && (observation?.Active != true || Math.Sqrt(d) < LightVisibility.Horizon(observation.EyeHeight, centres[i].y / 3))
                ? new Color(1f, .76f, .4f, .65f) : Color.clear;
            for (int v = 0; v < 4; v++) colours[i*4+v] = color;
            // Lamps within 200 units are the candidates for the eight point lights.
            if (d < 200*200) distance.Add(Tuple.Create(d, i));
        }
        mesh.SetColors(colours);
        var positions = new Vector4[8];
        var nearest = distance.OrderBy(p => p.Item1).Take(8).ToArray();
        for (int i = 0; i < 8; i++) {
            // In map mode, point lights turn on only when the primary camera is within 600 units
            // of the viewport centre.
            bool enabled = i < nearest.Length && (observation?.Active == true || (primary != null && Vector3.Distance(primary.transform.position, observer) < 600));
            localLights[i].enabled = enabled;
            if (!enabled) continue;
            var p = centres[nearest[i].Item2]; localLights[i].transform.position = p;
            // Height is divided by 3 again for the shader, and w=1 marks the slot as in use.
            positions[i] = new Vector4(p.x, p.y / 3, p.z, 1);
        }
        Shader.SetGlobalVectorArray("_RoadLampPos", positions);
    }
    /// <summary>
    /// Meshes and materials made at runtime are not freed with their objects, so they are destroyed
    /// here. The global array is cleared so that shaders stop using old lamp positions.
    /// </summary>
    void OnDestroy() {
        if (node != null) Destroy(node); if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
        if (roadMesh != null) Destroy(roadMesh); if (roadMaterial != null) Destroy(roadMaterial);
        Shader.SetGlobalVectorArray("_RoadLampPos", new Vector4[8]);
    }
}
}

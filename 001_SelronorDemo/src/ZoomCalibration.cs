/*
 * Keeps one process-wide zoom profile that maps a camera's metres per pixel to an ordered list of
 * bands. Each band holds a bitmask of visible feature classes and size multipliers for marks,
 * lights and sector diagrams. Chart objects get a class from a ZoomClassTag or from keywords in
 * their own or an ancestor's name, and Visible tests that class against the band chosen for the
 * pixel size. The component loads the saved profile on Awake and draws an IMGUI panel that edits
 * thresholds, toggles and scales. It validates edits before keeping them, saves, imports and
 * exports JSON, and increments Revision on loads, threshold and toggle edits and resets.
 * ZoomCalibrationChecks runs these paths and then restores the previous profile.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo {
public sealed class ZoomCalibration : MonoBehaviour {
    /// <summary>
    /// Static and shared by every camera and panel instance; Load and reset replace it, while the
    /// panel mutates its bands in place.
    /// </summary>
    public static ZoomProfile Profile = Defaults();
    public static int Revision;
    /// <summary>
    /// GetValues returns the values sorted by magnitude, and names is indexed in parallel, so the
    /// two arrays must stay aligned. The toggle loop skips index 0.
    /// </summary>
    static readonly ZoomClass[] classes = (ZoomClass[])Enum.GetValues(typeof(ZoomClass));
    static readonly string[] names = { "Peruspinnat", "Kivet ja pienet esteet", "Hylyt", "Kaapelit ja putket", "Syvyysluvut", "Pohjan laatu ja ruoppaus", "Syvyyskäyrät", "Maan korkeuskäyrät", "Viitat ja merimerkit", "Loistot ja majakat", "Loistojen sektorikaaviot", "Väylät ja linjat", "Rajoitukset ja varoitusalueet", "Maamerkit ja asemat", "Tiet ja sillat", "Rakennukset" };
    int selected;
    /// <summary>
    /// threshold is the text buffer for the selected band's upper bound; it is emptied whenever it
    /// should be refilled from the band.
    /// </summary>
    string path = "", status = "", threshold = "";
    Vector2 scroll;

    public static ZoomProfile Defaults() {
        // short.MaxValue sets bits 0–14, the widest mask Validate accepts.
        const int all = short.MaxValue;
        const int compact = (1 << 1) | (1 << 5) | (1 << 7) | (1 << 8) | (1 << 9) | (1 << 10) | (1 << 11);
        // Upper bounds increase strictly, as Validate requires; the last band's 1000000 equals the
        // largest value Validate allows.
        return new ZoomProfile { bands = new[] {
            new ZoomBand { name = "Lähikuva", upperMetresPerPixel = 2f, visible = all, markScale = 1.15f },
            new ZoomBand { name = "Paikallinen", upperMetresPerPixel = 10f, visible = all & ~(1 << 6) },
            new ZoomBand { name = "Alue", upperMetresPerPixel = 40f, visible = compact | (1 << 12) | (1 << 13) | (1 << 14), markScale = 0.9f, sectorScale = 0.75f },
            new ZoomBand { name = "Yleiskuva", upperMetresPerPixel = 150f, visible = (1 << 7) | (1 << 8) | (1 << 10) | (1 << 11), markScale = 0.8f, lightScale = 0.9f },
            new ZoomBand { name = "Laaja yleiskuva", upperMetresPerPixel = 1000000f, visible = (1 << 10) | (1 << 11), markScale = 0.7f, lightScale = 0.8f }
        } };
    }
    /// <summary>
    /// Upper bounds are exclusive: pixel 2 fails 2 &lt; 2 for the first band and lands in the 10
    /// m/px band. Values above every bound fall back to the last band, so the profile must have at
    /// least one band.
    /// </summary>
    public static ZoomBand Band(float pixel) {
        foreach (var band in Profile.bands) { if (pixel < band.upperMetresPerPixel) return band; }
        return Profile.bands[Profile.bands.Length - 1];
    }
    /// <summary>
    /// Always is never masked, so unclassified objects stay visible at every zoom.
    /// </summary>
    public static bool Visible(ZoomClass category, float pixel) { return category == ZoomClass.Always || (Band(pixel).visible & (int)category) != 0; }
    /// <summary>
    /// Casts a ray through the viewport centre onto the y=0 water plane and uses the screen depth
    /// of the hit. If the ray misses, it falls back to four times the camera height, and the depth
    /// is kept at least 1 before conversion.
    /// </summary>
    public static float CameraPixel(Camera camera) {
        var ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));
        var waterPlane = new Plane(Vector3.up, Vector3.zero);
        float distance = waterPlane.Raycast(ray, out var enter) ? camera.WorldToScreenPoint(ray.GetPoint(enter)).z
            : Mathf.Abs(camera.transform.position.y) * 4f;
        return ChartHoverIndex.MetresPerPixel(camera, Mathf.Max(1f, distance));
    }
    /// <summary>
    /// Each node checks its tag before its name, and the nearest matching node wins. The name
    /// argument is used only when no ancestor yields a class.
    /// </summary>
    public static ZoomClass Category(Transform parent, string name = "") {
        for (var t = parent; t != null; t = t.parent) {
            var tag = t.GetComponent<ZoomClassTag>(); if (tag != null) return tag.Category;
            var fromName = Classify(t.name); if (fromName != ZoomClass.Always) return fromName;
        }
        return Classify(name);
    }
    /// <summary>
    /// Matching is case-insensitive substring search, and the first matching group wins, so the
    /// order of the groups matters. For example, "Vedenalainen kaapeli" hits "kaapeli" and returns
    /// Cables before any later group is tried. Null or unmatched text returns Always.
    /// </summary>
    public static ZoomClass Classify(string value) {
        var text = (value ?? "").ToLowerInvariant();
        if (text.Contains("cblsub") || text.Contains("pipsol") || text.Contains("cable") || text.Contains("pipeline")
            || text.Contains("kaapeli") || text.Contains("putkilinja")) return ZoomClass.Cables;
        if (text.Contains("uwtroc") || text.Contains("obstrn") || text.Contains("foul")) return ZoomClass.Rocks;
        if (text.Contains("wreck")) return ZoomClass.Wrecks;
        if (text.Contains("soundg") || text.Contains("sounding") || text.Contains("syvyyspiste")) return ZoomClass.Soundings;
        if (text.Contains("sbdare") || text.Contains("swpare") || text.Contains("drgare") || text.Contains("waterway dredging") || text.Contains("waterway disposal") || text.Contains("seabed quality")) return ZoomClass.Seabed;
        if (text.Contains("depcnt") || text.Contains("depth contour") || text.Contains("syvyyskayra")) return ZoomClass.DepthContours;
        if (text.Contains("korkeuskayra") || text.Contains("land contour")) return ZoomClass.LandContours;
        if (text.Contains("waterway sectors")) return ZoomClass.Sectors;
        if (text.Contains("waterway lights") || text.Contains("enc lights")) return ZoomClass.Lights;
        if (text.Contains("waterway marks") || text.Contains("enc boy") || text.Contains("enc bcn") || text.Contains("waterway signs")) return ZoomClass.Aids;
        if (text.Contains("fairway") || text.Contains("waterway boards") || text.Contains("waterway areas")) return ZoomClass.Fairways;
        if (text.Contains("resare") || text.Contains("mipare") || text.Contains("unsare") || text.Contains("restriction") || text.Contains("restricted") || text.Contains("waterway speed")) return ZoomClass.Limits;
        if (text.Contains("building") || text.Contains("footprint")) return ZoomClass.Buildings;
        if (text.Contains("digiroad") || text.Contains("road deck") || text.Contains("road surface") || text.Contains("waterway bridges")) return ZoomClass.Roads;
        if (text.Contains("landmark") || text.Contains("waterway radar") || text.Contains("waterway locks") || text.Contains("station") || text.Contains("masto") || text.Contains("torni")) return ZoomClass.Landmarks;
        return ZoomClass.Always;
    }
    public static void Validate(ZoomProfile p) {
        // The profile must be version 1 and have 1 to 12 bands.
        if (p == null || p.version != 1 || p.bands == null || p.bands.Length < 1 || p.bands.Length > 12) throw new InvalidDataException("Tuntematon tai virheellinen zoomiprofiili.");
        // Starting at 0 forces the first upper bound above zero; each later bound must exceed the
        // one before it.
        float previous = 0;
        foreach (var b in p.bands) {
            // visible may use only bits 0–14, and each scale must lie in 0.4–2.5, the same range
            // as the panel sliders.
            if (b == null || string.IsNullOrWhiteSpace(b.name) || b.name.Length > 60 || float.IsNaN(b.upperMetresPerPixel)
                || float.IsInfinity(b.upperMetresPerPixel) || b.upperMetresPerPixel <= previous || b.upperMetresPerPixel > 1000000f
                || (b.visible & ~short.MaxValue) != 0 || b.visible < 0 || !ValidScale(b.markScale) || !ValidScale(b.lightScale) || !ValidScale(b.sectorScale))
                throw new InvalidDataException("Zoomirajojen pitää kasvaa ja kokojen olla välillä 0,4–2,5.");
            previous = b.upperMetresPerPixel;
        }
    }
    static bool ValidScale(float v) { return !float.IsNaN(v) && v >= .4f && v <= 2.5f; }
    /// <summary>
    /// The 64 KiB size check runs before the file is read. Profile and Revision change only after
    /// Validate passes, so a rejected file leaves the active profile untouched.
    /// </summary>
    public static void Load(string file) {
        if (new FileInfo(file).Length > 64 * 1024) throw new InvalidDataException("Profiilitiedosto on liian suuri.");
        var loaded = JsonUtility.FromJson<ZoomProfile>(File.ReadAllText(file));
        Validate(loaded); Profile = loaded; Revision++;
    }
    public static void Save(string file) {
        // Validates first so an invalid profile is never written, and creates the target directory
        // if it does not exist.
        Validate(Profile); file = Path.GetFullPath(file); Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Writing to a .tmp file and then swapping it in means an interrupted write does not
        // truncate the existing file. File.Replace needs an existing destination, hence the Move
        // branch.
        var tmp = file + ".tmp"; File.WriteAllText(tmp, JsonUtility.ToJson(Profile, true));
        if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
    }
    public static string ConfigPath { get { return Path.Combine(Application.persistentDataPath, "zoom-profile.json"); } }

    void Awake() {
        // The default export path is a separate file from ConfigPath, so exporting does not
        // overwrite the persisted settings.
        path = Path.Combine(Application.persistentDataPath, "Selronor-zoom.json");
        // Runs with --uxv-smoke skip the saved profile and keep the defaults. A load failure is
        // reported in status and in the log, and the previous profile stays active.
        try { if (!Environment.GetCommandLineArgs().Contains("--uxv-smoke") && File.Exists(ConfigPath)) Load(ConfigPath); }
        catch (Exception e) { status = "Zoomiprofiilin lataus: " + e.Message; Debug.LogWarning(status); }
    }
    public void DrawPanel(Camera primary, Action<float> preview) {
        GUILayout.Label("Zoomikalibrointi • metriä / kuvapiste\nJokainen ruutu käyttää omaa zoomiporrastaan.");
        var cameras = MapViewportRig.Cameras(primary);
        for (int i = 0; i < cameras.Length; i++) GUILayout.Label("Ruutu " + (i + 1) + ": " + CameraPixel(cameras[i]).ToString("0.0") + " m/px • " + Band(CameraPixel(cameras[i])).name);
        int next = GUILayout.SelectionGrid(selected, Profile.bands.Select(b => b.name).ToArray(), 2);
        // Emptying threshold makes the field refill from the newly selected band.
        if (next != selected) { selected = next; threshold = ""; }
        // Keeps the index in range if an import or reset left fewer bands.
        selected = Mathf.Clamp(selected, 0, Profile.bands.Length - 1);
        var band = Profile.bands[selected];
        // The lower bound is the previous band's exclusive upper bound, which makes it inclusive
        // for this band, matching Band's strict comparison.
        float low = selected == 0 ? 0 : Profile.bands[selected - 1].upperMetresPerPixel;
        GUILayout.Label("Alaraja " + low.ToString("0.##") + " m/px (sisältyy)\nYläraja (ei sisälly):");
        if (threshold.Length == 0) threshold = band.upperMetresPerPixel.ToString(CultureInfo.InvariantCulture);
        threshold = GUILayout.TextField(threshold);
        if (GUILayout.Button("Aseta zoomiraja")) {
            if (float.TryParse(threshold, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) {
                // The new value is applied to the profile first and then the whole profile is
                // validated; on failure the old value is restored. Example: setting band 1 to 1
                // when band 0 ends at 2 breaks the ordering and is rolled back.
                var old = band.upperMetresPerPixel; band.upperMetresPerPixel = value;
                try { Validate(Profile); Revision++; status = "Zoomiraja päivitetty."; }
                catch (Exception ex) { band.upperMetresPerPixel = old; status = ex.Message; }
            } else status = "Syötä numero pisteellä desimaalierottimena.";
        }
        // Middle bands preview at their midpoint, for example 10–40 gives 25. The last band's
        // upper bound is effectively open, so it previews at twice its lower bound: 150 gives 300.
        if (GUILayout.Button("Esikatsele porrasta pääruudussa")) preview(selected == Profile.bands.Length - 1 ? low * 2f : Mathf.Max(.1f, (low + band.upperMetresPerPixel) / 2f));
        scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(230));
        for (int i = 1; i < classes.Length; i++) {
            bool on = (band.visible & (int)classes[i]) != 0;
            bool shown = GUILayout.Toggle(on, names[i]);
            // Sets or clears the class bit and bumps Revision so consumers see the change.
            if (shown != on) { band.visible = shown ? band.visible | (int)classes[i] : band.visible & ~(int)classes[i]; Revision++; }
        }
        GUILayout.EndScrollView();
        // The slider range matches ValidScale, so scales set here always validate. These edits do
        // not change Revision.
        GUILayout.Label("Merimerkkien koko × " + band.markScale.ToString("0.00")); band.markScale = GUILayout.HorizontalSlider(band.markScale, .4f, 2.5f);
        GUILayout.Label("Loistojen koko × " + band.lightScale.ToString("0.00")); band.lightScale = GUILayout.HorizontalSlider(band.lightScale, .4f, 2.5f);
        GUILayout.Label("Sektorikaavion koko × " + band.sectorScale.ToString("0.00")); band.sectorScale = GUILayout.HorizontalSlider(band.sectorScale, .4f, 2.5f);
        GUILayout.Label("Valinnat vaikuttavat esitykseen. Reitityksen ja varoitusten lähdeaineisto säilyy. Muut näkyvyysvalinnat voivat edelleen piilottaa kohteita.");
        if (GUILayout.Button("Tallenna käyttöasetukseksi")) Try(() => { Save(ConfigPath); }, "Tallennettu. Käytössä myös seuraavalla käynnistyksellä.");
        GUILayout.Label("Siirrettävän JSON-tiedoston polku:"); path = GUILayout.TextField(path);
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Vie JSON")) Try(() => { Save(path); }, "JSON viety.");
        // Save runs only if Load succeeded, so a good import is persisted to ConfigPath and a bad
        // one changes nothing.
        if (GUILayout.Button("Tuo JSON")) Try(() => { Load(path); selected = 0; threshold = ""; Save(ConfigPath); }, "JSON tuotu ja tallennettu.");
        GUILayout.EndHorizontal();
        // Defaults are not saved until the user saves them.
        if (GUILayout.Button("Palauta oletusportaat")) { Profile = Defaults(); Revision++; selected = 0; threshold = ""; status = "Oletukset palautettu. Tallenna halutessasi."; }
        GUILayout.Label(status);
    }
    /// <summary>
    /// Shows the success message, or the exception's message if the action throws.
    /// </summary>
    void Try(Action a, string message) { try { a(); status = message; } catch (Exception e) { status = e.Message; } }
}

public static class ZoomCalibrationChecks {
    /// <summary>
    /// Runs checks on the shared static profile and returns the count. The caller's profile is
    /// restored and the temporary file removed even when a check throws.
    /// </summary>
    public static int Run(string directory) {
        int count = 0;
        void Check(bool ok, string name) { if (!ok) throw new Exception("Zoom calibration: " + name); count++; }
        var saved = ZoomCalibration.Profile;
        var file = Path.Combine(directory, "zoom-roundtrip.json");
        try {
            ZoomCalibration.Profile = ZoomCalibration.Defaults();
            ZoomCalibration.Validate(ZoomCalibration.Profile);
            // At 1 m/px the first band shows every class; at 20 m/px the 10–40 band hides rocks.
            Check(ZoomCalibration.Visible(ZoomClass.Rocks, 1) && !ZoomCalibration.Visible(ZoomClass.Rocks, 20), "near rocks, distant suppression");
            Check(!ZoomCalibration.Visible(ZoomClass.Cables, 20) && ZoomCalibration.Visible(ZoomClass.Cables, 1), "cables follow independent zoom bands");
            Check(ZoomCalibration.Visible(ZoomClass.Sectors, 16) && !ZoomCalibration.Visible(ZoomClass.Sectors, 80), "sector diagrams retained at normal area zoom and suppressed in overview");
            Check(ZoomCalibration.Visible(ZoomClass.Limits, 500) && ZoomCalibration.Visible(ZoomClass.Always, 500), "navigation limits and base surfaces retained");
            // A value exactly on a boundary belongs to the next band.
            Check(ZoomCalibration.Band(2) == ZoomCalibration.Profile.bands[1], "exact boundary belongs to next band");
            // Adds a bit and a custom mark size to the 10–40 band so the round trip can be
            // checked; after reload, Cables is expected visible at 20 m/px.
            ZoomCalibration.Profile.bands[2].visible |= (1 << 2);
            ZoomCalibration.Profile.bands[2].markScale = 1.73f;
            ZoomCalibration.Save(file);
            ZoomCalibration.Profile = ZoomCalibration.Defaults();
            ZoomCalibration.Load(file);
            Check(ZoomCalibration.Visible(ZoomClass.Cables, 20) && Mathf.Abs(ZoomCalibration.Band(20).markScale - 1.73f) < .0001f, "JSON restores custom selection and size");
            // Keeps the loaded profile's reference so the test can confirm the rejected import did
            // not replace it.
            var invalid = ZoomCalibration.Profile;
            File.WriteAllText(file, "{\"version\":99,\"bands\":[]}");
            bool rejected = false;
            try { ZoomCalibration.Load(file); } catch (InvalidDataException) { rejected = true; }
            Check(rejected && ZoomCalibration.Profile == invalid, "invalid import preserves active settings");
            // Band 1's bound drops below band 0's bound of 2, breaking the strict ordering. This
            // edits the active profile in place.
            invalid.bands[1].upperMetresPerPixel = 1;
            rejected = false;
            try { ZoomCalibration.Validate(invalid); } catch (InvalidDataException) { rejected = true; }
            Check(rejected, "unordered zoom bands rejected");
            Check(ZoomCalibration.Classify("Vedenalainen kaapeli") == ZoomClass.Cables && ZoomCalibration.Classify("ENC UWTROC") == ZoomClass.Rocks && ZoomCalibration.Classify("ENC WRECKS") == ZoomClass.Wrecks, "actual source class names mapped");
            var nearGo=new GameObject("calibration near camera");var distantGo=new GameObject("calibration distant camera");
            // Both cameras are orthographic with the same 800×600 rect and differ only in size, so
            // only the zoom band should decide rock visibility.
            try{var near=nearGo.AddComponent<Camera>();var distant=distantGo.AddComponent<Camera>();near.orthographic=distant.orthographic=true;near.pixelRect=distant.pixelRect=new Rect(0,0,800,600);
                near.orthographicSize=300;distant.orthographicSize=6000;ZoomCalibration.Profile=ZoomCalibration.Defaults();
                Check(ZoomCalibration.Visible(ZoomClass.Rocks,ZoomCalibration.CameraPixel(near))&&!ZoomCalibration.Visible(ZoomClass.Rocks,ZoomCalibration.CameraPixel(distant)),"two simultaneous cameras keep independent visibility");}
            finally{UnityEngine.Object.DestroyImmediate(nearGo);UnityEngine.Object.DestroyImmediate(distantGo);} 
        } finally { ZoomCalibration.Profile = saved; if (File.Exists(file)) File.Delete(file); }
        return count;
    }
}
}

/*
 * A Unity component that keeps a catalogue of extra nautical chart packages beside a built-in
 * chart layer: encrypted local packages from its folder plus licensed ones listed by a retail
 * bridge. New data comes from an S-57 folder through an external converter, or from a sealed
 * .nlchart file or HTTPS download decrypted with a password; worker tasks hand the JSON to Update
 * through a concurrent queue, and Update installs it on the main thread. Once per second Update
 * finds packages near enabled cameras and loads at most one at a time off the main thread. It
 * keeps at most three visible as child GameObjects. Refresh bumps a generation counter so loads
 * started against an older catalogue are discarded.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Selronor.Core;
using Selronor.Licensing;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>Store-loaded chart packages. Each package is self-contained, which allows updates and removals without touching the built-in training chart.</summary>
    public sealed class ChartLibrary : MonoBehaviour
    {
        /// <summary>
        /// Catalogue entries in the order they were added by Refresh; catalogueIndex and
        /// packageCandidates refer to entries by their position in this list.
        /// </summary>
        private readonly List<ChartCatalogue> catalogue = new List<ChartCatalogue>();
        /// <summary>
        /// Package id to the child GameObject that shows it; Update keeps the count at three or
        /// fewer.
        /// </summary>
        private readonly Dictionary<string, GameObject> active = new Dictionary<string, GameObject>();
        /// <summary>
        /// JSON produced by import worker tasks, waiting for Update to install it on the main
        /// thread; Update takes one item per frame.
        /// </summary>
        private readonly ConcurrentQueue<string> completed = new ConcurrentQueue<string>();
        /// <summary>
        /// attempted holds the signature of the import folder's last seen contents, compared by the
        /// folder watcher in Update.
        /// </summary>
        private string input = "", password = "", status = "", exportPath = "", attempted = "";
        private bool watch = true;
        /// <summary>
        /// Graphical water data of each active package, possibly null; when a package goes away,
        /// the first remaining non-null entry is passed to waterDisplay, or null if none remains.
        /// </summary>
        private readonly Dictionary<string, LandChartData> waterComplements = new Dictionary<string, LandChartData>();
        /// <summary>
        /// Spatial index over the bounds of every catalogue entry, rebuilt by Refresh so its result
        /// indices stay aligned with catalogue.
        /// </summary>
        private MapBoundsIndex catalogueIndex = new MapBoundsIndex(Array.Empty<Bounds>());
        /// <summary>
        /// Catalogue positions whose bounds the index reports as touching a camera frustum;
        /// refilled each visibility pass.
        /// </summary>
        private readonly HashSet<int> packageCandidates = new HashSet<int>();
        /// <summary>
        /// Ids of packages that passed the frustum and distance tests in the latest visibility
        /// pass; a finished load is only activated if its id is still here.
        /// </summary>
        private readonly HashSet<string> wantedPackages = new HashSet<string>();
        /// <summary>
        /// Package id to the unscaled time before which a failed load is not retried; cleared by
        /// every Refresh.
        /// </summary>
        private readonly Dictionary<string, float> retryAfter = new Dictionary<string, float>();
        private string retailNote = "";
        private Camera primary;
        private GeoPosition origin;
        private LandEnvironment land;
        private Shader surface, overlay;
        private MarineEncLayer builtin;
        /// <summary>
        /// Read and written from worker tasks as well as the main thread, so both flags are
        /// volatile; busy blocks a second import, disposed stops work after OnDestroy.
        /// </summary>
        private volatile bool busy, disposed;
        /// <summary>
        /// Unscaled time of the next visibility pass; setting it to 0 forces a pass on the next
        /// frame.
        /// </summary>
        private float next;
        private string inbox;
        /// <summary>
        /// Unscaled time of the next import-folder scan, five seconds apart.
        /// </summary>
        private float watchNext;
        private Action<LandChartData> waterDisplay;
        /// <summary>Package JSON and mesh reconstruction run off the main thread; Unity objects are created back here.</summary>
        private Task<LoadedPackage> packageLoad;
        /// <summary>
        /// Result of a background load, carrying the catalogue generation that was current when the
        /// load started.
        /// </summary>
        private sealed class LoadedPackage { public ChartCatalogue Entry; public ChartPackage Data; public int Generation; }
        private string loadingId;
        /// <summary>
        /// Incremented by each Refresh; a load whose Generation no longer matches is dropped.
        /// </summary>
        private int catalogueGeneration;
        /// <summary>
        /// The converter process while an import runs, so OnDestroy can kill it.
        /// </summary>
        private Process runningConverter;
        private RetailChartsBridge retail;

        /// <summary>Local package folder.</summary>
        public string Folder { get { return Path.Combine(Application.persistentDataPath, "Charts"); } }
        public int ActivePackages { get { return active.Count; } }
        public int KnownPackages { get { return catalogue.Count; } }

        /// <summary>
        /// Must run before Update, which uses the camera, folders and built-in layer set here.
        /// </summary>
        public void Initialize(Camera camera, GeoPosition frame, LandEnvironment environment, MarineEncLayer existing,
            Shader seabed, Shader notation, Action<LandChartData> replaceWater = null)
        {
            primary = camera; origin = frame; land = environment; builtin = existing; surface = seabed; overlay = notation; waterDisplay = replaceWater;
            Directory.CreateDirectory(Folder);
            // The first Refresh runs while retail is still null and so lists only local packages;
            // the second, after the bridge exists, also merges licensed packages.
            Refresh();
            retail = new RetailChartsBridge(null);
            Refresh();
            inbox = Path.Combine(Application.persistentDataPath, "ChartImport");
            Directory.CreateDirectory(inbox);
            // The text field starts at the import folder, so pressing the import button without
            // editing converts whatever is there.
            input = inbox;
            // Do not re-import an unchanged import folder that was already installed in a previous session.
            attempted = PlayerPrefs.GetString("Selronor.ChartImportSnapshot", "");
        }

        private static bool LegacySample(ChartCatalogue c) { return c.id == "f9b94e1d2b6082693e2ac642ab51c90108e8ab87a90d06f29252db877dc2980f"; }
        /// <summary>
        /// Converts catalogue extents into a centre and size, e.g. minX -100 and maxX 300 give
        /// centre x 100 and size 400.
        /// </summary>
        private static Bounds PackageBounds(ChartCatalogue c)
        {
            return new Bounds(new Vector3((c.minX + c.maxX) / 2, (c.minY + c.maxY) / 2, (c.minZ + c.maxZ) / 2),
                new Vector3(c.maxX - c.minX, c.maxY - c.minY, c.maxZ - c.minZ));
        }

        /// <summary>
        /// Rebuilds the catalogue from every *.json entry in the folder and from the retail bridge,
        /// then rebuilds the spatial index and forces a visibility pass.
        /// </summary>
        private void Refresh()
        {
            // Bumping the generation invalidates any package load in flight, and clearing
            // retryAfter lets failed packages be tried again at once.
            catalogueGeneration++; catalogue.Clear(); retryAfter.Clear();
            foreach (string p in Directory.EnumerateFiles(Folder, "*.json"))
            {
                try
                {
                    // An entry is kept only if its id is 64 lowercase hex digits, the same format
                    // Install produces, and all six extents are finite and ordered; a file that
                    // fails to parse sets status but does not stop the loop.
                    ChartCatalogue c = JsonUtility.FromJson<ChartCatalogue>(File.ReadAllText(p));
                    // The packaged training sample is outside the World Coordinate Frame used by user packages.
                    if (c.id != null && !LegacySample(c) && Regex.IsMatch(c.id, "^[a-f0-9]{64}$") && VesselProfile.Finite(c.minX) && VesselProfile.Finite(c.maxX) && VesselProfile.Finite(c.minY) && VesselProfile.Finite(c.maxY) && VesselProfile.Finite(c.minZ) && VesselProfile.Finite(c.maxZ) && c.minX <= c.maxX && c.minY <= c.maxY && c.minZ <= c.maxZ) catalogue.Add(c);
                }
                catch (Exception) { status = "Karttaluettelossa oli virheellinen tiedosto."; }
            }
            if (retail != null)
            {
                // A licensed package sharing any cell with the built-in chart is skipped and
                // counted, so each cell is drawn only once.
                var included = new HashSet<string>(builtin.Data.cells.Select(c => c.cell));
                int skipped = 0;
                foreach (ChartCatalogue c in retail.Catalogue())
                {
                    if (c.cells.Any(cell => included.Contains(cell.cell))) skipped++; else catalogue.Add(c);
                }
                retailNote = skipped > 0 ? skipped + " suojattua pakettia sisältää esittelykartassa jo olevan solun. Demo näyttää solun vain kerran." : "";
            }
            // Built from the freshly filled catalogue so that index results are valid positions in
            // it.
            catalogueIndex = new MapBoundsIndex(catalogue.Select(PackageBounds).ToArray()); next = 0;
        }

        /// <summary>
        /// Throws InvalidDataException unless the package is version 1 with 1 to 512 cells, all
        /// accepted, has all arrays present within their size caps, and has a triangle list whose
        /// length is a multiple of three.
        /// </summary>
        public static void Validate(ChartPackage p)
        {
            if (p == null || p.version != 1 || p.data == null || !VesselProfile.Finite(p.originLat) || !VesselProfile.Finite(p.originLon)
                || p.data.cells == null || p.data.cells.Length == 0 || p.data.cells.Length > 512 || p.data.cells.Any(c => !c.accepted)
                || p.data.features == null || p.data.paths == null || p.data.seabedVertices == null || p.data.seabedTriangles == null
                || p.data.features.Length > 2000000 || p.data.seabedVertices.Length > 2000000 || p.data.seabedTriangles.Length > 12000000 || p.data.seabedTriangles.Length % 3 != 0)
                throw new InvalidDataException("Karttapaketin rakenne ei kelpaa.");
            // The horizontal extents must be finite and ordered; vertical extents are not part of
            // the package and are derived in Install.
            if (!VesselProfile.Finite(p.minX) || !VesselProfile.Finite(p.maxX) || !VesselProfile.Finite(p.minZ) || !VesselProfile.Finite(p.maxZ) || p.minX > p.maxX || p.minZ > p.maxZ)
                throw new InvalidDataException("Karttapaketin rajat eivät kelpaa.");
            foreach (ChartDepthVertex v in p.data.seabedVertices) if (v == null || !VesselProfile.Finite(v.x) || !VesselProfile.Finite(v.z) || !VesselProfile.Finite(v.depth)) throw new InvalidDataException("Kartassa on virheellinen syvyys.");
            // Each triangle index must point inside the vertex array, so mesh building cannot read
            // out of range.
            foreach (int i in p.data.seabedTriangles) if (i < 0 || i >= p.data.seabedVertices.Length) throw new InvalidDataException("Kartassa on virheellinen kolmio.");
            // Each path needs finite points and a featureIndex within the features array.
            foreach (ChartPath path in p.data.paths) if (path == null || path.points == null || path.featureIndex < 0 || path.featureIndex >= p.data.features.Length || path.points.Any(v => v == null || !VesselProfile.Finite(v.x) || !VesselProfile.Finite(v.z))) throw new InvalidDataException("Kartassa on virheellinen viiva.");
        }

        /// <summary>
        /// Runs on the main thread from Update; it validates, stores the package encrypted, writes
        /// its catalogue entry and retires packages whose cells it fully takes over.
        /// </summary>
        public void Install(string json)
        {
            ChartPackage pkg = JsonUtility.FromJson<ChartPackage>(json);
            Validate(pkg);
            // The package must use the same geographic origin as the library, to within 1e-6,
            // because every package's coordinates are relative to that origin.
            if (Math.Abs(pkg.originLat - origin.Latitude) > 1e-6 || Math.Abs(pkg.originLon - origin.Longitude) > 1e-6)
                throw new InvalidDataException("Karttapaketin koordinaatisto poikkeaa kirjaston koordinaatistosta.");
            var builtinIds = new HashSet<string>(builtin.Data.cells.Select(c => c.cell));
            if (pkg.data.cells.Any(c => builtinIds.Contains(c.cell))) throw new InvalidDataException("Paketti sisältää jo sovelluksessa olevan karttasolun. Päivitys tehdään yhtenäisessä karttapaketissa.");
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            string id;
            // The id is the lowercase hex SHA-256 of the JSON bytes, so installing identical JSON
            // again maps to the same file and is not rewritten.
            using (SHA256 hash = SHA256.Create()) id = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            string packagePath = Path.Combine(Folder, id + ".chart");
            // Writing to a .new file and then moving it means a .chart file never exists
            // half-written.
            if (!File.Exists(packagePath)) { byte[] sealedPackage = ChartEncryption.Local(bytes, true); File.WriteAllBytes(packagePath + ".new", sealedPackage); File.Move(packagePath + ".new", packagePath); }

            var incoming = new HashSet<string>(pkg.data.cells.Select(c => c.cell));
            // Other catalogue entries sharing at least one cell with the incoming package are
            // candidates for replacement.
            ChartCatalogue[] replaced = catalogue.Where(c => c.id != id && c.cells != null && c.cells.Any(cell => incoming.Contains(cell.cell))).ToArray();
            foreach (ChartCatalogue old in replaced)
            {
                if (old.retail) throw new InvalidDataException("Paketti sisältää lisenssiin sidotussa karttapaketissa olevan karttasolun.");
                // A replacement must cover every cell of the old package; e.g. old cells A and B
                // with new cell A only is rejected, so no area disappears.
                if (old.cells.Any(c => !incoming.Contains(c.cell))) throw new InvalidDataException("Sisällytä entiset ja uudet solut samaan tuontihakemistoon, jotta alueita ei katoa.");
                foreach (EncCell oldCell in old.cells)
                {
                    EncCell newCell = pkg.data.cells.First(c => c.cell == oldCell.cell);
                    // Because of the check above, First always finds the old cell in the new
                    // package; an older edition, or the same edition with a lower update number,
                    // is refused, e.g. old 3/2 against new 3/1, while new 4/0 passes.
                    if (int.TryParse(oldCell.edition, out int oldEd) && int.TryParse(newCell.edition, out int newEd) &&
                        (newEd < oldEd || (newEd == oldEd && int.Parse(newCell.update) < int.Parse(oldCell.update))))
                        throw new InvalidDataException("Vanhempi karttapäivitys ei korvaa uudempaa.");
                }
            }
            // Vertical extents are derived: minY is three times the deepest vertex depth below
            // zero, e.g. depth 20 gives -60, or 0 when there are no vertices; maxY is fixed at
            // 1000.
            ChartCatalogue entry = new ChartCatalogue { id = id, title = pkg.title, cells = pkg.data.cells,
                minX = pkg.minX, maxX = pkg.maxX, minZ = pkg.minZ, maxZ = pkg.maxZ,
                minY = -pkg.data.seabedVertices.Select(v => v.depth).DefaultIfEmpty(0f).Max() * 3f,
                maxY = 1000f };
            File.WriteAllText(Path.Combine(Folder, id + ".json"), JsonUtility.ToJson(entry));

            foreach (ChartCatalogue old in replaced)
            {
                // A replaced package that is on screen is destroyed at once so the old and new
                // cells are not drawn together.
                if (active.TryGetValue(old.id, out GameObject oldLayer)) { UnityEngine.Object.Destroy(oldLayer); active.Remove(old.id); }
                waterComplements.Remove(old.id);
                string oldPath = Path.Combine(Folder, old.id + ".json");
                // Renaming the old catalogue entry with a unique suffix leaves its file in place
                // but out of the *.json listing, so the next Refresh no longer lists it.
                File.Move(oldPath, oldPath + ".superseded." + Guid.NewGuid().ToString("N"));
            }
            // After replaced packages lose their water data, waterDisplay gets the first remaining
            // water set or null.
            if (replaced.Length > 0) waterDisplay?.Invoke(waterComplements.Values.FirstOrDefault(w => w != null));
            // Storing the folder signature only after a successful install stops the same folder
            // contents from being imported again in a later session.
            PlayerPrefs.SetString("Selronor.ChartImportSnapshot", attempted);
            Refresh(); status = "Karttapaketti tallennettu salattuun kirjastoon."; next = 0;
        }

        /// <summary>
        /// Starts one import on a worker task; inputs are copied first so the task does not read
        /// fields the GUI may change meanwhile.
        /// </summary>
        private void Import()
        {
            // busy stays set until Update installs the result or the task reports an error.
            if (busy) return;
            string selected = input.Trim();
            string secret = password;
            string importer = Path.Combine(Application.streamingAssetsPath, "ChartImporter", "chart-importer.exe");
            busy = true; status = "Tuodaan ja tarkistetaan kartta-aineistoa…";
            Task.Run(() =>
            {
                try
                {
                    string json;
                    // HTTPS links and .nlchart files are sealed packets opened with the password;
                    // anything else is treated as S-57 data for the converter.
                    if (selected.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        json = Encoding.UTF8.GetString(ChartEncryption.Import(ReadPacket(selected), secret));
                    else if (File.Exists(selected) && Path.GetExtension(selected).Equals(".nlchart", StringComparison.OrdinalIgnoreCase))
                        json = Encoding.UTF8.GetString(ChartEncryption.Import(ReadPacket(selected), secret));
                    else
                    {
                    if (!File.Exists(importer)) throw new FileNotFoundException("S-57-tuontityökalu puuttuu.");
                    ProcessStartInfo info = new ProcessStartInfo(importer);
                    info.UseShellExecute = false; info.CreateNoWindow = true; info.RedirectStandardOutput = true; info.RedirectStandardError = true;
                    // The origin is formatted with the invariant culture so the converter always
                    // receives a point as decimal separator.
                    info.Arguments = "--input " + Quote(selected) + " --origin-lat " + origin.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + " --origin-lon " + origin.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    using (Process process = Process.Start(info))
                    {
                        runningConverter = process;
                        // Both output streams are drained asynchronously before waiting, so the
                        // child cannot block on a full pipe buffer.
                        Task<string> errorText = process.StandardError.ReadToEndAsync();
                        Task<string> payloadText = process.StandardOutput.ReadToEndAsync();
                        // Bound the untrusted input time instead of waiting forever for an exporter fault.
                        if (!process.WaitForExit(600000)) { process.Kill(); throw new TimeoutException("Karttatuonti ylitti 10 minuutin aikarajan."); }
                        // Only the last 600 characters of the error output become the message
                        // shown in status.
                        if (process.ExitCode != 0) throw new InvalidDataException(errorText.Result.Substring(Math.Max(0, errorText.Result.Length - 600)));
                        json = payloadText.Result;
                        // Also bound the process transport, not merely the later write to disk.
                        if (json.Length > 268435456) throw new InvalidDataException("Karttapaketti on liian suuri. Jaa se alueisiin.");
                    }
                    // The importer emits one compact complete package. Persistence remains in C#.
                    }
                    // After OnDestroy the result is dropped instead of being queued for a
                    // component that no longer updates.
                    if (disposed) return;
                    completed.Enqueue(json);
                }
                catch (Exception e) { status = e.Message; busy = false; }
                finally { runningConverter = null; }
            });
        }
        /// <summary>
        /// Wraps the path in quotes for the command line; a trailing backslash would escape the
        /// closing quote and an embedded quote or newline would split the argument, so such paths
        /// are refused.
        /// </summary>
        private static string Quote(string text) { if (text.Contains('"') || text.Contains('\n') || text.EndsWith("\\")) throw new ArgumentException("Virheellinen aineistopolku."); return "\"" + text + "\""; }
        /// <summary>
        /// Reads a sealed packet from an HTTPS link or a local file, refusing anything over 128
        /// MiB.
        /// </summary>
        private static byte[] ReadPacket(string path)
        {
            // Cap the sealed package size so a hostile packet cannot exhaust memory.
            const long limit = 128L * 1024L * 1024L;
            if (path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(path);
                // Connection and read timeouts are 15 seconds each and redirects are not followed.
                request.Timeout = 15000; request.ReadWriteTimeout = 15000; request.AllowAutoRedirect = false;
                using (System.Net.WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    // ContentLength is -1 when the server does not declare a size, so this only
                    // catches declared sizes; the loop below enforces the cap while reading.
                    if (response.ContentLength > limit) throw new InvalidDataException("Karttapaketti on liian suuri.");
                    byte[] buffer = new byte[65536]; int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { if (memory.Length + read > limit) throw new InvalidDataException("Karttapaketti on liian suuri."); memory.Write(buffer, 0, read); }
                    return memory.ToArray();
                }
            }
            // Inspect the file size before loading it all into memory.
            if (new FileInfo(path).Length > limit) throw new InvalidDataException("Karttapaketti on liian suuri.");
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Each frame: refresh when the retail bridge asks, install one finished import, scan the
        /// import folder, run the visibility pass, then collect a finished background load.
        /// </summary>
        private void Update()
        {
            if (retail != null && retail.Poll()) Refresh();
            // Install errors only change status; busy is cleared either way so the user or the
            // watcher can import again.
            if (completed.TryDequeue(out string json)) { try { Install(json); } catch (Exception e) { status = e.Message; } finally { busy = false; } }
            if (watch && !busy && Time.unscaledTime >= watchNext)
            {
                watchNext = Time.unscaledTime + 5f;
                try
                {
                    // Only files whose extension is a number are considered, e.g. .000 or .001, up
                    // to 4096 of them.
                    FileInfo[] files = Directory.EnumerateFiles(inbox, "*", SearchOption.AllDirectories)
                        .Where(p => int.TryParse(Path.GetExtension(p).TrimStart('.'), out _)).Take(4096).Select(p => new FileInfo(p)).ToArray();
                    // A scan starts an import only when there is a base .000 file and every file
                    // has been unchanged for more than three seconds, so partly copied folders are
                    // skipped.
                    if (files.Any(f => f.Extension == ".000") && files.All(f => (DateTime.UtcNow - f.LastWriteTimeUtc).TotalSeconds > 3))
                    {
                        // The signature joins each file's full path, length and write time in
                        // sorted order, so any added, removed or rewritten file changes it.
                        string signature = string.Join("|", files.OrderBy(f => f.FullName).Select(f => f.FullName + ":" + f.Length + ":" + f.LastWriteTimeUtc.Ticks));
                        if (signature != attempted)
                        {
                            attempted = signature; input = inbox; Import();
                        }
                    }
                }
                catch (Exception e) { status = e.Message; }
            }
            // Visibility pass, once per second or sooner when next is reset.
            if (Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 1f;
                wantedPackages.Clear(); packageCandidates.Clear();
                Camera[] cameras = MapViewportRig.Cameras(primary);
                Plane[][] frusta = new Plane[cameras.Length][];
                // Disabled cameras leave a null frustum entry that the tests below skip.
                for (int i = 0; i < cameras.Length; i++) if (cameras[i].enabled) { frusta[i] = GeometryUtility.CalculateFrustumPlanes(cameras[i]); catalogueIndex.Query(frusta[i], packageCandidates); }
                var visible = new List<KeyValuePair<float, ChartCatalogue>>();
                foreach (int catalogueIndexValue in packageCandidates)
                {
                    ChartCatalogue c = catalogue[catalogueIndexValue];
                    Bounds box = PackageBounds(c);
                    float distance = float.PositiveInfinity;
                    // Uses the squared distance from each camera that sees the box to the nearest
                    // point of the box; a camera inside the box gives 0.
                    for (int i = 0; i < cameras.Length; i++) if (frusta[i] != null && GeometryUtility.TestPlanesAABB(frusta[i], box)) distance = Mathf.Min(distance, (box.ClosestPoint(cameras[i].transform.position) - cameras[i].transform.position).sqrMagnitude);
                    // Packages not seen by any enabled camera, or 150000 units or more away
                    // (compared as squares to avoid a square root), are not wanted.
                    if (float.IsInfinity(distance) || distance >= 150000f * 150000f) continue;
                    wantedPackages.Add(c.id);
                    visible.Add(new KeyValuePair<float, ChartCatalogue>(distance, c));
                }
                // Match actual chart visibility rather than an arbitrary catalogue or insertion order.
                foreach (string staleId in active.Keys.Where(id => !wantedPackages.Contains(id)).ToArray())
                {
                    // Packages no longer wanted are destroyed at once; their water data is dropped
                    // and, if they had some, waterDisplay gets the next remaining water set.
                    UnityEngine.Object.Destroy(active[staleId]); active.Remove(staleId);
                    bool availableElsewhere = waterComplements.TryGetValue(staleId, out LandChartData removedWater) && removedWater != null;
                    waterComplements.Remove(staleId);
                    if (availableElsewhere) waterDisplay?.Invoke(waterComplements.Values.FirstOrDefault(w => w != null));
                }
                // Nearest first, so with at most three active packages and a single load at a time
                // the closest chart is fetched first.
                visible.Sort((a, b) => a.Key.CompareTo(b.Key));
                // File IO, signature checks and per-vertex chart reconstruction must not stall rendering.
                if (packageLoad == null && active.Count < 3)
                    foreach (KeyValuePair<float, ChartCatalogue> candidate in visible)
                    {
                        ChartCatalogue c = candidate.Value;
                        // Skips packages already shown and those still in their retry delay after
                        // a failed load.
                        if (active.ContainsKey(c.id) || retryAfter.TryGetValue(c.id, out float retryAt) && Time.unscaledTime < retryAt) continue;
                        string path = Path.Combine(Folder, c.id + ".chart"); int generation = catalogueGeneration; loadingId = c.id;
                        // Licensed packages load through the retail bridge, local ones from their
                        // .chart file; the loop breaks after starting one task.
                        packageLoad = Task.Run(() => new LoadedPackage { Entry = c, Data = c.retail ? retail.Load(c.id, origin) : LoadLocalPackage(path, origin), Generation = generation }); break;
                    }
            }
            // Collects a finished load: a fault is rethrown so one catch handles both load and
            // activation errors.
            if (packageLoad != null && packageLoad.IsCompleted)
            {
                try
                {
                    if (packageLoad.IsFaulted) throw packageLoad.Exception.GetBaseException();
                    // Activation needs the component alive, the same catalogue generation, the
                    // package still wanted and not yet shown, and fewer than three active; a
                    // failure blocks that id for 30 seconds and any outcome forces a new
                    // visibility pass.
                    LoadedPackage loaded = packageLoad.Result;
                    // Discard work invalidated while it was running, then recheck the current frustum.
                    if (!disposed && loaded.Generation == catalogueGeneration && wantedPackages.Contains(loaded.Entry.id) && !active.ContainsKey(loaded.Entry.id) && active.Count < 3) Activate(loaded.Entry, loaded.Data);
                }
                catch (Exception e) { status = e.Message; retryAfter[loadingId] = Time.unscaledTime + 30f; }
                finally { packageLoad = null; loadingId = null; next = 0; }
            }
        }

        /// <summary>
        /// Runs on a worker task: reads and decrypts a .chart file, then checks its structure and
        /// origin exactly as Install does.
        /// </summary>
        internal static ChartPackage LoadLocalPackage(string path, GeoPosition frame)
        {
            // Inspect the file size before loading it all into memory.
            if (new FileInfo(path).Length > 256L * 1024L * 1024L + 1024L * 1024L) throw new InvalidDataException("Karttapaketti on liian suuri. Jaa se alueisiin.");
            // The size cap checked just above is 256 MiB plus 1 MiB, a little over the 256 MiB
            // allowed for converter output.
            byte[] unsealedPackage = ChartEncryption.Local(File.ReadAllBytes(path), false);
            ChartPackage package = JsonUtility.FromJson<ChartPackage>(Encoding.UTF8.GetString(unsealedPackage));
            Validate(package);
            if (Math.Abs(package.originLat - frame.Latitude) > 1e-6 || Math.Abs(package.originLon - frame.Longitude) > 1e-6) throw new InvalidDataException("Karttapaketin koordinaatisto poikkeaa kirjaston koordinaatistosta.");
            return package;
        }
        /// <summary>
        /// Builds one child GameObject holding the package's chart layer, land mesh and light
        /// objects; any exception destroys that object and is rethrown to Update.
        /// </summary>
        private void Activate(ChartCatalogue entry, ChartPackage p)
        {
            GameObject go = new GameObject("ENC package " + entry.title);
            go.transform.SetParent(transform, false);
            try
            {
                SpatialMapPresentation presentation = go.AddComponent<SpatialMapPresentation>();
                presentation.Initialize(primary);
                // Extra packages use the same navigational portrayal as the built-in ENC.
                MarineEncLayer layer = go.AddComponent<MarineEncLayer>();
                // The layer gets the package data and the shared presentation; the panel rectangle
                // leaves a 12-pixel margin.
                layer.Initialize(primary, land, new Rect(12, 12, 390, Screen.height - 24), surface, overlay, null, p.data, presentation);
                layer.SetBottomVisible(true);
                DrawLand(p.land, go.transform, presentation);
                EncLightObjects.Build(p.data, go.transform, primary, origin);
                active[entry.id] = go;
                // Registered only after every build step succeeds, so a failed activation leaves
                // no entry in active or waterComplements.
                waterComplements[entry.id] = p.graphicalWater;
                if (p.graphicalWater != null) waterDisplay?.Invoke(p.graphicalWater);
                status = "Näkyvän alueen karttapaketti: " + entry.title;
            }
            catch { UnityEngine.Object.Destroy(go); throw; }
        }

        /// <summary>
        /// Adds a flat land mesh at height 0 from the package's vertices; nothing is drawn when the
        /// mesh is missing or empty.
        /// </summary>
        private void DrawLand(WorldMesh data, Transform parent, SpatialMapPresentation presentation)
        {
            if (data == null || data.vertices == null || data.vertices.Length == 0) return;
            Material m = new Material(Shader.Find("Selronor/World surface")) { color = new Color(.96f, .93f, .78f) };
            // The material is handed to an OwnedMapMesh component on the package object.
            parent.gameObject.AddComponent<OwnedMapMesh>().Material = m;
            presentation.Add("ENC land", parent, data.vertices.Select(p => new Vector3(p.x, 0, p.z)).ToArray(), data.triangles, null, m);
        }

        /// <summary>
        /// Immediate-mode panel, so it must be called from an OnGUI pass.
        /// </summary>
        public void DrawPanel()
        {
            GUILayout.Label("KARTTAKIRJASTO • S-57");
            GUILayout.Label("Kirjastossa " + KnownPackages + " lisäpakettia • näkyvällä alueella " + ActivePackages);
            watch = GUILayout.Toggle(watch, "Tuo uudet S-57-solut automaattisesti");
            GUILayout.Label("S-57-tuontihakemisto:\n" + inbox);
            GUILayout.Label("S-57-hakemisto, .nlchart-paketti tai HTTPS-latauslinkki");
            input = GUILayout.TextField(input);
            GUILayout.Label("Jaetun .nlchart-paketin salasana");
            password = GUILayout.PasswordField(password, '•');
            // The import button is disabled while an import is running, matching the busy check in
            // Import.
            bool old = GUI.enabled; GUI.enabled = !busy;
            if (GUILayout.Button("Tuo aineisto karttakirjastoon")) Import();
            GUI.enabled = old;
            GUILayout.Label(status);
            GUILayout.Label("Salattu paikallinen kirjasto:\n" + Folder);
            if (GUILayout.Button("Karttapakettien latauspalvelu")) Application.OpenURL("https://charts.example/selronor/charts/");
            if (retail != null) retail.DrawPanel();
            if (retailNote.Length > 0) GUILayout.Label(retailNote);
            foreach (ChartCatalogue c in catalogue)
            {
                GUILayout.Label(c.title);
                // Licensed packages are bound to the receipt and are never offered for export.
                if (c.retail) GUILayout.Label("Lisenssiin sidottu aineisto • vienti ei ole käytössä.");
                else
                {
                    // One export path field is shared by every listed package.
                    GUILayout.Label("Jaettavan paketin tallennuspolku (.nlchart)"); exportPath = GUILayout.TextField(exportPath);
                    if (GUILayout.Button("Vie tämä salattuna jakelupakettina"))
                    {
                        try
                        {
                            // Refuses to overwrite an existing file.
                            if (File.Exists(exportPath)) throw new IOException("Tiedosto on jo olemassa. Valitse uusi tallennusnimi.");
                            // The local .chart is decrypted with the local key and resealed with
                            // the panel password, so the recipient needs only that password to
                            // import it.
                            byte[] savedPackage = ChartEncryption.Local(File.ReadAllBytes(Path.Combine(Folder, c.id + ".chart")), false);
                            byte[] sealedPackage = ChartEncryption.Export(savedPackage, password);
                            File.WriteAllBytes(exportPath, sealedPackage);
                            status = "Jakelupaketti tallennettu. Vastaanottaja tarvitsee salasanan.";
                        } catch (Exception e) { status = e.Message; }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the component disposed so worker results are dropped, releases the retail bridge
        /// and stops a converter that is still running.
        /// </summary>
        private void OnDestroy()
        {
            disposed = true;
            retail?.Dispose();
            // Errors from killing are ignored, e.g. when the process exits between the check and
            // the kill.
            try { if (runningConverter != null && !runningConverter.HasExited) runningConverter.Kill(); }
            catch (Exception) { }
        }
    }
}

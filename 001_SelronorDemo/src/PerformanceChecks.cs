/*
 * Runs only when the process is started with the performance flag, and measures a map scene after
 * the demo reports it is ready. It renders the rig's cameras for each of five named views (far,
 * near, quad and two colour states) into off-screen textures. For each view it records frame-time
 * percentiles, allocations and map statistics, and saves a PNG contact sheet. It then times a
 * route grid build and a batch of land queries on a worker thread. Finally it writes a JSON report
 * to the path after `--uxv-report` and quits, with a non-zero exit code when any error was logged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Selronor.Demo
{
    public sealed class PerformanceChecks : MonoBehaviour
    {
        /// <summary>
        /// One view's measurements; JsonUtility serializes these public fields into both the log
        /// line and the report.
        /// </summary>
        [Serializable]
        public sealed class Sample
        {
            public string name;
            public double p50ms;
            public double p95ms;
            public double allocatedBytesPerFrame;
            public int frames;
            public int renderedCameras;
            public int visibleTriangles;
            public int residentMeshes;
            public int catalogChunks;
            public int cullCandidates;
            public int cullLeafTests;
            public int cullNodesVisited;
            public long residentBytes;
        }

        /// <summary>
        /// The whole run's output, filled in stages by Start and its worker task, then written as
        /// indented JSON.
        /// </summary>
        [Serializable]
        public sealed class Report
        {
            public double interfaceSeconds;
            public double startupSeconds;
            public double startupFrameP95Ms;
            public double longestStartupFrameMs;
            public double gridMs;
            public double gridAllocatedBytes;
            public double landQueryMs;
            public double landQueryAllocatedBytes;
            public int landHits;
            public int finiteCells;
            public List<Sample> views = new List<Sample>();
            public int runtimeErrors;
            public int width;
            public int height;
            public string gridSignature;
            public bool allocationCounterAvailable;
            public string renderingMode = "explicit camera render to texture with GPU readback";
        }

        /// <summary>
        /// Incremented by Log; a non-zero count makes the process exit with code 1.
        /// </summary>
        int errors;
        /// <summary>
        /// Counts post-render callbacks from every camera, not only the rig's, and is compared
        /// against the frame count per view.
        /// </summary>
        int rendered;
        void Rendered(Camera camera) { rendered++; }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            // Without the flag nothing is created, so normal runs are unaffected; vsync and the
            // frame cap are turned off so frame times are not clamped to the display rate.
            if (!Environment.GetCommandLineArgs().Contains("--selronor-performance")) return;
            Application.runInBackground = true;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            new GameObject("Performance verification").AddComponent<PerformanceChecks>();
        }

        void Awake()
        {
            Application.logMessageReceived += Log;
            Camera.onPostRender += Rendered;
        }

        void OnDestroy()
        {
            Application.logMessageReceived -= Log;
            Camera.onPostRender -= Rendered;
        }

        void Log(string message, string trace, LogType type)
        {
            // Errors, exceptions and failed asserts all count, while warnings and plain logs do
            // not.
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors++;
        }

        /// <summary>
        /// Renders each enabled rig camera into its own texture over the full rect, then reads one
        /// pixel back into the probe so the measured time includes the GPU finishing its work.
        /// </summary>
        static void RenderMap(Camera primary, RenderTexture[] targets, ref RenderTexture target, Texture2D probe)
        {
            Camera[] cameras = MapViewportRig.Cameras(primary);
            for (int c = 0; c < cameras.Length; c++)
            {
                if (cameras[c].enabled)
                {
                    Camera camera = cameras[c];
                    Rect area = camera.rect;
                    RenderTexture output = camera.targetTexture;
                    try
                    {
                        camera.targetTexture = targets[c];
                        camera.rect = new Rect(0, 0, 1, 1);
                        camera.Render();
                        // Ends up holding the last enabled camera's texture, which is the one the
                        // probe reads from.
                        target = targets[c];
                    }
                    finally
                    {
                        // Restored in finally so the on-screen viewport layout survives a failed
                        // render.
                        camera.targetTexture = output;
                        camera.rect = area;
                    }
                }
            }
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = target;
            probe.ReadPixels(new Rect(0, 0, 1, 1), 0, 0, false);
            probe.Apply(false, false);
            // The previously active render texture is put back so later reads and normal rendering
            // are not redirected.
            RenderTexture.active = previous;
        }

        IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            int reportIndex = Array.IndexOf(args, "--uxv-report");
            // Only the flag's position is checked here; the path is taken from the next argument
            // when the report and PNGs are written.
            if (reportIndex < 0) throw new ArgumentException("Performance report path missing");
            Stopwatch wait = Stopwatch.StartNew();
            AisGulfDemo demo = null;
            // Polls once per frame for up to 180 seconds until the demo object exists and reports
            // Ready.
            while (wait.Elapsed.TotalSeconds < 180 && (demo == null || !demo.Ready))
            {
                demo = FindAnyObjectByType<AisGulfDemo>();
                yield return null;
            }
            if (demo == null || !demo.Ready) { Application.Quit(1); throw new Exception("Performance startup timeout"); }
            // A presentation that is not registered would not be drawn, so measuring it would be
            // meaningless.
            if (!RenderParticipants<SpatialMapPresentation>.Active.Contains(demo.Land.Presentation)) { Application.Quit(1); throw new Exception("Presentation missing from active rendering registry"); }
            var result = new Report {
                interfaceSeconds = demo.InterfaceSeconds,
                startupSeconds = wait.Elapsed.TotalSeconds,
                startupFrameP95Ms = demo.StartupFrameP95,
                longestStartupFrameMs = demo.LongestStartupFrame,
                width = Screen.width,
                height = Screen.height
            };
            SpatialMapPresentation map = demo.Land.Presentation;
            // First throws if no camera has this exact name.
            Camera primary = FindObjectsByType<Camera>(FindObjectsSortMode.None).First(c => c.gameObject.name == "AIS overview camera");
            RenderTexture[] targets = new RenderTexture[4];
            RenderTexture target = null;
            const int width = 1600, height = 900;
            Texture2D probe = new Texture2D(1, 1, TextureFormat.RGB24, false);
            // Overwrites the screen size stored above with the fixed 1600×900 capture size.
            result.width = width;
            result.height = height;
            MapViewportRig rig = MapViewportRig.Current;
            string[] views = { "far", "near", "quad", "colour-before", "colour-after" };
            for (int v = 0; v < views.Length; v++)
            {
                string name = views[v];
                rig.SetQuad(name == "quad");
                if (name.StartsWith("colour", StringComparison.Ordinal))
                {
                    demo.FocusMap(new Vector3(-800, 0, -2535), 420, 90);
                    // Only shared materials that have the palette property and a palette flag
                    // above 0.5 are switched: 0 for colour-before, 1 for colour-after. Because the
                    // materials are shared, every renderer using them changes.
                    foreach (Material material in demo.Marine.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).Distinct().Where(m => m != null && m.HasProperty("_ChartAreaPalette") && m.GetFloat("_ChartPalette") > .5f)) material.SetFloat("_ChartAreaPalette", name == "colour-after" ? 1 : 0);
                }
                else demo.FocusMap(new Vector3(-1648, 0, 1163), name == "far" ? 30000 : name == "near" ? 1000 : 5000, 55);
                Camera[] cameras = MapViewportRig.Cameras(primary);
                // Textures are rebuilt for every view because quad mode changes how many cameras
                // there are and their rects; slots beyond the camera count stay null.
                for (int c = 0; c < targets.Length; c++)
                {
                    if (targets[c] != null) { Destroy(targets[c]); targets[c] = null; }
                    if (c < cameras.Length)
                    {
                        Rect area = cameras[c].rect;
                        // Sized to the camera's share of 1600×900, so a rect of 0.5×0.5 gets
                        // 800×450 (never below 1 pixel) and keeps the project's anti-aliasing
                        // level.
                        targets[c] = new RenderTexture(Math.Max(1, Mathf.RoundToInt(area.width * width)), Math.Max(1, Mathf.RoundToInt(area.height * height)), 24) { antiAliasing = Math.Max(1, QualitySettings.antiAliasing) };
                        targets[c].Create();
                    }
                }
                float stable = Time.realtimeSinceStartup + 15;
                // Warm-up lasts at least 4 seconds (stable − 11) and while streaming or
                // preparation is pending, but never more than 15 seconds.
                while ((map.PendingVisible > 0 || map.PendingPreparation > 0 || Time.realtimeSinceStartup < stable - 11) && Time.realtimeSinceStartup < stable)
                {
                    RenderMap(primary, targets, ref target, probe);
                    yield return null;
                }
                int baseline = rendered;
                var frames = new List<double>(20000);
                // The counter is per thread, so only allocations on the main thread during the
                // 5-second window are counted.
                long allocated = GC.GetAllocatedBytesForCurrentThread();
                float end = Time.realtimeSinceStartup + 5;
                while (Time.realtimeSinceStartup < end)
                {
                    Stopwatch frame = Stopwatch.StartNew();
                    RenderMap(primary, targets, ref target, probe);
                    frames.Add(frame.Elapsed.TotalMilliseconds);
                    yield return null;
                }
                allocated = GC.GetAllocatedBytesForCurrentThread() - allocated;
                frames.Sort();
                // Percentiles come from the sorted list: with 200 frames, p50 is index 100 and p95
                // is index 190, clamped to the last index.
                result.views.Add(new Sample { name = name, p50ms = frames[frames.Count / 2], p95ms = frames[Math.Min(frames.Count - 1, (int)(frames.Count * .95))], allocatedBytesPerFrame = (double)allocated / frames.Count, frames = frames.Count, renderedCameras = rendered - baseline, visibleTriangles = map.VisibleTriangles, residentMeshes = map.ResidentMeshes, catalogChunks = map.CatalogChunks, cullCandidates = map.CullCandidates, cullLeafTests = map.CullLeafTests, cullNodesVisited = map.CullNodesVisited, residentBytes = map.ResidentBytes });
                Debug.Log("SELRONOR_PERFORMANCE_VIEW " + JsonUtility.ToJson(result.views.Last()));
                // Each timed frame must produce at least four camera callbacks in quad mode and
                // one otherwise, or the run fails.
                if (rendered - baseline < frames.Count * (name == "quad" ? 4 : 1)) { Application.Quit(1); throw new Exception("Performance render callbacks missing"); }
                RenderTexture previous = RenderTexture.active;
                Texture2D contact = new Texture2D(width, height, TextureFormat.RGB24, false);
                for (int c = 0; c < cameras.Length; c++)
                {
                    RenderTexture.active = targets[c];
                    Texture2D capture = new Texture2D(targets[c].width, targets[c].height, TextureFormat.RGB24, false);
                    capture.ReadPixels(new Rect(0, 0, targets[c].width, targets[c].height), 0, 0);
                    capture.Apply();
                    Rect area = cameras[c].rect;
                    // Each capture is placed at its viewport offset, so the sheet reproduces the
                    // on-screen layout.
                    contact.SetPixels(Mathf.RoundToInt(area.x * width), Mathf.RoundToInt(area.y * height), targets[c].width, targets[c].height, capture.GetPixels());
                    Destroy(capture);
                }
                contact.Apply();
                // The PNG is written next to the report file and named after the view.
                File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(args[reportIndex + 1]), "performance-" + name + ".png"), contact.EncodeToPNG());
                Destroy(contact);
                RenderTexture.active = previous;
            }
            rig.SetQuad(false);
            // Cameras still targeting these textures are detached before the textures are
            // destroyed.
            foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (Array.IndexOf(targets, camera.targetTexture) >= 0) camera.targetTexture = null;
            foreach (RenderTexture texture in targets) if (texture != null) Destroy(texture);
            Destroy(probe);
            var data = demo.Marine.Data;
            LandSurfaceGeometry land = demo.Land.Surface;
            // Runs on the thread pool, so the per-thread allocation counter measures only this
            // work. The coroutine reads the results only after the task completes.
            Task worker = Task.Run(() => {
            long before = GC.GetAllocatedBytesForCurrentThread();
            Stopwatch sw = Stopwatch.StartNew();
            double[] grid = RouteSurfaceGrid.Build(data, -3000, -5000, 320, 320, 20);
            sw.Stop();
            result.gridMs = sw.Elapsed.TotalMilliseconds;
            result.gridAllocatedBytes = GC.GetAllocatedBytesForCurrentThread() - before;
            const ulong offset = 1469598103934665603UL, prime = 1099511628211UL;
            ulong signature = offset;
            foreach (double cell in grid) {
                if (!double.IsNaN(cell)) result.finiteCells++;
                // Each cell is XORed into the running value and then multiplied by the prime. NaN
                // contributes a fixed pattern, and other values are rounded to 6 decimals so tiny
                // floating-point noise leaves the signature unchanged.
                signature = (signature ^ (ulong)(double.IsNaN(cell) ? long.MinValue : BitConverter.DoubleToInt64Bits(Math.Round(cell, 6)))) * prime;
            }
            result.gridSignature = signature.ToString("x16");

            before = GC.GetAllocatedBytesForCurrentThread();
            sw.Restart();
            // Queries a 100×100 lattice spaced 60 units apart: n = 101 gives (-2940, -940), and n
            // = 9999 gives (2940, 4940).
            for (int n = 0; n < 10000; n++) if (land.IntersectsSquare(-3000 + n % 100 * 60, -1000 + n / 100 * 60, 20)) result.landHits++;
            sw.Stop();
            result.landQueryMs = sw.Elapsed.TotalMilliseconds;
            result.landQueryAllocatedBytes = GC.GetAllocatedBytesForCurrentThread() - before;
            });
            while (!worker.IsCompleted) yield return null;
            if (worker.IsFaulted) { Application.Quit(1); throw worker.Exception.GetBaseException(); }
            // Zero allocations everywhere is taken to mean the counter is unsupported rather than
            // truly zero.
            result.allocationCounterAvailable = result.gridAllocatedBytes > 0 || result.landQueryAllocatedBytes > 0 || result.views.Any(v => v.allocatedBytesPerFrame > 0);
            result.runtimeErrors = errors;
            File.WriteAllText(args[reportIndex + 1], JsonUtility.ToJson(result, true));
            Debug.Log("SELRONOR_PERFORMANCE_OK " + args[reportIndex + 1]);
            Application.Quit(errors == 0 ? 0 : 1);
        }
    }
}

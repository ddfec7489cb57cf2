/*
 * Runs a scripted self-check inside a built player when the "--uxv-smoke" flag is on the command
 * line, and exits with code 0 on success or 1 on failure. Install creates a persistent runner
 * object after the first scene loads. Awake hooks the Unity log so error-level messages are
 * counted in runtimeErrors. Start waits for the scene, then picks one check routine based on which
 * demo component is present. Each routine counts passing claims through Require, logs an OK
 * marker, can write a JSON report to the path after "--uxv-report", and quits.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Selronor.Core;
using Selronor.Verification;
using UnityEngine;

namespace Selronor.Demo
{
    public sealed partial class RuntimeSmokeCheck : MonoBehaviour
    {
        /// <summary>
        /// Count of Error, Exception and Assert log messages since Awake; several checks require it
        /// to still be zero.
        /// </summary>
        private int runtimeErrors;

        /// <summary>
        /// Runs once after the first scene has loaded, so FindAnyObjectByType in Start can see the
        /// scene's objects.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            var args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "--uxv-smoke") < 0) return;
            // Keeps frames coming when the window is unfocused and lifts vsync and the frame cap,
            // so the frame and time waits below pass quickly.
            Application.runInBackground = true;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            Debug.Log("UXV30FLEET_PLAYER_CHECKS_START");
            var runner = new GameObject("Player verification");
            // The runner survives scene loads, so checks and the log hook stay alive if a demo
            // switches scenes.
            DontDestroyOnLoad(runner);
            runner.AddComponent<RuntimeSmokeCheck>();
        }

        private void Awake() { Application.logMessageReceived += CaptureError; }
        private void OnDestroy() { Application.logMessageReceived -= CaptureError; }
        private void CaptureError(string message, string trace, LogType type)
        {
            // The post-increment makes the camera dump run only for the first error, while every
            // later error still raises the count; the && means other log types neither count nor
            // dump.
            if ((type == LogType.Error || type == LogType.Exception || type == LogType.Assert) && runtimeErrors++ == 0)
                foreach (var camera in Camera.allCameras)
                    Debug.Log("SELRONOR_CAMERA_ERROR_CONTEXT " + camera.transform.position + " near=" + camera.nearClipPlane + " far=" + camera.farClipPlane + " projection=" + camera.projectionMatrix);
        }

        private IEnumerator Start()
        {
            // Gives the scene 20 frames to build its objects before anything is looked up.
            for (var frame = 0; frame < 20; frame++) yield return null;
            var aisView = FindAnyObjectByType<AisGulfDemo>();
            var args = Environment.GetCommandLineArgs();
            // Unified mode needs both the flag and an AIS view; without the view it falls through
            // to the other routines.
            var unifiedSmoke = aisView != null && Array.IndexOf(args, "--selronor-unified-smoke") >= 0;
            if (unifiedSmoke)
            {
                var screenshotIndex = Array.IndexOf(args, "--uxv-screenshot");
                // A loader screenshot is only taken if startup is still running, saved next to the
                // requested screenshot path.
                if (screenshotIndex >= 0 && !aisView.Ready)
                {
                    ScreenCapture.CaptureScreenshot(Path.Combine(Path.GetDirectoryName(args[screenshotIndex + 1]), "startup-loader.png"));
                    yield return new WaitForEndOfFrame();
                }
            }
            if (aisView != null)
            {
                // Waits up to 300 seconds of real time for the navigation view to report Ready,
                // one frame per check.
                var deadline = Time.realtimeSinceStartup + 300f;
                while (!aisView.Ready && Time.realtimeSinceStartup < deadline) yield return null;
                if (!aisView.Ready)
                {
                    // Quit is requested first because the throw only ends this coroutine and the
                    // player would otherwise keep running.
                    Application.Quit(1);
                    throw new Exception("Navigation startup did not complete");
                }
            }
            // Routines are tried in a fixed order: unified, world atlas, Kotka terrain, plain AIS,
            // NOAA chart, then the default fleet scene below; the first match ends Start.
            if (unifiedSmoke)
            {
                yield return RunChecks(aisView);
                yield break;
            }
            var world = FindAnyObjectByType<WorldAtlasDemo>();
            if (world != null)
            {
                yield return Run(world);
                yield break;
            }
            if (aisView != null && aisView.UseKotkaTerrain)
            {
                yield return CheckKotka(aisView);
                yield break;
            }
            if (aisView != null)
            {
                yield return CheckAis(aisView);
                yield break;
            }
            var chart = FindAnyObjectByType<NoaaChartDemo>();
            if (chart != null)
            {
                yield return RunNoaaChecks(chart);
                yield break;
            }
            // With every claim passing, the default scene makes 12 checks: three general, two for
            // each of the three boats, and three for seabed and preview, so the log reads
            // "UXV30FLEET_PLAYER_CHECKS_OK 12".
            var checks = 0;
            try
            {
                Require(runtimeErrors == 0, "scene startup has no runtime errors", ref checks);
                Require(OpenCpnGeodesy.IsAvailable, "native DLL loads in built Unity player", ref checks);
                Require(Camera.allCamerasCount == 1, "navigation camera initialized", ref checks);
                foreach (var id in new[] { "UXV30-9m", "Saatto-1", "Syva-1" })
                {
                    Require(GameObject.Find(id) != null, "boat model initialized: " + id, ref checks);
                    var route = GameObject.Find(id + " route");
                    Require(route != null && route.GetComponent<LineRenderer>().positionCount > 1, "route initialized: " + id, ref checks);
                }
                var seabed = GameObject.Find("Synthetic seabed - not Gulf of Finland chart");
                // Require throws on failure, so the seabed lookups on the next line only run when
                // seabed is non-null.
                Require(seabed != null && seabed.GetComponent<MeshFilter>().sharedMesh.vertexCount > 3000, "bathymetry mesh initialized", ref checks);
                Require(seabed.GetComponent<Renderer>().sharedMaterial.shader.isSupported, "seabed shader supported", ref checks);
                Require(GameObject.Find("Selected vessel navigable cells") != null, "vessel clearance preview initialized", ref checks);
                Debug.Log("UXV30FLEET_PLAYER_CHECKS_OK " + checks);
                var index = Array.IndexOf(args, "--uxv-report");
                if (index >= 0 && index + 1 < args.Length)
                    File.WriteAllText(args[index + 1], "{\"passed\":" + checks + ",\"runtimeErrors\":" + runtimeErrors + ",\"unity\":\"" + Application.unityVersion + "\"}");
                Application.Quit(0);
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                Application.Quit(1);
            }
        }

        private IEnumerator CheckAis(AisGulfDemo overview)
        {
            var args = Environment.GetCommandLineArgs();
            var network = Array.IndexOf(args, "--uxv-ais-network") >= 0;
            if (network)
            {
                // With "--uxv-ais-network" set, waits up to 25 seconds for a live AIS fetch;
                // without it the snapshot data is checked at once.
                var deadline = Time.realtimeSinceStartup + 25f;
                while (!overview.Ais.LiveReceived && Time.realtimeSinceStartup < deadline) yield return null;
            }
            try
            {
                // The count starts from the value AisChecks.Run returns, and WaterwayChecks.Run
                // adds its own count later.
                var checks = Selronor.Verification.AisChecks.Run();
                Require(runtimeErrors == 0, "no runtime errors", ref checks);
                Require(Camera.allCamerasCount == 1, "one AIS camera", ref checks);
                Require(overview.Ais.Traffic.Count > 100, "received real AIS data", ref checks);
                overview.Ais.RefreshDisplay();
                Require(overview.Ais.VisibleCount > 0, "real targets inside Gulf overview", ref checks);
                Require(GameObject.Find("Natural Earth coastline") != null, "coast overview rendered", ref checks);
                checks += Selronor.Verification.WaterwayChecks.Run();
                Require(overview.Waterways != null && overview.Waterways.FeatureCount > 15000, "real waterway layers initialized", ref checks);
                Require(overview.Waterways.GetComponentsInChildren<MeshRenderer>().All(r => r.sharedMaterial.shader.isSupported), "waterway symbol and line shaders supported", ref checks);
                var fairways = GameObject.Find("Waterway fairways");
                Require(fairways != null && fairways.activeInHierarchy, "fairway lines enabled", ref checks);
                // Hides and then restores the fairway layer, checking activeInHierarchy after each
                // call so the toggle is tested in both directions.
                overview.Waterways.SetLayerVisible("fairways", false);
                Require(!fairways.activeInHierarchy, "fairway layer hides", ref checks);
                overview.Waterways.SetLayerVisible("fairways", true);
                Require(fairways.activeInHierarchy, "fairway layer restores", ref checks);
                var picked = false;
                // First throws if there is no "marks" layer, which the catch below turns into a
                // logged exception and exit code 1.
                foreach (var mark in overview.Waterways.Data.layers.First(l => l.key == "marks").features.Where(f => f.type == "Merimajakka"))
                {
                    var point = mark.points[0];
                    // Projects each lighthouse mark relative to a fixed origin at latitude 60,
                    // longitude 26.3, lifts it to height 10, and converts it to screen pixels for
                    // a pick attempt.
                    var markPos = AisTraffic.Project(new GeoPosition(60d, 26.3), new GeoPosition(point.lat, point.lon));
                    var markScreen = Camera.allCameras[0].WorldToScreenPoint(new Vector3((float)markPos.X, 10f, (float)markPos.Z));
                    if (overview.Waterways.InspectAt(markScreen))
                    {
                        picked = true;
                        break;
                    }
                }
                Require(picked && overview.Waterways.HoverText.Length > 0, "actual navigation aid supports source hover", ref checks);
                // Because && binds tighter than ||, this passes automatically without the network
                // flag; with it, a live fetch must have arrived and LastFetchMs must be above
                // zero.
                Require(!network || overview.Ais.LiveReceived && overview.Ais.LastFetchMs > 0L, "real HTTPS AIS fetch succeeded when requested", ref checks);
                // The reverse case: without the network flag, LiveReceived must stay false.
                Require(network || !overview.Ais.LiveReceived, "snapshot is not mislabeled as live", ref checks);
                var view = Camera.allCameras[0];
                var hovered = false;
                foreach (var line in overview.Ais.GetComponentsInChildren<LineRenderer>())
                {
                    var lineScreen = view.WorldToScreenPoint(line.bounds.center);
                    // Only lines in front of the camera, on screen, and at a screen x above 410
                    // pixels are tried for hover.
                    if (lineScreen.z > 0f && lineScreen.x > 410f && lineScreen.x < Screen.width && lineScreen.y > 0f && lineScreen.y < Screen.height && overview.Ais.InspectAt(lineScreen))
                    {
                        hovered = true;
                        break;
                    }
                }
                Require(hovered && overview.Ais.HoverText.Contains("MMSI") && overview.Ais.HoverText.Contains("UTC"), "actual AIS target hover exposes identity and timestamp", ref checks);
                overview.Ais.ShowTargets = false;
                overview.Ais.RefreshDisplay();
                // Integer division picks the screen centre, for example (960, 540) on a 1920×1080
                // screen; with targets hidden, a pick there must fail.
                Require(overview.Ais.VisibleCount == 0 && !overview.Ais.InspectAt(new Vector2(Screen.width / 2, Screen.height / 2)), "hidden AIS targets cannot be picked", ref checks);
                overview.Ais.ShowTargets = true;
                overview.Ais.RefreshDisplay();
                Require(overview.Ais.VisibleCount > 0, "target visibility restores", ref checks);
                var screenshot = Array.IndexOf(args, "--uxv-screenshot");
                if (screenshot >= 0 && screenshot + 1 < args.Length)
                {
                    // Renders the AIS camera off-screen at a fixed 1440×1000 with 4× antialiasing,
                    // independent of the window size.
                    var target = new RenderTexture(1440, 1000, 24) { antiAliasing = 4 };
                    var previous = RenderTexture.active;
                    var image = new Texture2D(1440, 1000, TextureFormat.RGB24, false);
                    view.targetTexture = target;
                    view.Render();
                    RenderTexture.active = target;
                    image.ReadPixels(new Rect(0, 0, 1440, 1000), 0, 0);
                    image.Apply();
                    File.WriteAllBytes(args[screenshot + 1], image.EncodeToPNG());
                    // Restores the camera target and the active render texture, then frees the
                    // temporary texture and image, so the later capture coroutine sees the normal
                    // view.
                    view.targetTexture = null;
                    RenderTexture.active = previous;
                    Destroy(image);
                    target.Release();
                    Destroy(target);
                }
                var report = Array.IndexOf(args, "--uxv-report");
                if (report >= 0 && report + 1 < args.Length)
                    File.WriteAllText(args[report + 1], "{\"passed\":" + checks + ",\"runtimeErrors\":" + runtimeErrors + ",\"liveFetch\":" + (overview.Ais.LiveReceived ? "true" : "false") + ",\"received\":" + overview.Ais.Traffic.Count + ",\"visible\":" + overview.Ais.VisibleCount + ",\"unity\":\"" + Application.unityVersion + "\"}");
                Debug.Log("UXV30FLEET_AIS_PLAYER_CHECKS_OK " + checks);
                // With a screenshot requested, a second capture coroutine takes over and this
                // routine ends without quitting.
                if (screenshot >= 0 && screenshot + 1 < args.Length)
                {
                    StartCoroutine(CaptureAisNavigation(overview, Path.Combine(Path.GetDirectoryName(args[screenshot + 1]), "navigation-ais-ui.png")));
                    yield break;
                }
                Application.Quit(0);
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                Application.Quit(1);
            }
        }

        /// <summary>
        /// The counter only moves for a passing claim. A failure throws with the claim text as the
        /// message, which the callers' catch blocks log; the player is told to quit with 1 first,
        /// since Run(WorldAtlasDemo) has no catch.
        /// </summary>
        private static void Require(bool condition, string claim, ref int checks)
        {
            if (!condition) { Application.Quit(1); throw new Exception(claim); }
            checks++;
        }
    }
}

/*
 * Runs a timed map stress pass only when the process was started with --uxv-stress, then quits
 * with exit code 0 if nothing logged an error and 1 otherwise. Install creates a persistent object
 * after the first scene loads, and Awake hooks the log so every error, assert or exception is
 * counted. Start waits for the AisGulfDemo map, then visits six positions in each of four passes.
 * At each view it samples frame time and allocated memory for three seconds and logs the result.
 * It can also write a JSON summary to the path given after --uxv-stress-report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine.Profiling;
using Selronor.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Selronor.Demo
{
    /// <summary>Editor/player stress pass entered only by `--uxv-stress`.</summary>
    public sealed class MapStressCheck : MonoBehaviour
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (!Environment.GetCommandLineArgs().Contains("--uxv-stress")) return;
            GameObject check = new GameObject("Map stress verification");
            // Keeps the check alive through any scene change during the run.
            DontDestroyOnLoad(check);
            check.AddComponent<MapStressCheck>();
        }
        private int errors;
        private void Awake()
        {
            // Lets frames keep advancing when the window loses focus, so the timed loops below
            // still progress.
            Application.runInBackground = true;
            Application.logMessageReceived += OnLog;
        }
        private void OnDestroy() { Application.logMessageReceived -= OnLog; }
        private void OnLog(string message, string trace, LogType kind)
        {
            if (kind == LogType.Error || kind == LogType.Assert || kind == LogType.Exception) errors++;
        }
        private System.Collections.IEnumerator Start()
        {
            Debug.Log("UXV30FLEET_STRESS_START");
            float deadline = Time.realtimeSinceStartup + 90;
            AisGulfDemo map;
            // Waits up to 90 real seconds for the map, its land data and the rest of its layers to load.
            while (!(map = FindAnyObjectByType<AisGulfDemo>()) || map.Land == null || !map.Land.Loaded || !map.Ready)
            {
                // On timeout the loop exits and the check below decides. Ready is not checked
                // there, so a loaded land layer alone lets the pass run.
                if (Time.realtimeSinceStartup >= deadline) break;
                yield return null;
            }
            if (map == null || map.Land == null || !map.Land.Loaded) { Debug.LogError("Stress map did not load"); Application.Quit(1); yield break; }
            Vector3[] positions = { new Vector3(-1648, 0, 1163), new Vector3(-1305, 0, 5513), new Vector3(12000, 0, 16000), new Vector3(-7000, 0, 26000), new Vector3(3000, 0, 30000), Vector3.zero };
            long peak = 0; float worst = 0; int views = 0; Stopwatch clock = Stopwatch.StartNew();
            // Even passes use a close view (1600, 35) and odd passes a wide one (50000, 75).
            // Contours and bottom layers are shown only from pass 2 on, so each zoom runs both
            // with and without them.
            for (int pass = 0; pass < 4; pass++)
                foreach (Vector3 position in positions)
                {
                    map.Topography.SetLayerVisible("korkeuskayra", pass >= 2);
                    if (map.Marine != null && map.Marine.Loaded) map.Marine.SetBottomVisible(pass >= 2);
                    map.FocusMap(position, pass % 2 == 0 ? 1600 : 50000, pass % 2 == 0 ? 35 : 75);
                    deadline = Time.realtimeSinceStartup + 3;
                    while (Time.realtimeSinceStartup < deadline)
                    {
                        double before = clock.Elapsed.TotalMilliseconds;
                        map.Topography.InspectAt(new Vector2(Screen.width * .65f, Screen.height * .5f));
                        map.Waterways.InspectAt(new Vector2(Screen.width * .65f, Screen.height * .5f));
                        // A sample covers the two inspections plus one yielded frame, and only the
                        // largest sample is kept.
                        yield return null; worst = Math.Max(worst, (float)(clock.Elapsed.TotalMilliseconds - before));
                        peak = Math.Max(peak, Profiler.GetTotalAllocatedMemoryLong());
                    }
                    Debug.Log("UXV30FLEET_STRESS_VIEW " + ++views + " allocated=" + Profiler.GetTotalAllocatedMemoryLong() + " gpuEstimate=" + map.Land.Presentation.ResidentBytes);
                    // Going over 512 MiB breaks out of the current pass only, so later passes
                    // still run. The LogError raises the error count, so the run exits with 1.
                    if (map.Land.Presentation.ResidentBytes > 512L * 1024 * 1024) { Debug.LogError("Stress GPU cache exceeded budget"); break; }
                }
            string[] arguments = Environment.GetCommandLineArgs(); int index = Array.IndexOf(arguments, "--uxv-stress-report");
            // Invariant culture keeps the decimal point a dot in the JSON whatever the system
            // locale is.
            if (index >= 0 && index + 1 < arguments.Length) File.WriteAllText(arguments[index + 1], "{\"views\":" + views + ",\"runtimeErrors\":" + errors + ",\"peakAllocatedBytes\":" + peak + ",\"worstFrameMs\":" + worst.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"graphics\":\"" + SystemInfo.graphicsDeviceType + "\"}");
            Debug.Log("UXV30FLEET_STRESS_END views=" + views + " errors=" + errors);
            Application.Quit(errors == 0 ? 0 : 1);
        }
    }
}

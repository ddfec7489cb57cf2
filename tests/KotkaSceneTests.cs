using System;
using System.Collections.Generic;
using System.IO;
using Selronor.Demo;
using Selronor.Player;
using UnityEngine;
using Xunit;

namespace Selronor.Tests
{
    // The player's engine is one per process: tests that run it in-process share this collection so they never overlap.
    [Collection("Player")]
    public class KotkaSceneTests
    {
        [Fact]
        public void Kotka3DStartsOnThePlainDataAndReachesReady()
        {
            // The scene writes its stores (voyages, chart library, preferences) under persistentDataPath: a fresh folder here.
            string folder = Path.Combine(Path.GetTempPath(), "selronor-kotka-" + Guid.NewGuid().ToString("N"));
            string saved = Environment.GetEnvironmentVariable("SELRONOR_PERSISTENT_DATA");
            var errors = new List<string>();
            Application.LogCallback capture = (message, trace, type) =>
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert) errors.Add(message);
            };
            Environment.SetEnvironmentVariable("SELRONOR_PERSISTENT_DATA", folder);
            Application.logMessageReceived += capture;
            try
            {
                // 600 frames are 10 s at the player's 60 Hz; the start on the plain data takes about 1 s.
                Assert.Equal(0, PlayerProgram.Run(new[] { "-scene", "Kotka3D", "-frames", "600" }));
            }
            finally
            {
                Application.logMessageReceived -= capture;
                Environment.SetEnvironmentVariable("SELRONOR_PERSISTENT_DATA", saved);
            }
            var scene = UnityEngine.Object.FindAnyObjectByType<AisGulfDemo>();
            Assert.NotNull(scene);
            Assert.True(scene.UseKotkaTerrain);
            Assert.True(scene.Ready, "Kotka3D did not reach Ready");
            Assert.Empty(errors);
            Assert.True(scene.Land.Loaded && scene.Marine.Loaded && scene.Marine.RoutingReady);
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}

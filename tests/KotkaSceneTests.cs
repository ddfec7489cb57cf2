using System;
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
        public void RoutePlannedByClicksIsSavedAndReopenedAfterARestart()
        {
            // Through the panels as a user: two clicks on open water south of the origin (top-down over "Selkäesimerkki"),
            // the vessel confirmed (routing starts), saved to SQLite; then "Poista viimeinen piste" must withdraw the check.
            string folder = Path.Combine(Path.GetTempPath(), "selronor-kotka-route-" + Guid.NewGuid().ToString("N"));
            string saved = Environment.GetEnvironmentVariable("SELRONOR_PERSISTENT_DATA");
            Directory.CreateDirectory(folder);
            string plan = Path.Combine(folder, "plan.txt"), reopen = Path.Combine(folder, "reopen.txt");
            File.WriteAllLines(plan, new[] { "90 click Haku", "95 field \"Paikan nimi\" Selkä", "100 click Selkäesimerkki", "105 click Kartta", "110 click Ylhäältä",
                "112 click \"Pohjoinen ylös\"", "115 click Reitit", "120 click \"Uusi reitti\"", "125 mouse 1200 540", "126 button 0", "135 mouse 1500 540", "136 button 0",
                "150 click \"Olen vahvistanut aluksen parametrit\"", "560 field REITIT Testireitti", "565 click \"Tallenna suunnitelma\"", "570 click \"Poista viimeinen piste\"" });
            File.WriteAllLines(reopen, new[] { "90 click Reitit", "100 click \"Avaa: Testireitti\"" });
            Environment.SetEnvironmentVariable("SELRONOR_PERSISTENT_DATA", folder);
            try
            {
                Assert.Equal(0, PlayerProgram.Run(new[] { "-scene", "Kotka3D", "-frames", "580", "-input", plan }));
                VoyageController voyage = UnityEngine.Object.FindAnyObjectByType<VoyageController>();
                VoyagePlan stored = voyage.Store.Get(voyage.Plan.id);
                Assert.True(stored.landChecked && stored.points.Count >= 2, voyage.RoutingStatus);
                Assert.Equal(stored.points.Count - 1, voyage.Plan.points.Count);
                Assert.False(voyage.RouteChecked);
                Assert.Equal(0, PlayerProgram.Run(new[] { "-scene", "Kotka3D", "-frames", "120", "-input", reopen }));
                voyage = UnityEngine.Object.FindAnyObjectByType<VoyageController>();
                Assert.Equal(("Testireitti", stored.points.Count), (voyage.Plan.name, voyage.Plan.points.Count));
            }
            finally { Environment.SetEnvironmentVariable("SELRONOR_PERSISTENT_DATA", saved); }
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}

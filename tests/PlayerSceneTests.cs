using Selronor.Player;
using UnityEngine;
using Xunit;

namespace Selronor.Tests
{
    // The player's engine is one per process: tests that run it in-process share this collection so they never overlap.
    [Collection("Player")]
    public class PlayerSceneTests
    {
        [Fact]
        public void SelronorSceneRunsAndPlansARouteForEachBoat()
        {
            Assert.Equal(0, PlayerProgram.Run(new[] { "-scene", "Selronor", "-frames", "20" }));
            foreach (var boat in new[] { "UXV30-9m", "Saatto-1", "Syva-1" })
            {
                var route = GameObject.Find(boat + " route");
                Assert.NotNull(route);
                Assert.True(route.GetComponent<LineRenderer>().positionCount > 1, boat + " has no route");
            }
        }
    }
}

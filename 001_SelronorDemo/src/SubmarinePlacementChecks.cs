/*
 * Self-checks LandSurfaceGeometry.DrapeLine and returns how many assertions passed, throwing on
 * the first one that fails. A square sloping down to a sunken centre tests clipping, exact
 * placement and depth scaling, and two separate triangles test splitting at a gap.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo
{
    /// <summary>
    /// Checks that marked underwater lines drape onto the chart's displayed seabed.
    /// </summary>
    public static class SubmarinePlacementChecks
    {
        public static int Run()
        {
            int count = 0;
            void Assert(bool ok, string name)
            {
                if (!ok) throw new Exception("Submarine placement: " + name);
                count++;
            }
            var vertices = new[]
            {
                new LandVertex { x = 0, z = 0 }, new LandVertex { x = 10, z = 0 },
                new LandVertex { x = 10, z = 10 }, new LandVertex { x = 0, z = 10 },
                new LandVertex { x = 5, z = 5, elevation = -10 }
            };
            // Four triangles fan from the corners to the centre vertex at (5,5), so the z=5 line
            // crosses their shared edges exactly at x=5.
            var surface = new LandSurfaceGeometry(vertices, new[] { 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0, 4 }, 3, false);
            var parts = surface.DrapeLine(new[] { new Vector3(-5, 2, 5), new Vector3(15, 2, 5) }, 0.18f);
            Assert(parts.Count == 1, "continuous bottom");
            Vector3[] path = parts[0];
            Assert(Math.Abs(path[0].x) < 1e-3 && Math.Abs(path.Last().x - 10) < 1e-3, "coverage clipping");
            // The centre elevation of -10 is expected at -30 here, so the check requires the
            // constructor argument 3 to multiply elevation, with 0.18 added as lift.
            Assert(path.Any(p => Math.Abs(p.x - 5) < 1e-3 && Math.Abs(p.y + 30 - 0.18f) < 1e-3), "exact triangle boundary and depth scale");
            Assert(path.All(p => surface.TryHeight(p.x, p.z, out float h) && Math.Abs(p.y - h - 0.18f) < 1e-3), "all vertices on displayed seabed");
            var gapped = new LandSurfaceGeometry(new[]
            {
                new LandVertex { x = 0, z = 0, elevation = -2 }, new LandVertex { x = 10, z = 0, elevation = -2 }, new LandVertex { x = 0, z = 10, elevation = -2 },
                new LandVertex { x = 20, z = 0, elevation = -8 }, new LandVertex { x = 30, z = 0, elevation = -8 }, new LandVertex { x = 30, z = 10, elevation = -8 }
            }, new[] { 0, 1, 2, 3, 4, 5 }, 1, false);
            // The line runs from x=-1 to 31 over both triangles, which share no edge, so two
            // separate pieces are required.
            Assert(gapped.DrapeLine(new[] { new Vector3(-1, 0, 1), new Vector3(31, 0, 1) }, 0.18f).Count == 2, "unknown gap never bridged");
            return count;
        }
    }
}

/*
 * Builds vegetation for a flat 900 by 900 square crossed by a road and checks that it appears only
 * on the source land-cover class, sits above the surface, avoids the road, and carries one colour
 * per vertex with some variation. The same chart's vertices are then switched to another class in
 * place and rebuilt with a fresh surface, which must yield nothing. Check throws with the failed
 * name or counts, so Run returns the count only when all checks pass.
 */
using System;
using System.Linq;
using Selronor.Demo;
using UnityEngine;

namespace Selronor.Verification
{
    public static class VegetationChecks
    {
        public static int Run()
        {
            var checks = 0;
            void Check(bool ok, string name)
            {
                if (!ok) throw new Exception("Vegetation abstraction: " + name);
                checks++;
            }
            var chart = new LandChartData
            {
                vertices = new[]
                {
                    new LandVertex { x = 0, z = 0, landCover = 30 },
                    new LandVertex { x = 900, z = 0, landCover = 30 },
                    new LandVertex { x = 900, z = 900, landCover = 30 },
                    new LandVertex { x = 0, z = 900, landCover = 30 }
                },
                triangles = new[] { 0, 2, 1, 0, 3, 2 },
                objects = Array.Empty<LandObject>(),
                paths = new[] { new LandPath { kind = "road", points = new[] {
                    new LandVertex { x = 450, z = 0 }, new LandVertex { x = 450, z = 900 } } } }
            };
            var surface = new LandSurfaceGeometry(chart.vertices, chart.triangles, 5, false);
            var result = VegetationAbstraction.Build(chart, surface, 5);
            Check(result.Count > 20 && result.Classes.Keys.Single() == 30, "grass abstraction only on source grass class");
            Check(result.Geometry.Vertices.All(p => p.y >= 0.179f), "ground cover stays above the actual surface");
            // The road runs along x = 450, so every vegetation vertex must stay at least 4.49 from
            // that line.
            Check(result.Geometry.Vertices.All(p => Mathf.Abs(p.x - 450) >= 4.49f), "road and clearance remain free of vegetation");
            Check(result.Colors.Count == result.Geometry.Vertices.Count &&
                  result.Colors.Distinct().Count() > 1, "classified variation matches geometry");
            // Assigning through the foreach variable changes the chart's own vertices, so the
            // rebuild below sees the new class.
            foreach (var v in chart.vertices) v.landCover = 80;
            var none = VegetationAbstraction.Build(chart, new LandSurfaceGeometry(chart.vertices, chart.triangles, 5, false), 5);
            Check(none.Count == 0 && none.Geometry.Vertices.Count == 0, "no growth on water class");
            return checks;
        }
    }
}

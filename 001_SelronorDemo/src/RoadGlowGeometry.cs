/*
 * Builds one surface patch marking lit road and parking areas. Each eligible road segment is
 * resampled into a centre line and widened into a ribbon of quads between offset left and right
 * edge points. Every quad, and every urban parking triangle, is then draped into the shared result
 * on whichever of the terrain and deck surfaces is given.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo {
  public static class RoadGlowGeometry {
    public static LandSurfaceGeometry.Patch Build(LitRoadData data, bool urban, LandSurfaceGeometry terrain,
      LandSurfaceGeometry deck) {
      var result = new LandSurfaceGeometry.Patch();
      // Tunnels are never drawn, and inferred segments are drawn only in urban mode.
      foreach (var segment in data.segments)
        if (!segment.tunnel && (!segment.assumed || urban)) {
          var samples = EngineeredRoads.DisplayLine(new LandPath {
            width = segment.width,
            points = segment.points.Select(p => new LandVertex {x = p.x, z = p.z, elevation = p.elevation}).ToArray()
          }, 3f, false);
          var left = new UnityEngine.Vector2[samples.Count];
          var right = new UnityEngine.Vector2[samples.Count];
          for (var k = 0; k < samples.Count; k++) {
            Vector2 P(int j) => new Vector2(samples[j].x, samples[j].z);
            // At the first and last sample one of these differences is zero, so the checks below
            // borrow the other direction.
            var previous = (P(k) - P(Math.Max(0, k - 1))).normalized;
            var next = (P(Math.Min(samples.Count - 1, k + 1)) - P(k)).normalized;
            if (previous == Vector2.zero) previous = next;
            if (next == Vector2.zero) next = previous;
            var previousNormal = new Vector2(-previous.y, previous.x);
            var nextNormal = new Vector2(-next.y, next.x);
            var normal = (previousNormal + nextNormal).normalized;
            var half = Mathf.Clamp(segment.width, 3f, 30f) * 0.65f;
            // The miter lengthens the offset at bends so the ribbon keeps its width. For width 6,
            // half is 3.9: a straight line gives 3.9, a 90-degree bend gives a dot of about 0.707
            // and an offset of 5.5, and sharp bends are capped at 7.8.
            var miter = Mathf.Min(half * 2f, half / Mathf.Max(0.5f, Vector2.Dot(normal, nextNormal)));
            left[k] = P(k) + normal * miter;
            right[k] = P(k) - normal * miter; 
          }
          // Each pair of consecutive samples gives a quad ordered left forward, then right
          // backward, so its corners form a ring rather than a bow-tie.
          for (var k = 1; k < samples.Count; k++)
            Drape(new[] {left[k - 1], left[k], right[k], right[k - 1]});
        }

      // Parking areas are drawn from their index triangles, three indices per triangle.
      if (urban)
        foreach (var area in data.parking ?? Array.Empty<LitParkingArea>())
          for (var k = 0; k < area.triangles.Length; k += 3)
            Drape(new[] {
                new Vector2(area.vertices[area.triangles[k]].x, area.vertices[area.triangles[k]].z),
                new Vector2(area.vertices[area.triangles[k + 1]].x, area.vertices[area.triangles[k + 1]].z),
                new Vector2(area.vertices[area.triangles[k + 2]].x, area.vertices[area.triangles[k + 2]].z)});
      return result;

      void Drape(Vector2[] polygon) {
        terrain?.Drape(result, polygon, 0.25f);
        deck?.Drape(result, polygon, 0.25f);
      }
    }
  }
}

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Selronor.Demo {
  /// <summary>Road centre-line or area point.</summary>
  [Serializable]
  public sealed class LitRoadPoint {
    /// <summary>Projected X coordinate.</summary>
    public float x;
    /// <summary>Projected Z coordinate.</summary>
    public float z;
    /// <summary>Absolute project height.</summary>
    public float elevation;
    /// <summary>Whether <see cref="elevation"/> is valid.</summary>
    public bool hasElevation;
  }
  /// <summary>Road centre-line section together with its source and availability flags.</summary>
  [Serializable]
  public sealed class LitRoadSection {
    /// <summary>Stable section identifier.</summary>
    public string id;
    /// <summary>Road topology link identifier.</summary>
    public string linkId;
    /// <summary>Optional source road name.</summary>
    public string name;
    /// <summary>True for a motorway or expressway section.</summary>
    public bool motorway;
    /// <summary>True when the section belongs to a divided road.</summary>
    public bool divided;
    /// <summary>True for an urban section.</summary>
    public bool urban;
    /// <summary>True for tunnel geometry, which does not receive surface lamps.</summary>
    public bool tunnel;
    /// <summary>True when all or part of the section was inferred.</summary>
    public bool assumed;
    /// <summary>Road number used to distinguish adjacent carriageways.</summary>
    public int roadNumber;
    /// <summary>Measurement of the first point used to phase lamp spacing.</summary>
    public float startMeasure;
    /// <summary>Displayed carriageway width in metres.</summary>
    public float width = 6f;
    /// <summary>Centre-line points in traffic direction.</summary>
    public LitRoadPoint[] points;
  }
  /// <summary>Parking area that may emit lamp evidence.</summary>
  [Serializable]
  public sealed class LitParkingArea {
    /// <summary>Stable area identifier.</summary>
    public string id;
    /// <summary>Optional place name.</summary>
    public string name;
    /// <summary>Area vertices.</summary>
    public LitRoadPoint[] vertices;
    /// <summary>Lamp positions.</summary>
    public LitRoadPoint[] lamps;
    /// <summary>Triangle indices for drawing the area as surface evidence.</summary>
    public int[] triangles;
  }
  /// <summary>Versioned road lighting input package.</summary>
  [Serializable]
  public sealed class LitRoadData {
    /// <summary>Attribution and licence source label.</summary>
    public string source;
    /// <summary>Ordered road sections.</summary>
    public LitRoadSection[] segments;
    /// <summary>Optional urban parking and yard lighting areas.</summary>
    public LitParkingArea[] parking = Array.Empty<LitParkingArea>();
  }
  /// <summary>Estimated road lamp from the spacing model.</summary>
  public sealed class EstimatedRoadLamp {
    /// <summary>Projected lamp position.</summary>
    public Vector3 Position;
    /// <summary>Estimated fixture height in metres.</summary>
    public float Height;
    /// <summary>Source section identifier.</summary>
    public string Section;
    /// <summary>True when the host section or lamp was inferred.</summary>
    public bool Assumed;
  }
  /// <summary>Generates deterministic lamp evidence for surface rendering and analysis.</summary>
  public static class RoadLightingModel {
    /// <summary>
    /// Generates lamp evidence from road sections and optional parking areas.
    /// </summary>
    /// <param name="data">Road packages to evaluate. Invalid sections are ignored.</param>
    /// <param name="ground">Optional terrain height resolver used when section elevations are absent.</param>
    /// <param name="includeUrban">Include inferred and urban supplementary placements.</param>
    /// <returns>Deterministic evidence points; more than 100 000 lamps raise an exception.</returns>
    /// <remarks>
    /// Motorways use 50 m spacing with 15 m mast height, urban roads 25 m and other roads 50 m with
    /// 8 m masts. The section start measure keeps the lamp phase. Undivided motorways are lit on both
    /// sides; on a divided motorway a single row is placed on the side away from the nearest parallel
    /// carriageway of the same road.
    /// </remarks>
    public static List<EstimatedRoadLamp> Generate(LitRoadData data, Func<float, float, float> ground = null,
      bool includeUrban = true) {
      var result = new List<EstimatedRoadLamp>();
      // Maps 3 m cells to lamps already placed, used by AddLamp to drop near-duplicates across
      // sections.
      var occupied = new Dictionary<Vector2Int, List<Vector3>>();
      // Indexes every non-tunnel motorway segment into 50 m cells so divided carriageways can find
      // their parallel twin without scanning all segments.
      var motorwaysNearby = new Dictionary<Vector2Int, List<Tuple<LitRoadSection, LitRoadPoint, LitRoadPoint>>>();
      foreach (var section in data.segments.Where(r => r.motorway && !r.tunnel && r.points != null))
        for (var i = 1; i < section.points.Length; i++) {
          var a = section.points[i - 1]; var b = section.points[i];
          // Sampling at most every 50 m along the segment guarantees each 50 m cell it crosses
          // gets an entry; a 120 m segment takes 3 steps and 4 samples.
          var steps = Math.Max(1, Mathf.CeilToInt(
            Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z)) / 50f));
          var item = Tuple.Create(section, a, b);
          for (var k = 0; k <= steps; k++) {
            var bucket = new Vector2Int(
              Mathf.FloorToInt(Mathf.Lerp(a.x, b.x, (float)k / steps) / 50f),
              Mathf.FloorToInt(Mathf.Lerp(a.z, b.z, (float)k / steps) / 50f));
            if (!motorwaysNearby.TryGetValue(bucket, out var list))
              motorwaysNearby[bucket] = list = new List<Tuple<LitRoadSection, LitRoadPoint, LitRoadPoint>>();
            // A segment sampled twice in one cell is listed once.
            if (!list.Contains(item)) list.Add(item);
          }
        }

      foreach (var section in data.segments) {
        if (section.tunnel || section.points == null || section.points.Length < 2 ||
            (section.assumed && !includeUrban)) continue;
        var spacing = section.motorway || !section.urban ? 50 : 25;
        var height = section.motorway ? 15 : 8;
        // Starts the first lamp so lamps sit at multiples of spacing in absolute measure; with
        // startMeasure 60 and spacing 50 the first lamp is 40 m into the section.
        var nextMeasure = Mathf.Repeat(-section.startMeasure, spacing);
        var traversed = 0f;
        // Lamps stand 1 m outside the clamped half-width; a 6 m road puts them 4 m from the centre
        // line.
        var outside = Mathf.Clamp(section.width, 3f, 30f) / 2f + 1f;
        for (var i = 1; i < section.points.Length; i++) {
          var a = section.points[i - 1]; var b = section.points[i];
          var A = new Vector2(a.x, a.z); var B = new Vector2(b.x, b.z);
          var length = Vector2.Distance(A, B);
          // Near-zero segments are skipped to avoid dividing by their length; their measure is not
          // added to traversed.
          if (length < .01f) continue;
          var tangent = (B - A) / length;
          var plusSide = new Vector2(-tangent.y, tangent.x);
          // The small tolerance lets a lamp falling exactly on a segment end still be placed on
          // this segment.
          while (nextMeasure <= traversed + length + .0001f) {
            var t = Mathf.Clamp01((nextMeasure - traversed) / length);
            var horizontal = Vector2.Lerp(A, B, t);
            var elevation = a.hasElevation && b.hasElevation
              ? Mathf.Lerp(a.elevation, b.elevation, t)
              : ground?.Invoke(horizontal.x, horizontal.y) ?? 0f;
            var sides = section.motorway && !section.divided ? new[] { -1, 1 } : new[] { 1 };
            if (section.motorway && section.divided) {
              // Place the single lamp row on the side away from the nearest parallel
              // carriageway of the same road.
              const float bridgeLimit = 60f;
              // Carriageways farther than 60 m apart are not treated as a pair, leaving the
              // default plus side.
              var nearestMotorway = bridgeLimit;
              var motorwayOffset = 0f;
              var homeCell = new Vector2Int(
                Mathf.FloorToInt(horizontal.x / 50f), Mathf.FloorToInt(horizontal.y / 50f));
              for (var dx = -1; dx <= 1; dx++)
                for (var dz = -1; dz <= 1; dz++) {
                  if (!motorwaysNearby.TryGetValue(homeCell + new Vector2Int(dx, dz), out var nearby))
                    continue;
                  foreach (var candidate in nearby) {
                    // Only other links carrying the same road number count as the parallel
                    // carriageway.
                    if (candidate.Item1.linkId == section.linkId || candidate.Item1.roadNumber != section.roadNumber)
                      continue;
                    var candidateA = new Vector2(candidate.Item2.x, candidate.Item2.z);
                    var candidateDelta = new Vector2(candidate.Item3.x, candidate.Item3.z) - candidateA;
                    if (candidateDelta.sqrMagnitude < .1f ||
                        Mathf.Abs(Vector2.Dot(candidateDelta.normalized, tangent)) < .8f) continue;
                    var projection = candidateA + candidateDelta * Mathf.Clamp01(Vector2.Dot(
                      horizontal - candidateA, candidateDelta) / candidateDelta.sqrMagnitude);
                    var distance = Vector2.Distance(horizontal, projection);
                    // Distances up to 2 m are ignored so overlapping or coincident geometry does
                    // not choose a side.
                    if (distance > 2f && distance < nearestMotorway) {
                      nearestMotorway = distance;
                      motorwayOffset = Vector2.Dot(projection - horizontal, plusSide);
                    }
                  }
                }
              // The lamp goes opposite the nearer carriageway; with no match the offset stays 0
              // and the plus side is used.
              sides = new[] { motorwayOffset > 0f ? -1 : 1 };
            }
            foreach (var side in sides) {
              var position = horizontal + plusSide * outside * side;
              AddLamp(new Vector3(position.x, elevation, position.y), height, section.id, section.assumed);
            }
            nextMeasure += spacing;
            // Also checked here so a huge section fails early even when AddLamp drops duplicates.
            if (result.Count > 100000)
              throw new ArgumentException("Liikaa arvioituja valopylväitä.");
          }
          traversed += length;
        }
      }

      if (includeUrban)
        foreach (var area in data.parking ?? Array.Empty<LitParkingArea>())
          foreach (var lamp in area.lamps ?? Array.Empty<LitRoadPoint>())
            AddLamp(new Vector3(lamp.x, lamp.hasElevation ? lamp.elevation : ground?.Invoke(lamp.x, lamp.z) ?? 0f,
              lamp.z), 8f, area.id, true);
      return result;

      void AddLamp(Vector3 position, float height, string section, bool assumed) {
        // 3 m lookup cells keep the positional dedupe constant-time.
        var cell = new Vector2Int(
          Mathf.FloorToInt(position.x / 3f), Mathf.FloorToInt(position.z / 3f));
        // Checking the 3 by 3 neighbourhood of 3 m cells covers every point within the 2.8 m
        // dedupe radius.
        for (var dx = -1; dx <= 1; dx++) {
          for (var dz = -1; dz <= 1; dz++) {
            if (occupied.TryGetValue(cell + new Vector2Int(dx, dz), out var nearby) &&
                nearby.Any(q => Vector3.Distance(q, position) < 2.8f)) return;
          }
        }
        if (!occupied.TryGetValue(cell, out var bucket))
          occupied[cell] = bucket = new List<Vector3>();
        bucket.Add(position);
        result.Add(new EstimatedRoadLamp {
          Position = position, Height = height, Section = section, Assumed = assumed});
        if (result.Count > 100000)
          throw new ArgumentException("Liikaa arvioituja valopylväitä.");
      }
    }
  }
}

/*
 * Converts route-check failures into readable warnings, proposal routes and densified paths.
 * Analyze walks a path leg by leg and skips legs the depth grid can traverse. For each remaining
 * leg it sweeps the vessel footprint, ORs the per-cell problem flags and tracks the shallowest
 * depth. Consecutive legs with equal flags merge into one RouteIssue whose text comes from
 * Describe. SplitProblems calls Analyze on single sub-legs, and Propose turns the same flags into
 * a cost grid for the planner; every flags array is indexed as z * Width + x.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selronor.Core;

namespace Selronor.Demo {
  /// <summary>
  /// A route warning covering a range of segments. Acceptance records the
  /// navigator's explicit decision to proceed despite the named hazard.
  /// </summary>
  [Serializable]
  public sealed class RouteIssue {
    /// <summary>
    /// firstSegment and lastSegment are inclusive leg indices, as Analyze assigns them. Leg j runs
    /// from path point j to point j + 1.
    /// </summary>
    public int firstSegment;
    public int lastSegment;
    /// <summary>
    /// Holds the OR of every flag found along the range; Analyze merges only legs whose combined
    /// flags are equal.
    /// </summary>
    public RouteProblem problems;
    public string message;
    public bool accepted;
    public string acceptedUtc = "";
  }

  /// <summary>Turns marine route-planning failures into navigator-readable text and geometry.</summary>
  public static class RouteDiagnostics {
    /// <summary>Explains why a particular route calculation or hull traverse cannot proceed.</summary>
    public static string Describe(RouteProblem problem, double minimum, double required) {
      // Messages are added in a fixed flag order and joined by newlines, so a value with no listed
      // flag yields an empty string.
      var parts = new List<string>();
      if ((problem & RouteProblem.Land) != 0)
        parts.Add("Maa-alue osuu reittiin tai aluksen tilavaraukseen.");
      if ((problem & RouteProblem.Coverage) != 0)
        parts.Add("Syvyystieto tai sen kattavuus puuttuu osalta aluksen tilavarausta.");
      // An infinite or NaN minimum means no finite depth was sampled, so the text gives no
      // measured value. Both figures are printed with one decimal.
      if ((problem & RouteProblem.Depth) != 0)
        parts.Add("Syvyys ei riitä: " +
                  (double.IsInfinity(minimum) || double.IsNaN(minimum)
                   ? "väylän sallittu syväys alittuu" : "ENC-ruudun minimi " + minimum.ToString("F1") + " m") +
                  ". Tarve " + required.ToString("F1") + " m (syväys, kölivara ja 0,3 m mallivara).");
      if ((problem & RouteProblem.Hazard) != 0)
        parts.Add("Kivi, kari, hylky, muu este tai oma vaarakohde suoja-alueineen.");
      if ((problem & RouteProblem.Restriction) != 0)
        parts.Add("Rajoitus-, sotilas-, miina- tai luotaamaton alue.");
      if ((problem & RouteProblem.Bridge) != 0)
        parts.Add("Sillan alikulkukorkeus ei riitä tai sitä ei tunneta.");
      if ((problem & RouteProblem.Clearance) != 0)
        parts.Add("Aluksen koko tai vaakaetäisyysmarginaali ei mahdu tähän käytävään.");
      if ((problem & RouteProblem.Turn) != 0)
        parts.Add("Annettua minimikääntösädettä ei voida toteuttaa tässä käännöksessä.");
      if ((problem & RouteProblem.Unverified) != 0)
        parts.Add("Suunnitelmaa on muutettu tai se on avattu tallennuksesta. Laske reitti uudelleen.");
      return string.Join("\n", parts);
    }

    /// <summary>Builds the first valid reduced-constraint proposal for a specific failed route.</summary>
    /// <remarks>
    /// Every cell is penalised by the most severe flag within the vessel footprint. Levels are tried
    /// from strictest to most relaxed: first coverage, land, hazards, restrictions and bridges are
    /// forbidden, then bridges and finally hazards and restrictions are allowed at their penalty.
    /// An empty list is returned when no level yields a route.
    /// </remarks>
    public static IList<Point> Propose(DepthGrid strict, VesselProfile vessel, RouteProblem[] flags,
      Point start, Point goal, double[] preferenceCosts = null) {
      // Returns a cell's penalty, ranked by its worst flag: outside the grid or land scores 1e6,
      // and hazard, restriction or bridge scores 1e5. Missing coverage scores 1e4, and a depth
      // flag or water shallower than draft plus keel margin plus 0.3 scores 400. A NaN depth
      // compares false and adds nothing.
      double Penalty(int x, int z) {
        if (x < 0 || z < 0 || x >= strict.Width || z >= strict.Height) return 1e6;
        var index = z * strict.Width + x;
        var flag = flags[index];
        var depth = strict.Depth(x, z);
        return (flag & RouteProblem.Land) != 0 ? 1e6 :
               (flag & (RouteProblem.Hazard | RouteProblem.Restriction | RouteProblem.Bridge)) != 0 ? 1e5 :
               (flag & RouteProblem.Coverage) != 0 ? 1e4 :
               (flag & RouteProblem.Depth) != 0 || depth < vessel.Draft + vessel.UnderKeelMargin + 0.3 ? 400 : 0;
      }
      var costs = new double[flags.Length];
      var footprint = vessel.FootprintRadius + strict.CellSize * .5;
      // For example, a footprint radius of 10 and a cell size of 5 give a footprint of 12.5 and a
      // search reach of 3 cells.
      var footprintCells = (int)Math.Ceiling(footprint / strict.CellSize + .5);
      for (var z = 0; z < strict.Height; z++)
        for (var x = 0; x < strict.Width; x++) {
          double penalty = 0;
          for (var dz = -footprintCells; dz <= footprintCells; dz++) {
            for (var dx = -footprintCells; dx <= footprintCells; dx++) {
              // Computes the distance from this cell's centre to the nearest edge of the
              // neighbour. In the example, dx 3 with dz 0 gives 12.5 and counts, while dx 3 with
              // dz 1 gives about 12.75 and is skipped.
              var eastNear = Math.Max(0, (Math.Abs(dx) - .5) * strict.CellSize);
              var northNear = Math.Max(0, (Math.Abs(dz) - .5) * strict.CellSize);
              if (eastNear * eastNear + northNear * northNear <= footprint * footprint) {
                penalty = Math.Max(penalty, Penalty(x + dx, z + dz));
              }
            }
          }
          var index = z * strict.Width + x;
          // The cost is the preference, or 1, plus the worst penalty under the footprint, so cells
          // next to land cost as much as land.
          costs[index] = (preferenceCosts != null ? preferenceCosts[index] : 1) + penalty;
        }
      RouteProblem[] levels = {
        RouteProblem.Coverage | RouteProblem.Land | RouteProblem.Hazard | RouteProblem.Restriction | RouteProblem.Bridge,
        RouteProblem.Coverage | RouteProblem.Land | RouteProblem.Hazard | RouteProblem.Restriction,
        RouteProblem.Coverage | RouteProblem.Land};
      foreach (var level in levels) {
        var forbidden = new double[flags.Length];
        // Cells carrying any flag of this level are marked NaN and all others 1e5. This array and
        // the cost array form the grid the planner searches.
        for (var i = 0; i < flags.Length; i++) forbidden[i] = (flags[i] & level) != 0 ? double.NaN : 1e5;
        var result = MarineRoutePlanner.Plan(new DepthGrid(strict.Width, strict.Height,
          strict.CellSize, forbidden, costs), vessel, start, goal, 0, 0, 0);
        // The first level that finds a route wins, so a proposal relaxes only as far as it must.
        if (result.Found) return VoyageGuidance.Simplify(result.Points, 0.001);
      }
      return Array.Empty<Point>();
    }

    public static List<Point> Split(IList<Point> path, double spacing) {
      double length = 0;
      for (var i = 1; i < path.Count; i++) length += path[i - 1].Distance(path[i]);
      // Raises the spacing so the output stays within 990 points. For 10 points over 9810 m, the
      // spacing becomes at least 9810 / 980, about 10.01 m. The path must hold at least one point.
      spacing = Math.Max(spacing, length / Math.Max(1, 990 - path.Count));
      var result = new List<Point> {path[0]};
      for (var i = 1; i < path.Count; i++) {
        var a = path[i - 1]; var b = path[i];
        // Points run from k = 1 to steps, so each leg ends exactly on b and never repeats a.
        var steps = Math.Max(1, (int)Math.Ceiling(a.Distance(b) / spacing));
        result.AddRange(Enumerable.Range(1, steps).Select(k =>
          new Point(a.X + (b.X - a.X) * k / steps, a.Z + (b.Z - a.Z) * k / steps)));
      }
      return result;
    }

    /// <summary>Subdivides untraversable legs, keeping the points where the diagnosed problem changes.</summary>
    public static List<Point> SplitProblems(IList<Point> path, DepthGrid grid, VesselProfile vessel,
      RouteProblem[] flags, double spacing) {
      double length = 0;
      for (var i = 1; i < path.Count; i++) length += path[i - 1].Distance(path[i]);
      spacing = Math.Max(spacing, length / Math.Max(1, 990 - path.Count));
      var result = new List<Point> {path[0]};
      for (var i = 1; i < path.Count; i++) {
        var a = path[i - 1]; var b = path[i];
        // Legs the grid accepts stay whole; other legs are cut into pieces no longer than the
        // spacing.
        var steps = grid.CanTraverse(a, b, vessel, 0, 0.3) ? 1 : Math.Max(1, (int)Math.Ceiling(a.Distance(b) / spacing));
        var previous = a;
        var previousProblem = RouteProblem.None;
        for (var k = 1; k <= steps; k++) {
          var next = new Point(a.X + (b.X - a.X) * k / steps, a.Z + (b.Z - a.Z) * k / steps);
          var issues = Analyze(new[] {previous, next}, grid, vessel, flags);
          // A two-point path yields at most one issue, so the first issue carries the sub-leg's
          // whole problem.
          var problem = issues.Count == 0 ? RouteProblem.None : issues[0].problems;
          // When the problem changes, the start of the current sub-leg is kept as a boundary.
          // Points inside a run with an unchanged problem are dropped, and duplicates are skipped.
          if (k > 1 && problem != previousProblem && result[result.Count - 1].Distance(previous) > 1e-6)
            result.Add(previous);
          previous = next;
          previousProblem = problem;
        }
        if (result[result.Count - 1].Distance(b) > 1e-6) result.Add(b);
      }
      return result;
    }

    public static List<RouteIssue> Analyze(IList<Point> path, DepthGrid grid, VesselProfile vessel, RouteProblem[] flags) {
      var issues = new List<RouteIssue>();
      var minimum = double.PositiveInfinity;
      var required = vessel.Draft + vessel.UnderKeelMargin + .3;
      for (var i = 1; i < path.Count; i++) {
        if (grid.CanTraverse(path[i - 1], path[i], vessel, 0, 0.3)) continue;
        var problem = RouteProblem.None;
        var localSafety = double.PositiveInfinity;
        var a = path[i - 1]; var b = path[i];
        // Samples every half cell and widens the radius by half the sample spacing, so the circles
        // around consecutive samples overlap. A 100 m leg on 10 m cells gives 20 steps and a
        // radius of the footprint plus 2.5.
        var rasterSteps = Math.Max(1, (int)Math.Ceiling(a.Distance(b) / (grid.CellSize / 2)));
        var rasterRadius = vessel.FootprintRadius + a.Distance(b) / rasterSteps / 2.0;
        for (var k = 0; k <= rasterSteps; k++) {
          var x = a.X + (b.X - a.X) * k / rasterSteps; var z = a.Z + (b.Z - a.Z) * k / rasterSteps;
          var x0 = (int)Math.Floor((x - rasterRadius) / grid.CellSize);
          var x1 = (int)Math.Floor((x + rasterRadius) / grid.CellSize);
          var z0 = (int)Math.Floor((z - rasterRadius) / grid.CellSize);
          var z1 = (int)Math.Floor((z + rasterRadius) / grid.CellSize);
          for (var cellZ = z0; cellZ <= z1; cellZ++)
            for (var cellX = x0; cellX <= x1; cellX++) {
              // Only cells within the swept footprint radius of this sample count.
              var dx = Math.Max(Math.Max(cellX * grid.CellSize - x, 0), x - (cellX + 1) * grid.CellSize);
              var dz = Math.Max(Math.Max(cellZ * grid.CellSize - z, 0), z - (cellZ + 1) * grid.CellSize);
              // dx and dz are the gaps from the sample to the nearest point of the cell rectangle,
              // and are zero when the sample lies within that span.
              if (dx * dx + dz * dz > rasterRadius * rasterRadius) continue;
              if (cellX < 0 || cellZ < 0 || cellX >= grid.Width || cellZ >= grid.Height) problem |= RouteProblem.Coverage;
              else {
                var idx = cellZ * grid.Width + cellX;
                problem |= flags[idx];
                var depth = grid.Depth(cellX, cellZ);
                // Non-finite depths still contribute their flags but neither lower the minimum nor
                // add a depth problem.
                if (!double.IsNaN(depth) && !double.IsInfinity(depth)) {
                  localSafety = Math.Min(localSafety, depth);
                  if (depth < required) problem |= RouteProblem.Depth;
                }
              }
            }
        }
        // A leg that fails the traverse test without any flag or shallow cell is reported as a
        // clearance problem.
        if (problem == 0) problem = RouteProblem.Clearance;
        var previous = issues.LastOrDefault();
        // Extends the previous issue only if it ended on the immediately preceding leg with
        // identical flags. In that case minimum keeps the shallowest depth over the whole run; it
        // is reset when a new issue starts.
        if (previous != null && previous.lastSegment == i - 2 && previous.problems == problem) {
          previous.lastSegment = i - 1;
          minimum = Math.Min(minimum, localSafety);
          previous.message = Describe(problem, minimum, required);
        } else {
          minimum = localSafety;
          issues.Add(new RouteIssue {
            firstSegment = i - 1, lastSegment = i - 1, problems = problem,
            message = Describe(problem, localSafety, required)
          });
        }
      }
      return issues;
    }
  }
}

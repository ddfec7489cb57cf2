using System;

namespace Selronor.Core
{
 /// <summary>
 /// Row-major depth cells (index z * Width + x), cell (x, z) covering [x, x + 1) × [z, z + 1) cell
 /// sizes from the grid origin. Depth is positive down, negative on land and NaN where there is no
 /// data or the cell is forbidden; costs multiply the length of each step into a cell.
 /// </summary>
 public sealed class DepthGrid
 {
  public readonly int Width, Height;
  public readonly double CellSize;
  readonly double[] depths, costs;
  public DepthGrid(int width, int height, double cellSize, double[] depths, double[] costs = null)
  {
   if (width <= 0 || height <= 0 || !VesselProfile.Finite(cellSize) || cellSize <= 0 || depths == null || depths.Length != width * height || costs != null && costs.Length != depths.Length) throw new ArgumentException("Invalid depth grid.");
   Width = width; Height = height; CellSize = cellSize; this.depths = depths; this.costs = costs;
  }
  public double Depth(int x, int z) { return depths[z * Width + x]; }
  public double Cost(int x, int z) { return costs == null ? 1 : costs[z * Width + x]; }
  public Point Center(int x, int z) { return new Point((x + .5) * CellSize, (z + .5) * CellSize); }
  public bool CanOccupy(Point p, VesselProfile vessel, double waterLevel, double uncertainty) { return Clear(p.X, p.Z, vessel.FootprintRadius, vessel.Draft + vessel.UnderKeelMargin + uncertainty - waterLevel); }
  /// <summary>
  /// Samples the leg every half cell and grows the footprint by half a sample step, so the
  /// samples sweep the whole leg (the same sweep as RouteDiagnostics.Analyze).
  /// </summary>
  public bool CanTraverse(Point a, Point b, VesselProfile vessel, double waterLevel, double uncertainty)
  {
   double length = a.Distance(b), required = vessel.Draft + vessel.UnderKeelMargin + uncertainty - waterLevel;
   if (!VesselProfile.Finite(length)) return false;
   int steps = Math.Max(1, (int)Math.Ceiling(length / (CellSize / 2)));
   double radius = vessel.FootprintRadius + length / steps / 2.0;
   for (int k = 0; k <= steps; k++) if (!Clear(a.X + (b.X - a.X) * k / steps, a.Z + (b.Z - a.Z) * k / steps, radius, required)) return false;
   return true;
  }
  /// <summary>Every cell whose nearest point lies within radius is on the grid and deep enough.</summary>
  bool Clear(double x, double z, double radius, double required)
  {
   if (!VesselProfile.Finite(x) || !VesselProfile.Finite(z)) return false;
   int x0 = (int)Math.Floor((x - radius) / CellSize), x1 = (int)Math.Floor((x + radius) / CellSize);
   int z0 = (int)Math.Floor((z - radius) / CellSize), z1 = (int)Math.Floor((z + radius) / CellSize);
   for (int cz = z0; cz <= z1; cz++) for (int cx = x0; cx <= x1; cx++)
   {
    double dx = Math.Max(Math.Max(cx * CellSize - x, 0), x - (cx + 1) * CellSize);
    double dz = Math.Max(Math.Max(cz * CellSize - z, 0), z - (cz + 1) * CellSize);
    if (dx * dx + dz * dz > radius * radius) continue;
    if (cx < 0 || cz < 0 || cx >= Width || cz >= Height) return false;
    double depth = depths[cz * Width + cx];
    if (double.IsNaN(depth) || !(depth >= required)) return false;
   }
   return true;
  }
 }
}

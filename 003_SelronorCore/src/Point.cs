using System;

namespace Selronor.Core
{
 /// <summary>Local planar position in metres: X east, Z north.</summary>
 public readonly struct Point
 {
  public readonly double X, Z;
  public Point(double x, double z) { X = x; Z = z; }
  public double Distance(Point other) { double dx = other.X - X, dz = other.Z - Z; return Math.Sqrt(dx * dx + dz * dz); }
 }
}

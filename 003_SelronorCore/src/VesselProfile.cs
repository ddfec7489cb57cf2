using System;

namespace Selronor.Core
{
 /// <summary>Hull dimensions and safety margins of one vessel, in metres.</summary>
 public sealed class VesselProfile
 {
  public readonly string Id;
  public readonly double Length, Beam, Draft, UnderKeelMargin, HorizontalMargin;
  public VesselProfile(string id, double length, double beam, double draft, double underKeelMargin, double horizontalMargin)
  {
   Id = id; Length = length; Beam = beam; Draft = draft; UnderKeelMargin = underKeelMargin; HorizontalMargin = horizontalMargin;
  }
  /// <summary>
  /// Radius of the disc that holds the hull in any heading (half its diagonal) plus the
  /// horizontal margin.
  /// </summary>
  public double FootprintRadius => Math.Sqrt(Length * Length + Beam * Beam) / 2 + HorizontalMargin;
  public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
 }
}

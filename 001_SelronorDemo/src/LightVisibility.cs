/*
 * Decides whether a marine light can be seen at a distance, allowing for the Earth's curvature and
 * the light's nominal optical range.
 */
using System;
using UnityEngine;
namespace Selronor.Demo{
 public static class LightVisibility{
  /// <summary>Mean Earth radius in metres.</summary>
  public const double EarthRadius=6371000;
  /// <summary>
  /// Adds the geometric horizon distance for the eye height and for the light height. Negative
  /// heights count as zero.
  /// </summary>
  public static double Horizon(double eye,double focal){return Math.Sqrt(2*EarthRadius*Math.Max(0,eye))+Math.Sqrt(2*EarthRadius*Math.Max(0,focal));}
  public static double Drop(double distance){return distance*distance/(2*EarthRadius);}
  /// <summary>
  /// Multiplying by 1852 turns the optical range from nautical miles into metres before it is
  /// compared with the horizon distance.
  /// </summary>
  public static bool Eligible(MarineLight light,double distance,double eye){return light!=null&&light.hasWaterHeight&&light.heightWater>=0&&(light.rhythmKnown||light.alwaysOn)&&light.hasOpticalRange&&light.opticalRange>0&&distance<=Math.Min(Horizon(eye,light.heightWater),light.opticalRange*1852f);}
 }
}

using System;
using System.Collections.Generic;

namespace Selronor.Core
{
 public sealed class AisFix
 {
  public readonly long TimeMs;
  public readonly double Latitude, Longitude;
  public AisFix(long timeMs, double latitude, double longitude) { TimeMs = timeMs; Latitude = latitude; Longitude = longitude; }
 }
 /// <summary>One AIS vessel. Unknown motion values are NaN, unknown dimensions 0.</summary>
 public sealed class AisTarget
 {
  public int Mmsi { get; internal set; }
  public double Latitude { get; internal set; }
  public double Longitude { get; internal set; }
  public double SpeedKnots { get; internal set; } = double.NaN;
  public double Course { get; internal set; } = double.NaN;
  public double Heading { get; internal set; } = double.NaN;
  public string Name { get; internal set; } = "";
  public string CallSign { get; internal set; } = "";
  public string Destination { get; internal set; } = "";
  public double Length { get; internal set; }
  public double Beam { get; internal set; }
  public double Draft { get; internal set; }
  public double Bow, Stern, Port, Starboard;
  public long PositionTimeMs { get; internal set; }
  public long MetadataTimeMs { get; internal set; }
  public readonly List<AisFix> History = new List<AisFix>();
  public double AgeSeconds(long nowMs) { return (nowMs - PositionTimeMs) / 1000.0; }
  /// <summary>A position older than 300 s of source time is stale.</summary>
  public bool Stale(long nowMs) { return AgeSeconds(nowMs) > 300; }
 }
 /// <summary>AIS target store: validates each report and keeps the newest per MMSI.</summary>
 public sealed class AisTraffic
 {
  const int HistoryLimit = 128;
  readonly Dictionary<int, AisTarget> targets = new Dictionary<int, AisTarget>();
  public IEnumerable<AisTarget> Targets => targets.Values;
  public int Count => targets.Count;
  public AisTarget Find(int mmsi) { targets.TryGetValue(mmsi, out var target); return target; }
  /// <summary>X east and Z north in metres from origin along the WGS84 geodesic.</summary>
  public static Point Project(GeoPosition origin, GeoPosition p)
  {
   var leg = OpenCpnGeodesy.Inverse(origin, p);
   if (leg.DistanceMetres == 0) return new Point(0, 0);
   double azimuth = leg.InitialBearingDegrees * Math.PI / 180.0;
   return new Point(leg.DistanceMetres * Math.Sin(azimuth), leg.DistanceMetres * Math.Cos(azimuth));
  }
  static bool ValidMmsi(int mmsi) { return mmsi > 0 && mmsi <= 999999999; }
  /// <summary>
  /// Refuses an invalid MMSI or position (including the "not available" 91/181), a missing source
  /// time, one more than 60 s ahead of the receive time, and any fix not newer than the held one.
  /// Speed 102.3 kn or more, course 360 or more and heading 360 or more (511) become NaN.
  /// </summary>
  public bool UpdatePosition(int mmsi, double lat, double lon, long sourceMs, long receivedMs, double sog, double cog, double heading, int navStat = 0)
  {
   if (!ValidMmsi(mmsi) || !VesselProfile.Finite(lat) || !VesselProfile.Finite(lon) || Math.Abs(lat) > 90 || Math.Abs(lon) > 180) return false;
   if (sourceMs <= 0 || sourceMs > receivedMs + 60000) return false;
   var target = Find(mmsi);
   if (target != null && sourceMs <= target.PositionTimeMs) return false;
   if (target == null) targets[mmsi] = target = new AisTarget { Mmsi = mmsi };
   target.Latitude = lat; target.Longitude = lon; target.PositionTimeMs = sourceMs;
   target.SpeedKnots = sog >= 0 && sog < 102.3 ? sog : double.NaN;
   target.Course = cog >= 0 && cog < 360 ? cog : double.NaN;
   target.Heading = heading >= 0 && heading < 360 ? heading : double.NaN;
   target.History.Add(new AisFix(sourceMs, lat, lon));
   if (target.History.Count > HistoryLimit) target.History.RemoveRange(0, target.History.Count - HistoryLimit);
   return true;
  }
  /// <summary>
  /// Applies static data to a known target unless it is older than what is held. Trailing '@'
  /// padding is trimmed from the texts; a dimension of 0 means unknown.
  /// </summary>
  public void UpdateMetadata(int mmsi, string name, string callSign, string destination, int shipType, double length, double beam, double draft, long timestampMs = 0)
  {
   var target = Find(mmsi);
   if (target == null || timestampMs < target.MetadataTimeMs) return;
   target.Name = Text(name); target.CallSign = Text(callSign); target.Destination = Text(destination);
   target.Length = Dimension(length); target.Beam = Dimension(beam); target.Draft = Dimension(draft);
   target.MetadataTimeMs = timestampMs;
  }
  static string Text(string value) { return (value ?? "").TrimEnd('@', ' '); }
  static double Dimension(double value) { return VesselProfile.Finite(value) && value > 0 ? value : 0; }
 }
}

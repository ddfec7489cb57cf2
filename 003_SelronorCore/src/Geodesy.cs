/*
 * Converts between WGS84 positions and a flat local X/Z metre frame, and every geodesic
 * calculation goes to native functions in uxv30fleet_opencpn. GeoPosition checks its coordinates
 * when constructed, GeoLeg carries an inverse result, and OpenCpnGeodesy wraps the native direct
 * and inverse calls. LocalGeodesicFrame uses those wrappers to map planning points to and from a
 * fixed origin. Only IsAvailable catches native load failures; the other calls let them propagate
 * as exceptions.
 */
using System;
using System.Runtime.InteropServices;

namespace Selronor.Core
{
 /// <summary>Earth-representative WGS84 geographic position used for navigation.</summary>
 public readonly struct GeoPosition
 {
  public readonly double Latitude, Longitude;
  public GeoPosition(double latitude, double longitude)
  {
   // Both bounds are inclusive, so ±90 and ±180 are accepted; values that fail
   // VesselProfile.Finite are refused before the range test.
   if (!VesselProfile.Finite(latitude) || !VesselProfile.Finite(longitude) || Math.Abs(latitude) > 90 || Math.Abs(longitude) > 180) throw new ArgumentException("Invalid WGS84 position.");
   Latitude = latitude; Longitude = longitude;
  }
 }
 public readonly struct GeoLeg
 {
  /// <summary>
  /// Distance is in metres and both bearings are in degrees, passed through exactly as the native
  /// inverse call returns them.
  /// </summary>
  public readonly double DistanceMetres, InitialBearingDegrees, FinalBearingDegrees;
  public GeoLeg(double distance, double initial, double final) { DistanceMetres = distance; InitialBearingDegrees = initial; FinalBearingDegrees = final; }
 }
 /// <summary>Geodesic computations through the native OpenCPN library. No spherical fallback exists.</summary>
 public static class OpenCpnGeodesy
 {
  const string Library = "uxv30fleet_opencpn";
  [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] static extern int uxvf_api_version();
  /// <summary>
  /// The native calls take longitude before latitude and report failure with a nonzero return code,
  /// which the wrappers turn into InvalidOperationException.
  /// </summary>
  [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] static extern int uxvf_inverse(double lon1,double lat1,double lon2,double lat2,out double distance,out double initial,out double final);
  [DllImport(Library, CallingConvention=CallingConvention.Cdecl)] static extern int uxvf_travel(double lon,double lat,double distance,double bearing,out double lon2,out double lat2,out double final);
  /// <summary>
  /// A missing library, a missing entry point, a wrong binary format or a version other than 1 all
  /// return false instead of throwing.
  /// </summary>
  public static bool IsAvailable { get { try { return uxvf_api_version() == 1; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } catch (BadImageFormatException) { return false; } } }
  public static GeoLeg Inverse(GeoPosition start, GeoPosition end)
  {
   double distance, initial, final; int rc = uxvf_inverse(start.Longitude, start.Latitude, end.Longitude, end.Latitude, out distance, out initial, out final);
   if (rc != 0) throw new InvalidOperationException("OpenCPN inverse leg rejected: " + rc);
   return new GeoLeg(distance, initial, final);
  }
  public static GeoPosition TravelWorld(GeoPosition start, double distanceMetres, double bearingDegrees)
  {
   if (!VesselProfile.Finite(distanceMetres) || distanceMetres < 0 || distanceMetres > 2.1e7 || !VesselProfile.Finite(bearingDegrees)) throw new ArgumentOutOfRangeException("distanceMetres");
   // Long distances are split into hops of at most 4,000 km, each starting from the previous end
   // point with that hop's final bearing, so 10,000 km runs as 4,000, 4,000 and 2,000. A zero
   // distance still makes one zero-length call.
   do { double step = Math.Min(distanceMetres, 4e6); double lon, lat, final; int rc = uxvf_travel(start.Longitude, start.Latitude, step, bearingDegrees, out lon, out lat, out final); if (rc != 0) throw new InvalidOperationException("OpenCPN world leg rejected: " + rc); start = new GeoPosition(lat, lon); bearingDegrees = final; distanceMetres -= step; } while (distanceMetres > 0);
   return start;
  }
  public static GeoPosition Travel(GeoPosition start, double distanceMetres, double bearingDegrees)
  {
   // No range check is done here; distance and bearing go straight to the native call.
   double lon, lat, final; int rc = uxvf_travel(start.Longitude, start.Latitude, distanceMetres, bearingDegrees, out lon, out lat, out final);
   if (rc != 0) throw new InvalidOperationException("OpenCPN direct leg rejected: " + rc);
   return new GeoPosition(lat, lon);
  }
 }
 /// <summary>Exact geodetic transform used by planning. Valid up to 100 km from origin.</summary>
 public sealed class LocalGeodesicFrame
 {
  public readonly GeoPosition Origin;
  public LocalGeodesicFrame(GeoPosition origin) { Origin = origin; }
  public GeoPosition ToGeographic(Point p)
  {
   // Local X is the eastward and Z the northward offset in metres, so the bearing is atan2(X, Z):
   // the point (100, 0) becomes 100 m from the origin at 90°, due east.
   double distance = p.Distance(new Point(0,0));
   if (!VesselProfile.Finite(distance) || distance > 100000) throw new ArgumentOutOfRangeException("p");
   return OpenCpnGeodesy.Travel(Origin, distance, Math.Atan2(p.X, p.Z) * 180.0 / Math.PI);
  }
  public Point ToLocal(GeoPosition p)
  {
   var leg = OpenCpnGeodesy.Inverse(Origin, p);
   // The inverse result is projected back with the same convention, so distance d at bearing 90°
   // gives roughly (d, 0).
   if (leg.DistanceMetres > 100000) throw new ArgumentOutOfRangeException("p");
   double azimuth = leg.InitialBearingDegrees * Math.PI / 180.0;
   return new Point(leg.DistanceMetres * Math.Sin(azimuth), leg.DistanceMetres * Math.Cos(azimuth));
  }
 }
}

/*
 * Checks the AIS traffic model, the bundled AIS snapshot and coastline resources, and the shared
 * projection against fixed expectations. The checks feed one target through a sequence of position
 * and metadata updates, so each check depends on the state left by the one before it. Each failure
 * throws with the check's name, and Run returns how many checks passed.
 */
using System;
using System.Linq;
using Selronor.Core;
using Selronor.Demo;
using UnityEngine;

namespace Selronor.Verification {
public static class AisChecks {
    public static int Run() {
        int checks = 0;
        // The local Check stops at the first failed condition, so a returned count means every
        // check passed.
        void Check(bool value, string name) { if (!value) throw new Exception("AIS verification: " + name); checks++; }
        var traffic = new AisTraffic();
        long t = 1791780000000;
        Check(traffic.UpdatePosition(230123456, 60, 25, t - 1000, t, 10.7, 90, 91), "valid AIS position");
        // Single requires that exactly one target exists after the first accepted update; the
        // later updates for the same MMSI must not add another.
        var target = traffic.Targets.Single();
        Check(target.Latitude == 60 && target.Longitude == 25 && target.SpeedKnots == 10.7, "lat/lon and knot units preserved");
        // The source timestamp t-2000 is older than the accepted t-1000, so the update is refused
        // and the earlier latitude stays in place.
        Check(!traffic.UpdatePosition(230123456, 61, 26, t - 2000, t, 11, 20, 21) && target.Latitude == 60, "out-of-order position rejected");
        Check(!traffic.UpdatePosition(230123456, 91, 181, t, t, 10, 0, 0), "AIS unavailable position sentinel rejected");
        Check(!traffic.UpdatePosition(0, 0, 0, t, t, 0, 0, 0), "invalid MMSI rejected");
        Check(!traffic.UpdatePosition(230123456, 60, 25, 0, t, 0, 0, 0), "missing source timestamp rejected");
        // A source time 61 s ahead of the supplied clock time is refused.
        Check(!traffic.UpdatePosition(230123456, 60, 25, t + 61000, t, 0, 0, 0), "future clock timestamp rejected");
        // This update at source time t is newer than t-1000, so it is accepted; its motion fields
        // carry AIS "not available" values.
        traffic.UpdatePosition(230123456, 60, 25, t, t, 102.3, 360, 511);
        Check(double.IsNaN(target.SpeedKnots) && double.IsNaN(target.Course) && double.IsNaN(target.Heading), "unavailable motion values are unknown");
        traffic.UpdateMetadata(230123456, "VESSEL@", "ABCD", "HELSINKI", 70, 90, 15, 4.8);
        // The '@' padding in the AIS text is expected to be removed, and PositionTimeMs must still
        // be t, the last position time, not refreshed by metadata.
        Check(target.Name == "VESSEL" && target.Draft == 4.8 && target.PositionTimeMs == t, "metadata does not refresh position age");
        // Staleness flips between 300 s and 301 s after the position timestamp.
        Check(!target.Stale(t+300000) && target.Stale(t+301000), "stale threshold based on position timestamp");
        var snapshot=JsonUtility.FromJson<AisSnapshot>(UnityEngine.Resources.Load<TextAsset>("AIS/DigitrafficSnapshot").text);
        Check(snapshot.locations.type=="FeatureCollection" && snapshot.locations.features.Length>100,"real AIS snapshot present");
        var feature=snapshot.locations.features.First(f=>f.properties.timestampExternal>0);
        Check(feature.geometry.coordinates.Length==2 && feature.properties.timestampExternal>1000000000000,"REST coordinates and millisecond timestamp decoded");
        Check(snapshot.vessels.Length>100 && snapshot.vessels.Any(v=>!string.IsNullOrWhiteSpace(v.name)),"real AIS metadata present");
        // coordinates[0] is longitude and [1] is latitude, following GeoJSON order.
        Check(snapshot.locations.features.Any(f=>f.geometry.coordinates[0]>=22 && f.geometry.coordinates[0]<=30.6 && f.geometry.coordinates[1]>=58.8 && f.geometry.coordinates[1]<=61.2),"real traffic within Gulf overview");
        var coast=JsonUtility.FromJson<AisCoast>(UnityEngine.Resources.Load<TextAsset>("AIS/GulfCoast").text);
        // The 1e-5 degree tolerance allows clipped endpoints that land exactly on the overview
        // edge.
        Check(coast.paths.Length>5 && coast.paths.All(p=>p.points.Length>=2 && p.points.All(v=>v.lat>=58.8-1e-5 && v.lat<=61.2+1e-5 && v.lon>=22-1e-5 && v.lon<=30.6+1e-5)), "coast clipped to overview bounds");
        // A point 1852 m due east of the origin must project to X≈1852, Z≈0, within 1 mm.
        var projected=AisTraffic.Project(new GeoPosition(60,25),OpenCpnGeodesy.Travel(new GeoPosition(60,25),1852,90));Check(Math.Abs(projected.X-1852)<.001 && Math.Abs(projected.Z)<.001,"AIS positions use OpenCPN WGS84 projection");
        return checks;
    }
}
}

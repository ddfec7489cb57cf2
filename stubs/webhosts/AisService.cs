// Stand-in for the AIS REST service the app queries (vessel locations and vessel metadata). It
// serves a small fleet of invented vessels that sail circles near the app's areas (the Gulf of
// Finland, Kotka, the Alaska chart cells), so each answer follows the clock.
namespace Selronor.WebHosts;

static class AisService
{
    /// <summary>One invented vessel on a circle: centre, radius in metres, speed in knots, +1 clockwise.</summary>
    sealed record Vessel(int Mmsi, string Name, string CallSign, string Destination, int ShipType,
        int A, int B, int C, int D, int Draught, double Lat, double Lon, double Radius, double Knots, int Turn, double Phase);

    static readonly Vessel[] Fleet = {
        new(230990001, "SIJAISALUS YKSI", "XSA001", "KOTKA", 70, 110, 30, 10, 12, 72, 59.86, 24.90, 8000, 14, 1, 0),
        new(230990002, "SIJAISALUS KAKSI", "XSA002", "HAMINA", 80, 140, 40, 14, 14, 95, 59.76, 26.30, 10000, 16, -1, 90),
        new(230990003, "SIJAISALUS KOLME", "XSA003", "KOTKA", 70, 80, 20, 8, 8, 57, 59.95, 27.90, 6000, 12, 1, 200),
        new(230990004, "SIJAISHINAAJA", "XSA004", "KOTKA", 52, 22, 8, 5, 5, 40, 60.38, 26.95, 2500, 8, -1, 45),
        new(230990005, "SIJAISVENE", "XSA005", "KOTKA", 37, 9, 3, 2, 2, 15, 60.42, 27.05, 1500, 6, 1, 300),
        new(338990006, "STAND-IN TRAWLER", "XSA006", "KISKA", 30, 30, 10, 4, 4, 45, 51.40, 179.20, 4000, 10, 1, 120),
        new(338990007, "STAND-IN TENDER", "XSA007", "KISKA", 31, 20, 6, 3, 3, 30, 51.45, 179.35, 3000, 8, -1, 10),
    };

    static readonly long MetadataTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/ais/v1/locations", () => {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return Results.Json(new {
                type = "FeatureCollection",
                features = Fleet.Select(v => Location(v, now)).ToArray()
            });
        });
        app.MapGet("/api/ais/v1/vessels", () => Results.Json(Fleet.Select(Metadata).ToArray()));
        app.MapGet("/api/ais/v1/vessels/{mmsi}", (string mmsi) => {
            Vessel v = Fleet.FirstOrDefault(x => x.Mmsi.ToString() == mmsi);
            return v == null ? Results.NotFound() : Results.Json(Metadata(v));
        });
    }

    /// <summary>The position a few seconds before now (a report is never from the future).</summary>
    static object Location(Vessel v, long nowMs)
    {
        long reported = nowMs / 1000 * 1000 - 1000 * (v.Mmsi % 7);
        double metresPerSecond = v.Knots * 1852 / 3600;
        double bearing = v.Phase + v.Turn * (reported / 1000.0 * metresPerSecond / v.Radius) * 180 / Math.PI;
        double b = bearing * Math.PI / 180;
        double lat = v.Lat + v.Radius * Math.Cos(b) / 111320;
        double lon = v.Lon + v.Radius * Math.Sin(b) / (111320 * Math.Cos(v.Lat * Math.PI / 180));
        if (lon > 180) lon -= 360;
        double course = ((bearing + v.Turn * 90) % 360 + 360) % 360;
        return new {
            type = "Feature",
            geometry = new { type = "Point", coordinates = new[] { Math.Round(lon, 6), Math.Round(lat, 6) } },
            properties = new {
                mmsi = v.Mmsi, sog = v.Knots, cog = Math.Round(course, 1), navStat = 0,
                heading = (int)Math.Round(course) % 360, timestampExternal = reported
            }
        };
    }

    static object Metadata(Vessel v) => new {
        mmsi = v.Mmsi, name = v.Name, callSign = v.CallSign, destination = v.Destination, shipType = v.ShipType,
        referencePointA = v.A, referencePointB = v.B, referencePointC = v.C, referencePointD = v.D,
        draught = v.Draught, timestamp = MetadataTime
    };
}

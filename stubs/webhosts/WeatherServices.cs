// Stand-in for the two weather services the app queries: a WFS point-forecast stored query (XML of
// BsWfsElement Time / ParameterName / ParameterValue) and an ocean forecast (GeoJSON timeseries of
// current and waves). Values are invented, smooth functions of the requested point and hour.
using System.Globalization;
using System.Xml.Linq;

namespace Selronor.WebHosts;

static class WeatherServices
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Map(WebApplication app)
    {
        // Any query on this path is answered as the point-forecast stored query. The request and
        // storedquery_id parameters, which the real WFS service requires, are ignored here, and
        // leaving them out gives no exception report.
        app.MapGet("/wfs", (HttpRequest request) => {
            var q = request.Query;
            string[] latlon = ((string)q["latlon"] ?? "").Split(',');
            if (latlon.Length != 2 || !TryCoordinate(latlon[0], 90, out double lat) || !TryCoordinate(latlon[1], 180, out double lon)
                || !DateTime.TryParse(q["starttime"], Inv, DateTimeStyles.AdjustToUniversal, out DateTime start)
                || !DateTime.TryParse(q["endtime"], Inv, DateTimeStyles.AdjustToUniversal, out DateTime end))
                return Results.BadRequest("latlon, starttime and endtime are required");
            int step = int.TryParse(q["timestep"], out int minutes) && minutes > 0 ? minutes : 60;
            string[] parameters = ((string)q["parameters"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            // The BsWfs prefix is bound to a made-up URN, not the namespace the real service uses,
            // so code that matches elements by the real namespace finds none here.
            XNamespace wfs = "http://www.opengis.net/wfs/2.0", gml = "http://www.opengis.net/gml/3.2", bs = "urn:selronor:stand-in:bswfs";
            var members = new List<XElement>();
            long stepTicks = TimeSpan.FromMinutes(step).Ticks;
            var time = new DateTime((start.Ticks + stepTicks - 1) / stepTicks * stepTicks, DateTimeKind.Utc);
            for (int n = 0; time <= end && n < 500; time = time.AddMinutes(step), n++)
                foreach (string name in parameters) {
                    double? value = ParameterValue(name, lat, lon, time);
                    if (value == null) continue;
                    members.Add(new XElement(wfs + "member", new XElement(bs + "BsWfsElement",
                        new XAttribute(gml + "id", "BsWfsElement.1." + n + "." + members.Count),
                        new XElement(bs + "Location", new XElement(gml + "Point", new XElement(gml + "pos",
                            lat.ToString("F5", Inv) + " " + lon.ToString("F5", Inv)))),
                        new XElement(bs + "Time", time.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv)),
                        new XElement(bs + "ParameterName", name),
                        new XElement(bs + "ParameterValue", value.Value.ToString("0.0", Inv)))));
                }
            var document = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(wfs + "FeatureCollection",
                new XAttribute(XNamespace.Xmlns + "wfs", wfs), new XAttribute(XNamespace.Xmlns + "gml", gml),
                new XAttribute(XNamespace.Xmlns + "BsWfs", bs),
                new XAttribute("numberMatched", members.Count), new XAttribute("numberReturned", members.Count), members));
            return Results.Text(document.Declaration + "\n" + document.ToString(), "text/xml; charset=UTF-8");
        });

        // No User-Agent header is checked here, while the public ocean forecast API refuses
        // requests that lack an identifying one.
        app.MapGet("/weatherapi/oceanforecast/2.0/complete", (HttpRequest request) => {
            if (!TryCoordinate(request.Query["lat"], 90, out double lat) || !TryCoordinate(request.Query["lon"], 180, out double lon))
                return Results.BadRequest("lat and lon are required");
            // The answer is for the nearest point of an invented 0.05° model grid.
            double gridLat = Math.Round(lat * 20) / 20, gridLon = Math.Round(lon * 20) / 20;
            DateTime hour = DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour);
            var series = Enumerable.Range(0, 48).Select(h => hour.AddHours(h)).Select(t => new {
                time = t.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv),
                data = new { instant = new { details = new {
                    sea_surface_wave_from_direction = Round(Wave(gridLat, gridLon, t).from),
                    sea_surface_wave_height = Round(Wave(gridLat, gridLon, t).height),
                    sea_water_speed = Round(Current(gridLat, gridLon, t).speed),
                    sea_water_temperature = Round(SeaTemperature(gridLat, t)),
                    sea_water_to_direction = Round(Current(gridLat, gridLon, t).to)
                } } }
            }).ToArray();
            return Results.Json(new {
                type = "Feature",
                geometry = new { type = "Point", coordinates = new[] { gridLon, gridLat, 0.0 } },
                properties = new {
                    meta = new {
                        updated_at = hour.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv),
                        units = new { sea_surface_wave_from_direction = "degrees", sea_surface_wave_height = "m",
                            sea_water_speed = "m/s", sea_water_temperature = "celsius", sea_water_to_direction = "degrees" }
                    },
                    timeseries = series
                }
            });
        });
    }

    static bool TryCoordinate(string text, double limit, out double value) =>
        double.TryParse(text, NumberStyles.Float, Inv, out value) && Math.Abs(value) <= limit;

    static double Round(double v) => Math.Round(v, 2);

    /// <summary>A slow wave in time (period in hours) shifted by position, so nearby points differ a little.</summary>
    static double Swing(double lat, double lon, DateTime t, double hours, double shift) =>
        Math.Sin(2 * Math.PI * (t.Ticks / (double)TimeSpan.TicksPerHour / hours) + lat * 0.7 + lon * 0.3 + shift);

    static double Wind(double lat, double lon, DateTime t) => 7 + 4.5 * Swing(lat, lon, t, 30, 0);
    static double WindFrom(double lat, double lon, DateTime t) => (225 + 70 * Swing(lat, lon, t, 41, 1) + 360) % 360;
    static double Air(double lat, DateTime t)
    {
        double season = -Math.Cos(2 * Math.PI * (t.DayOfYear - 15) / 365.0);
        double day = -Math.Cos(2 * Math.PI * (t.Hour - 3) / 24.0);
        return 31 - 0.45 * Math.Abs(lat) + 9 * season + 3 * day;
    }

    static double? ParameterValue(string name, double lat, double lon, DateTime t)
    {
        switch (name) {
            case "WindSpeedMS": return Wind(lat, lon, t);
            case "WindDirection": return WindFrom(lat, lon, t);
            case "TotalCloudCover": return Math.Clamp(55 + 50 * Swing(lat, lon, t, 19, 2), 0, 100);
            case "Temperature": return Air(lat, t);
            case "Visibility": return 26000 + 22000 * Swing(lat, lon, t, 23, 3);
            case "Humidity": return Math.Clamp(80 + 15 * Swing(lat, lon, t, 17, 4), 0, 100);
            case "Precipitation1h": return Math.Max(0, 1.4 * Swing(lat, lon, t, 13, 5) - 0.5);
            default: return null;
        }
    }

    static (double height, double from) Wave(double lat, double lon, DateTime t) =>
        (Math.Max(0.1, 0.12 * Wind(lat, lon, t)), WindFrom(lat, lon, t));

    static (double speed, double to) Current(double lat, double lon, DateTime t) =>
        (0.15 + 0.1 * Swing(lat, lon, t, 12.42, 6), (WindFrom(lat, lon, t) + 200) % 360);

    static double SeaTemperature(double lat, DateTime t) => Math.Max(-1, Air(lat, t) - 3);
}

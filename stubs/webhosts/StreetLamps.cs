// Stand-in for the OpenStreetMap query service the app asks for street lamps (an Overpass-style
// interpreter answering `[out:json]`). Lamps are invented: a fixed world grid of about 220 m cells,
// where a hash of the cell decides whether it holds a lamp and where, so any box gives the same lamps
// with the same ids.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Selronor.WebHosts;

static class StreetLamps
{
    const double CellLat = 0.002, CellLon = 0.004;

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/interpreter", (HttpRequest request) => {
            string query = (string)request.Query["data"] ?? "";
            // The box of the node query: (south,west,north,east).
            Match box = Regex.Match(query, @"node\[""highway""=""street_lamp""\]\((-?[\d.]+),(-?[\d.]+),(-?[\d.]+),(-?[\d.]+)\)");
            if (!query.Contains("[out:json]") || !box.Success)
                return Results.BadRequest("Only [out:json] street_lamp node queries with a box are answered here.");
            double[] b = Enumerable.Range(1, 4).Select(i => double.Parse(box.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
            double south = b[0], west = b[1], north = b[2], east = b[3];
            if (north < south || east < west || (north - south) * (east - west) > 0.5)
                return Results.BadRequest("The box is empty or too large.");
            var elements = new List<object>();
            for (long row = (long)Math.Floor(south / CellLat); row <= (long)Math.Floor(north / CellLat); row++)
                for (long col = (long)Math.Floor(west / CellLon); col <= (long)Math.Floor(east / CellLon); col++) {
                    ulong h = Hash(row, col);
                    if (h % 100 >= 35) continue;
                    double lat = (row + (h >> 8 & 0xFFFF) / 65536.0) * CellLat;
                    double lon = (col + (h >> 24 & 0xFFFF) / 65536.0) * CellLon;
                    if (lat < south || lat > north || lon < west || lon > east) continue;
                    // About half carry a height tag (6–12 m).
                    var tags = (h >> 40) % 2 == 0
                        ? new Dictionary<string, string> { ["highway"] = "street_lamp", ["height"] = (6 + (h >> 41) % 7).ToString() }
                        : new Dictionary<string, string> { ["highway"] = "street_lamp" };
                    elements.Add(new { type = "node", id = (long)(h >> 12 & 0x7FFFFFFFFF) + 1, lat = Math.Round(lat, 7), lon = Math.Round(lon, 7), tags });
                }
            return Results.Json(new { version = 0.6, generator = "Selronor stand-in", elements });
        });
    }

    static ulong Hash(long row, long col)
    {
        ulong h = (ulong)row * 0x9E3779B97F4A7C15UL ^ (ulong)col * 0xC2B2AE3D27D4EB4FUL;
        h ^= h >> 31; h *= 0xBF58476D1CE4E5B9UL; h ^= h >> 29; h *= 0x94D049BB133111EBUL; h ^= h >> 32;
        return h;
    }
}

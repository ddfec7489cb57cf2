// Stand-in for the fleet server the app shares boat positions through: a boat POSTs its signed
// envelope and GETs the envelopes of its group; the group is the bearer key. Envelopes are relayed
// as they are (the server cannot and need not read them) and kept for 10 seconds.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Selronor.WebHosts;

static class FleetRelay
{
    static readonly Dictionary<string, List<(DateTime at, JsonObject envelope)>> Groups = new();

    public static void Map(WebApplication app)
    {
        app.MapPost("/selronor/api/fleet", async (HttpRequest request) => {
            string group = Group(request);
            if (group == null) return Results.Unauthorized();
            JsonObject envelope;
            try { envelope = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
            catch (System.Text.Json.JsonException) { envelope = null; }
            if (envelope == null || envelope["payload"] is not JsonValue || envelope["mac"] is not JsonValue)
                return Results.BadRequest();
            lock (Groups) {
                var list = Recent(group);
                list.Add((DateTime.UtcNow, new JsonObject { ["payload"] = envelope["payload"].DeepClone(), ["mac"] = envelope["mac"].DeepClone() }));
                if (list.Count > 256) list.RemoveAt(0);
            }
            return Results.Json(new { });
        });
        app.MapGet("/selronor/api/fleet", (HttpRequest request) => {
            string group = Group(request);
            if (group == null) return Results.Unauthorized();
            lock (Groups) return Results.Json(new { messages = Recent(group).Select(m => m.envelope.DeepClone()).ToArray() });
        });
    }

    /// <summary>The group is the SHA-256 of the bearer key; null without a key.</summary>
    static string Group(HttpRequest request)
    {
        string auth = request.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ") || auth.Length <= 7) return null;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(auth.Substring(7))));
    }

    static List<(DateTime at, JsonObject envelope)> Recent(string group)
    {
        if (!Groups.TryGetValue(group, out var list)) Groups[group] = list = new();
        list.RemoveAll(m => DateTime.UtcNow - m.at > TimeSpan.FromSeconds(10));
        return list;
    }
}

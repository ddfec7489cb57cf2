// Stand-in for the customer portal's boat API (sign-in by a one-time pairing code, then a bearer
// token; personal collections of routes and items with revisions). One account, kept in memory:
// every paired boat sees the collections it and the other paired boats created, as owner.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Selronor.WebHosts;

static class Portal
{
    sealed class Collection { public string Id, Name; public int Revision; public JsonNode Document; }

    static readonly object Gate = new();
    static readonly HashSet<string> Codes = new();
    static readonly HashSet<string> Tokens = new();
    static readonly List<Collection> Collections = new();

    public static void Map(WebApplication app, IEnumerable<string> codes)
    {
        Codes.UnionWith(codes);
        app.MapPost("/selronor/portal/api/{action}", async (string action, HttpRequest request) => {
            JsonObject body;
            try { body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject; }
            catch (System.Text.Json.JsonException) { body = null; }
            if (body == null) return Error(400, "Virheellinen pyyntö.");
            string Text(string key) => body[key] is JsonValue v && v.TryGetValue(out string s) ? s : "";
            lock (Gate) {
                if (action == "pair") {
                    // A code works once.
                    if (!Codes.Remove(Text("code"))) return Error(403, "Yhdistämiskoodi ei kelpaa tai se on jo käytetty.");
                    string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    Tokens.Add(token);
                    return Results.Json(new { token });
                }
                string auth = request.Headers.Authorization.ToString();
                if (!auth.StartsWith("Bearer ") || !Tokens.Contains(auth.Substring(7)))
                    return Error(401, "Veneen portaaliyhteys ei ole voimassa. Yhdistä vene uudelleen.");
                switch (action) {
                    case "logout":
                        Tokens.Remove(auth.Substring(7));
                        return Results.Json(new { });
                    case "list":
                        return Results.Json(new { collections = Collections.Select(c => new { id = c.Id, name = c.Name, role = "owner", revision = c.Revision }) });
                    case "create": {
                        if (Text("name").Length == 0 || body["document"] is not JsonObject document) return Error(400, "Kokoelman nimi tai aineisto puuttuu.");
                        var c = new Collection { Id = Guid.NewGuid().ToString("N"), Name = Text("name"), Revision = 1, Document = document.DeepClone() };
                        Collections.Add(c);
                        return Results.Json(new { id = c.Id, name = c.Name, role = "owner", revision = c.Revision });
                    }
                    case "get": {
                        Collection c = Collections.FirstOrDefault(x => x.Id == Text("id"));
                        if (c == null) return Error(404, "Kokoelmaa ei löydy.");
                        return Results.Json(new { id = c.Id, name = c.Name, role = "owner", revision = c.Revision, comments = Array.Empty<object>(), document = c.Document });
                    }
                    case "save": {
                        Collection c = Collections.FirstOrDefault(x => x.Id == Text("id"));
                        if (c == null) return Error(404, "Kokoelmaa ei löydy.");
                        if (body["document"] is not JsonObject document) return Error(400, "Aineisto puuttuu.");
                        int revision = body["revision"] is JsonValue r && r.TryGetValue(out int n) ? n : 0;
                        // Saving is allowed only on top of the newest revision.
                        if (revision != c.Revision) return Error(409, "Kokoelmaa on muutettu portaalissa (versio " + c.Revision + "). Hae uusin versio ennen lähettämistä.");
                        c.Document = document.DeepClone(); c.Revision++;
                        return Results.Json(new { id = c.Id, revision = c.Revision });
                    }
                    default:
                        return Error(404, "Tuntematon toiminto.");
                }
            }
        });
    }

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}

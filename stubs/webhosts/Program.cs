// Stand-in for the web services the app talks to: one plain server on 127.0.0.1 answering for all of
// them (each service is a stand-in in its own file). It prints the SELRONOR_WEB_HOSTS setting that
// points the app's host names at it.
//   dotnet WebHosts.dll [--port N] [--charts DIR] [--pair-code CODE]...
// --port 0 takes a free port. Portal pairing codes are one-time; without --pair-code one is made
// and printed.
using System.Security.Cryptography;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Selronor.WebHosts;

int port = 8470;
string charts = null;
var codes = new List<string>();
for (int i = 0; i + 1 < args.Length; i += 2) {
    switch (args[i]) {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--charts": charts = Path.GetFullPath(args[i + 1]); break;
        case "--pair-code": codes.Add(args[i + 1]); break;
        default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
    }
}
if (codes.Count == 0) codes.Add(RandomNumberGenerator.GetInt32(10000000, 100000000).ToString());

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Urls.Clear();
app.Urls.Add("http://127.0.0.1:" + port);

AisService.Map(app);
WeatherServices.Map(app);
StreetLamps.Map(app);
Portal.Map(app, codes);
FleetRelay.Map(app);
ChartDownloads.Map(app, charts);

await app.StartAsync();
string local = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
// The host names the app's URLs use, each pointed at this server.
string[] hosts = { "meri.digitraffic.fi", "opendata.fmi.fi", "api.met.no", "overpass-api.de",
    "manage.example", "fleet-host.example", "charts.example" };
Console.WriteLine("SELRONOR_WEB_HOSTS=" + string.Join(",", hosts.Select(h => h + "=" + local)));
Console.WriteLine("Portal pairing codes: " + string.Join(" ", codes));
Console.WriteLine("Chart packages: " + (charts == null ? "none (no --charts)" : local + "/selronor/charts/<file> from " + charts));
await app.WaitForShutdownAsync();
return 0;

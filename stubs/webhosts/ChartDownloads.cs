// Stand-in for the chart download service a sealed chart package is fetched from by an https URL:
// GET /selronor/charts/<file> answers the file of that name from the folder given with --charts.
namespace Selronor.WebHosts;

static class ChartDownloads
{
    public static void Map(WebApplication app, string folder)
    {
        app.MapGet("/selronor/charts/{file}", (string file) => {
            if (folder == null || file != Path.GetFileName(file)) return Results.NotFound();
            string path = Path.Combine(folder, file);
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });
    }
}

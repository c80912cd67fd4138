// Stand-in for the licence server: refuses every activation and renewal, never issues a licence.
namespace ObtaRel.StationManager.Stubs;

public static class LicenseStandIn
{
    public const string RefusalMessage = "Activation refused: this licence server stand-in issues no licences.";

    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(url);

        var app = builder.Build();
        app.MapPost("/station-manager/licenses/activate", () => Refuse("an activation request"));
        app.MapPost("/station-manager/licenses/renew", () => Refuse("a renewal request"));
        return app;
    }

    private static IResult Refuse(string what)
    {
        Console.WriteLine($"Licence stand-in: refused {what}.");
        return Results.Json(new { message = RefusalMessage }, statusCode: 403);
    }
}

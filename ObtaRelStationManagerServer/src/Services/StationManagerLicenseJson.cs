using System.Text.Json;

namespace ObtaRel.StationManager.Server.Services;

public static class StationManagerLicenseJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}

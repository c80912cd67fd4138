using System.Text.Json;

namespace ObtaRel.StationManager.Server.Services;

public static class StationManagerLicenseSigningData
{
    /// <summary>
    /// The signature covers the payload serialized with the licence JSON options, as UTF-8.
    /// </summary>
    public static byte[] GetBytes(StationManagerLicenseFile license)
    {
        return JsonSerializer.SerializeToUtf8Bytes(license.Payload, StationManagerLicenseJson.Options);
    }
}

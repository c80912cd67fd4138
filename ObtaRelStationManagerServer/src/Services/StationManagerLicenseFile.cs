namespace ObtaRel.StationManager.Server.Services;

/// <summary>
/// The licence as stored on disk and returned by the licence server: the payload and its ECDSA
/// signature in base64.
/// </summary>
public sealed class StationManagerLicenseFile
{
    public StationManagerLicensePayload Payload { get; set; } = default!;

    public string Signature { get; set; } = string.Empty;
}

namespace ObtaRel.StationManager.Server.Services;

public sealed class StationManagerLicensePayload
{
    public string ActivationId { get; set; } = string.Empty;

    public string MachineHash { get; set; } = string.Empty;

    public string? LicenseHolder { get; set; }

    public int LicensedStations { get; set; }

    public DateTime IssuedUtc { get; set; }

    public DateTime ExpiresUtc { get; set; }
}

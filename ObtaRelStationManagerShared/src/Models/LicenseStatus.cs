namespace ObtaRel.StationManager.Shared.Models;

public class LicenseStatus
{
    public bool IsConfigured { get; set; }

    public bool IsValid { get; set; }

    public bool IsExpired { get; set; }

    public bool IsReadOnly { get; set; }

    public bool IsCheckInDueSoon { get; set; }

    public DateTime? LastCheckedUtc { get; set; }

    public DateTime? ExpiresUtc { get; set; }

    public string? LicenseHolder { get; set; }

    public string? ActivationId { get; set; }

    public int? LicensedStations { get; set; }

    public int EnabledStations { get; set; }

    public string StatusMessage { get; set; } = string.Empty;
}

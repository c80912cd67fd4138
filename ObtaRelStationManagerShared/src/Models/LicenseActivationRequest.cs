namespace ObtaRel.StationManager.Shared.Models;

public class LicenseActivationRequest
{
    public string ActivationId { get; set; } = string.Empty;
}

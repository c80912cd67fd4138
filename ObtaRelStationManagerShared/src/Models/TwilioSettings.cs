namespace ObtaRel.StationManager.Shared.Models;

public class TwilioSettings
{
    public bool Enabled { get; set; }

    public string AccountSid { get; set; } = string.Empty;

    public string AuthToken { get; set; } = string.Empty;

    public string FromPhoneNumber { get; set; } = string.Empty;

    public bool HasAuthToken { get; set; }
}

namespace ObtaRel.StationManager.Server.Services;

/// <summary>
/// The Twilio settings with the auth token in clear, for server-side sending only.
/// </summary>
public sealed class TwilioOptions
{
    public bool Enabled { get; init; }

    public string AccountSid { get; init; } = string.Empty;

    public string AuthToken { get; init; } = string.Empty;

    public string FromPhoneNumber { get; init; } = string.Empty;
}

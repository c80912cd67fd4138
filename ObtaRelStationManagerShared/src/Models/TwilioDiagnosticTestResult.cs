namespace ObtaRel.StationManager.Shared.Models;

public class TwilioDiagnosticTestResult
{
    public bool Succeeded { get; set; }

    public bool TwilioEnabled { get; set; }

    public AlarmNotificationMethod Method { get; set; }

    public string ToPhoneNumber { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? Error { get; set; }
}
